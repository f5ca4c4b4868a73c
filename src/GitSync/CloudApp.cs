/*
 * Runs a background agent that links this PC to a cloud service. Configure adds or removes a
 * per-user autostart entry depending on whether the stored PC key is valid, and Launch starts a
 * hidden copy of the executable with --pc-agent. Run uses a named mutex so only one agent runs per
 * session, then loops every 4 seconds: it reloads settings, reports each local project's status in
 * a heartbeat, refreshes the task value at most every 30 seconds, and starts the first command the
 * server returns. Execute performs a folder listing, pull or backup and posts the outcome back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Microsoft.Win32;
namespace GitSync;
internal static class PcAgent {
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunName = "Git Sync PC";
  internal static void Configure(CloudConnection connection) {
    using var run = Registry.CurrentUser.CreateSubKey(RunKey);
    // With an invalid key the autostart value is removed instead, and passing false means a
    // missing value is not an error.
    if (!CloudConnection.ValidKey(connection.PcKey)) {
      run.DeleteValue(RunName, false);
      return;
    }
    var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Git Sync 실행 경로를 찾을 수 없습니다.");
    run.SetValue(RunName, $"\"{executable}\" --pc-agent");
    Launch(connection);
  }
  internal static void Launch(CloudConnection connection) {
    if (!CloudConnection.ValidKey(connection.PcKey) || Environment.ProcessPath is not { } executable)
      return;
    var start = new ProcessStartInfo(executable, "--pc-agent") { UseShellExecute = false, CreateNoWindow = true };
    Process.Start(start)?.Dispose();
  }
  internal static Task Run() {
    // When another process in this session already owns the mutex, first is false and this
    // instance returns at once.
    using var single = new Mutex(true, @"Local\GitSyncPcAgent", out var first);
    if (!first)
      return Task.CompletedTask;
    // Blocks the caller, and the mutex stays held until the loop ends, which happens only when the
    // key becomes invalid.
    KeepConnected().GetAwaiter().GetResult();
    return Task.CompletedTask;
  }
  private static async Task KeepConnected() {
    var service = new SyncService();
    var nextCheck = DateTime.MinValue;
    var task = "";
    Task? running = null;
    while (true) {
      try {
        var settings = CloudSettings.Load();
        // Clearing or invalidating the PC key stops the agent on its next pass.
        if (!CloudConnection.ValidKey(settings.PcKey)) break;
        var local = service.Prepare();
        if (DateTime.UtcNow >= nextCheck) {
          task = (await service.Call("Status")).Task;
          nextCheck = DateTime.UtcNow.AddSeconds(30);
        }
        var projects = local.Projects.Select(project => {
          var status = service.ReadStatus(project);
          return new { repo = CloudClient.Repo(project.Origin), name = project.Name, branch = project.Branch, path = project.Path, backup = project.Backup, state = status?.State, message = status == null ? "" : SyncService.Describe(status.Message), time = status?.Time };
        });
        var client = new CloudClient(settings, true);
        // ready tells the server whether the previous command has finished, and it is true when
        // none has been started.
        var heartbeat = await client.Request<Heartbeat>("/pc/heartbeat", new { projects, task, ready = running?.IsCompleted ?? true });
        // Only the first command per heartbeat is taken. It is started without awaiting, so
        // polling goes on, and a later command replaces running even if the earlier one is
        // unfinished.
        if (heartbeat.Commands.FirstOrDefault() is { } command) {
          // The project is null when no registered origin matches the command's repo, and Execute
          // reports that as a failure.
          var project = local.Projects.Find(item => CloudClient.Repo(item.Origin) == command.Repo);
          running = Execute(client, service, project, command);
        }
      } catch (Exception exception) when (exception is not OutOfMemoryException) {
      }
      await Task.Delay(TimeSpan.FromSeconds(4));
    }
  }
  private static async Task Execute(CloudClient client, SyncService service, Project? project, Command command) {
    object result;
    try {
      if (project == null) throw new InvalidOperationException("Windows에 등록된 로컬 폴더를 찾지 못했습니다.");
      if (command.Operation == "folders")
        result = Browse(project.Path, command.Relative);
      else if (command.Operation is "pull" or "backup") {
        var run = await service.Call(command.Operation == "pull" ? "Pull" : "Backup", project);
        var status = service.ReadStatus(project);
        // A command counts as done only if no other sync was busy and the run reported zero
        // problems.
        result = new { done = !run.Busy && run.Problems == 0, message = run.Busy ? "다른 동기화가 진행 중입니다." : status == null ? "작업 결과를 읽을 수 없습니다." : SyncService.Describe(status.Message) };
      } else throw new InvalidOperationException("지원하지 않는 PC 요청입니다.");
    } catch (Exception exception) {
      result = new { done = false, message = exception.Message };
    }
    // Reporting is tried up to 3 times, 2 seconds apart. If all attempts fail, the result is
    // dropped.
    for (var attempt = 0; attempt < 3; attempt++) {
      try {
        await client.Request<object>("/pc/complete", new { id = command.Id, result });
        break;
      } catch (Exception) { await Task.Delay(2000); }
    }
  }
  private static object Browse(string root, string relative) {
    var folder = new DirectoryInfo(root);
    // Browsing starts only from an existing root that is not a reparse point.
    if (!folder.Exists || (folder.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("등록된 로컬 폴더를 열 수 없습니다.");
    var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
    foreach (var part in parts) {
      // Each segment is checked before it is joined, so the walk stays under root. For example,
      // "src/../x" is rejected at "..".
      if (part == "." || part == ".." || part.Equals(".git", StringComparison.OrdinalIgnoreCase) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.EndsWith('.') || part.EndsWith(' '))
        throw new InvalidOperationException("등록된 폴더 안에서 폴더를 선택하세요.");
      folder = new DirectoryInfo(Path.Combine(folder.FullName, part));
      if (!folder.Exists || (folder.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
        throw new InvalidOperationException("폴더를 열 수 없습니다.");
    }
    // Returns at most 130 visible child folder names, sorted case-insensitively. It skips .git and
    // any hidden, system or reparse-point folders.
    var folders = folder.EnumerateDirectories().Where(item => !item.Name.Equals(".git", StringComparison.OrdinalIgnoreCase) && (item.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).Take(130).Select(item => item.Name).ToArray();
    return new { ok = true, folders, path = relative };
  }
  private sealed record Heartbeat(Command[] Commands);
  private sealed record Command(string Id, string Repo, string Operation, string Relative);
}
public sealed class Project {
  /// <summary>
  /// Each new project gets a fresh 32-character hex GUID without hyphens.
  /// </summary>
  public string Id { get; set; } = Guid.NewGuid().ToString("N");
  public string Name { get; set; } = "";
  public string Path { get; set; } = "";
  public string Origin { get; set; } = "";
  public string Branch { get; set; } = "main";
  public bool Backup { get; set; }
  /// <summary>
  /// Kept out of JSON, so it lives only in memory.
  /// </summary>
  [JsonIgnore] internal bool RemoteOnly { get; set; }
}
