using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace GitSync.Tests;
// A data folder, a Task Scheduler folder and a GitHub of local bare repositories for one test, all set through the environment.
internal sealed class Sandbox : IDisposable {
  /// <summary>
  /// Each sandbox has a fresh temporary directory, which Dispose deletes with its contents.
  /// </summary>
  internal string Root { get; } = Directory.CreateTempSubdirectory("gitsync-").FullName;
  /// <summary>
  /// CallerFilePath supplies this source file's path at compile time, so the stubs folder is found
  /// relative to the source tree.
  /// </summary>
  internal Sandbox([CallerFilePath] string source = "") {
    var stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "stubs"));
    var path = Environment.GetEnvironmentVariable("PATH") ?? "";
    // ':' is used as the PATH separator, and the prefix is added only once across sandboxes.
    if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
    var values = new Dictionary<string, string> { ["XDG_DATA_HOME"] = Path.Combine(Root, "data"), ["SCHTASKS_HOME"] = Path.Combine(Root, "tasks"), ["GIT_CONFIG_COUNT"] = "1", ["GIT_CONFIG_KEY_0"] = $"url.file://{Root}/github/.insteadOf", ["GIT_CONFIG_VALUE_0"] = "https://github.com/", ["GIT_AUTHOR_NAME"] = "Tester", ["GIT_COMMITTER_NAME"] = "Tester", ["GIT_AUTHOR_EMAIL"] = "tester@example.com", ["GIT_COMMITTER_EMAIL"] = "tester@example.com" };
    foreach (var (name, value) in values) Environment.SetEnvironmentVariable(name, value);
    Directory.CreateDirectory(values["XDG_DATA_HOME"]);
  }
  // owner/app on the local GitHub, cloned into the folder.
  internal string Bare => Path.Combine(Root, "github", "owner", "app");
  internal string Clone(string folder) {
    // The bare repository is created once per sandbox. A seed repository commits README.md with
    // the text "first" and pushes main through the rewritten URL.
    if (!Directory.Exists(Bare)) {
      Run("git", Root, "init", "--bare", "-b", "main", Bare);
      var seed = Path.Combine(Root, "seed");
      Run("git", Root, "init", "-b", "main", seed);
      Commit(seed, "README.md", "first");
      Run("git", seed, "push", "https://github.com/owner/app", "main");
    }
    Run("git", Root, "clone", "https://github.com/owner/app", Path.Combine(Root, folder));
    return Path.Combine(Root, folder);
  }
  internal static Project Project(string path) => new() { Name = Path.GetFileName(path), Path = path, Origin = "https://github.com/owner/app", Branch = "main" };
  internal static void Commit(string folder, string file, string text) {
    File.WriteAllText(Path.Combine(folder, file), text);
    Run("git", folder, "add", "-A");
    Run("git", folder, "commit", "-m", text);
  }
  /// <summary>
  /// Runs a process like SyncService.Execute does, but fails the test with the stderr text when the
  /// exit code is not 0.
  /// </summary>
  internal static string Run(string file, string folder, params string[] arguments) {
    var start = new ProcessStartInfo(file) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd().Trim();
    process.WaitForExit();
    Assert.True(process.ExitCode == 0, error.Result);
    return output;
  }
  public void Dispose() => Directory.Delete(Root, true);
}
