// Stand-in for the Git Sync server, for the tests: an HttpListener on 127.0.0.1 that keeps everything in memory.
// It checks the bearer key (the PC key for /pc/..., the app key otherwise), keeps the repository list of /repos,
// hands out at /pc/heartbeat the commands queued with Queue, and keeps what /pc/complete reports. Only these routes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace GitSync.Stubs;
internal sealed class CloudServer : IDisposable {
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  private readonly HttpListener listener = new();
  private readonly string appKey, pcKey;
  private readonly List<CloudRepo> repos = new();
  private readonly ConcurrentQueue<object> commands = new();
  internal ConcurrentDictionary<string, JsonNode?> Completed { get; } = new();
  internal string Url { get; }
  internal CloudServer(string appKey, string pcKey) {
    (this.appKey, this.pcKey) = (appKey, pcKey);
    var free = new TcpListener(IPAddress.Loopback, 0);
    free.Start();
    Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}";
    free.Stop();
    listener.Prefixes.Add(Url + "/");
    listener.Start();
    _ = Task.Run(Serve);
  }
  internal void Queue(string id, string repo, string operation, string relative) => commands.Enqueue(new { id, repo, operation, relative });
  public void Dispose() => listener.Close();
  private async Task Serve() {
    while (true) {
      HttpListenerContext context;
      try { context = await listener.GetContextAsync(); }
      catch (Exception) { return; }
      var (status, reply) = Answer(context.Request);
      var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, Json));
      context.Response.StatusCode = status;
      context.Response.ContentType = "application/json";
      context.Response.OutputStream.Write(bytes);
      context.Response.Close();
    }
  }
  private (int, object) Answer(HttpListenerRequest request) {
    var path = request.Url!.AbsolutePath;
    if (request.Headers["Authorization"] != "Bearer " + (path.StartsWith("/pc/") ? pcKey : appKey)) return (401, new { error = "연결 키가 올바르지 않습니다." });
    var body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) : null;
    lock (repos) {
      switch (request.HttpMethod + " " + path) {
        case "GET /repos":
          return (200, new CloudRepos(repos.ToArray()));
        case "POST /repos":
          var value = (string?)body?["repository"] ?? "";
          var repo = string.Join('/', value.Replace("https://github.com/", "").Trim('/').Split('/').TakeLast(2)).Replace(".git", "");
          if (repo.Split('/').Length != 2) return (400, new { error = "GitHub 저장소를 찾을 수 없습니다." });
          var item = new CloudRepo(repo, repo.Split('/')[1], "main");
          if (!repos.Contains(item)) repos.Add(item);
          return (200, item);
        case "DELETE /repos":
          repos.RemoveAll(item => item.Repo == request.QueryString["repo"]);
          return (200, new { ok = true });
        case "POST /pc/heartbeat":
          var ready = (bool?)body?["ready"] == true;
          return (200, new { commands = ready && commands.TryDequeue(out var command) ? new[] { command } : Array.Empty<object>() });
        case "POST /pc/complete":
          Completed[(string)body!["id"]!] = body["result"]?.DeepClone();
          return (200, new { ok = true });
        default:
          return (404, new { error = "지원하지 않는 요청입니다." });
      }
    }
  }
}
