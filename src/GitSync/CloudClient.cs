/*
 * Holds the cloud connection, which is a server URL plus two bearer keys, and stores it as JSON in
 * the app data folder. CloudClient sends JSON requests to that server and authenticates with the
 * PC key or the app key, depending on its pc flag. A successful reply is deserialized into the
 * requested type. On a non-success status, the server's "error" text is thrown, or a generic
 * message with the status code when there is none. Repo and Query turn a GitHub origin into an
 * "owner/name" string and escape it for a query string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
namespace GitSync;
internal sealed record CloudConnection(string Url, string AppKey, string PcKey) {
  internal static bool ValidUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
  /// <summary>
  /// A key needs at least 32 characters, each an ASCII letter, digit, '-' or '_'. An empty string
  /// fails on length.
  /// </summary>
  internal static bool ValidKey(string value) => value.Length >= 32 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
internal static class CloudSettings {
  private static string File => Path.Combine(SyncService.Data, "cloud.json");
  /// <summary>
  /// Without a saved file this returns a connection whose three fields are all empty strings.
  /// </summary>
  internal static CloudConnection Load() => System.IO.File.Exists(File) ? JsonSerializer.Deserialize<CloudConnection>(System.IO.File.ReadAllText(File))! : new CloudConnection("", "", "");
  /// <summary>
  /// Goes through SyncService.Write, so the file is written to a ".tmp" copy first and then moved
  /// over the old one.
  /// </summary>
  internal static void Save(CloudConnection connection) => SyncService.Write(File, connection);
}
internal sealed class CloudClient {
  /// <summary>
  /// One HttpClient is shared by every CloudClient.
  /// </summary>
  private static readonly HttpClient Http = new();
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  private readonly CloudConnection connection;
  private readonly bool pc;
  internal CloudClient(CloudConnection connection, bool pc) {
    this.connection = connection;
    this.pc = pc;
  }
  internal async Task<T> Request<T>(string path, object? body = null, HttpMethod? method = null) {
    using var request = new HttpRequestMessage(method ?? (body == null ? HttpMethod.Get : HttpMethod.Post), connection.Url.TrimEnd('/') + path);
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pc ? connection.PcKey : connection.AppKey);
    if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
    using var response = await Http.SendAsync(request);
    var text = await response.Content.ReadAsStringAsync();
    if (response.IsSuccessStatusCode) return JsonSerializer.Deserialize<T>(text, Json)!;
    string? error = null;
    // If the body is not JSON or has no "error" property, the exception is swallowed and the
    // generic message below is used.
    try { error = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); }
    catch (Exception) { }
    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"서버가 요청을 처리하지 못했습니다. ({(int)response.StatusCode} {response.ReasonPhrase})" : error);
  }
  internal static string Repo(string origin) {
    var value = origin.Trim().TrimEnd('/');
    if (value.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) value = value[..^4];
    var parts = value.Split('/');
    return parts.Length < 2 ? value : parts[^2] + "/" + parts[^1];
  }
  internal static string Query(string value) => Uri.EscapeDataString(value);
}
