/*
 * Keeps registered local clones in step with their GitHub origin by running git and schtasks as
 * child processes. Settings and per-project status records are JSON files under the local app data
 * folder, written through Write. Call runs a named action on the thread pool. The sync actions go
 * through Locked, which holds an exclusive lock file while it records each project's outcome. Pull
 * only fast-forwards a clean tree on the registered branch. Backup commits the working tree
 * through a temporary index and force-pushes it to the autosync branch without moving HEAD. Enable
 * schedules the executable with "--sync" every 15 minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace GitSync;
internal sealed class SyncService {
  private const string TaskName = "Git Sync", LegacyTask = "Brarelin";
  private static readonly Regex GitHub = new(@"^(?:https://github\.com/|git@github\.com:)([\w.-]+)/([\w.-]+?)(?:\.git)?/?$", RegexOptions.IgnoreCase);
  internal static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GitSync");
  /// <summary>
  /// Legacy Brarelin settings are imported only when settings.json does not exist yet, so after the
  /// first save they are never read again. Each imported project inherits the old BackUpEdits flag
  /// as its Backup. A device id is generated when empty, and the file is saved only when something
  /// was created or changed.
  /// </summary>
  internal Settings Prepare() {
    Directory.CreateDirectory(Data);
    // The legacy file lives in a "Brarelin" folder next to the GitSync data folder.
    var legacy = Path.Combine(Path.GetDirectoryName(Data)!, "Brarelin", "settings.json");
    var changed = !File.Exists(SettingsFile);
    var settings = changed ? new Settings() : JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile))!;
    if (changed && File.Exists(legacy)) {
      var old = JsonSerializer.Deserialize<LegacySettings>(File.ReadAllText(legacy))!;
      old.Projects.ForEach(project => project.Backup = old.BackUpEdits);
      settings = new Settings { DeviceId = old.DeviceId, Projects = old.Projects };
    }
    if (settings.DeviceId.Length == 0) {
      settings.DeviceId = Guid.NewGuid().ToString("N");
      changed = true;
    }
    if (changed) Save(settings);
    return settings;
  }
  internal void Save(Settings settings) => Write(SettingsFile, settings);
  /// <summary>
  /// Returns null when the project's status file is missing or cannot be read or parsed.
  /// </summary>
  internal SyncRecord? ReadStatus(Project project) {
    try { return JsonSerializer.Deserialize<SyncRecord>(File.ReadAllText(StatusFile(project))); }
    catch (Exception) { return null; }
  }
  /// <summary>
  /// Turns the short codes stored in status records into Korean text. Any other message, such as
  /// git error output, is shown as it is.
  /// </summary>
  internal static string Describe(string message) => message switch {
    "missing" => "로컬 폴더를 찾을 수 없습니다. 저장소 경로를 확인하세요.",
    "ready" => "GitHub과 같은 최신 상태입니다.",
    "pulled" => "GitHub의 새 커밋을 받았습니다.",
    "dirty" => "커밋하지 않은 변경이 있어 Pull을 건너뛰었습니다.",
    "branch" => "등록한 브랜치가 아닌 다른 브랜치가 체크아웃되어 있어 건너뛰었습니다.",
    "ahead" => "GitHub에 없는 로컬 커밋이 있어 Pull을 건너뛰었습니다. GitHub Desktop에서 확인하세요.",
    "backup" => "작업 중인 변경을 autosync 브랜치에 백업했습니다.",
    "clean" => "백업할 변경이 없습니다.",
    _ => message
  };
  /// <summary>
  /// "Run" without a project syncs every saved project. A project gets Backup only when its Backup
  /// flag is on and its tree has changes; otherwise it gets Pull, so a backup project with a clean
  /// tree is still pulled. An unknown action throws inside the task, so the error appears when the
  /// task is awaited.
  /// </summary>
  internal Task<WorkerReply> Call(string action, Project? project = null, string? value = null) => Task.Run(() => action switch {
    "Status" => Status(),
    "Enable" => Enable(),
    "Disable" => Disable(),
    "Probe" => Probe(value!),
    "VerifyBackup" => VerifyBackup(project!),
    "Run" => Locked(project == null ? Prepare().Projects : new List<Project> { project }, item => item.Backup && Changed(item.Path) ? Backup(item) : Pull(item)),
    "Pull" => Locked(new List<Project> { project! }, Pull),
    "Backup" => Locked(new List<Project> { project! }, Backup),
    _ => throw new ArgumentException("알 수 없는 작업입니다: " + action)
  });
  /// <summary>
  /// Writing to a ".tmp" file and then moving it over the target with overwrite means the target is
  /// replaced by a complete file rather than rewritten in place.
  /// </summary>
  internal static void Write(string file, object value) {
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    var temporary = file + ".tmp";
    File.WriteAllText(temporary, JsonSerializer.Serialize(value));
    File.Move(temporary, file, true);
  }
  private static string SettingsFile => Path.Combine(Data, "settings.json");
  /// <summary>
  /// There is one status file per project, named after its Id.
  /// </summary>
  private static string StatusFile(Project project) => Path.Combine(Data, "status", project.Id + ".json");
  private static WorkerReply Status() {
    // Exit code 0 means the task exists. The CSV row without a header is split on "\",\"", and its
    // second field is taken as the next run time. When the task is missing, the legacy task name
    // decides between "Legacy" and "Disabled".
    var task = Execute("schtasks", null, null, "/Query", "/TN", TaskName, "/FO", "CSV", "/NH");
    if (task.Code == 0) return new WorkerReply { Task = "Enabled", NextRun = task.Output.Split("\",\"").ElementAtOrDefault(1) ?? "" };
    return new WorkerReply { Task = Execute("schtasks", null, null, "/Query", "/TN", LegacyTask).Code == 0 ? "Legacy" : "Disabled" };
  }
  private static WorkerReply Enable() {
    var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Git Sync 실행 경로를 찾을 수 없습니다.");
    // The executable path is quoted in case it contains spaces, and /F replaces an existing task
    // of the same name. A failed create throws through Checked, but the result of deleting the
    // legacy task is ignored, so its absence is fine.
    Checked(Execute("schtasks", null, null, "/Create", "/TN", TaskName, "/TR", $"\"{executable}\" --sync", "/SC", "MINUTE", "/MO", "15", "/F"));
    Execute("schtasks", null, null, "/Delete", "/TN", LegacyTask, "/F");
    return Status();
  }
  private static WorkerReply Disable() {
    Execute("schtasks", null, null, "/Delete", "/TN", TaskName, "/F");
    return Status();
  }
  private static WorkerReply Probe(string folder) {
    // "rev-parse --show-cdup" prints nothing at the top of a work tree and "../" in a subfolder,
    // so only exit code 0 with empty output passes.
    if (!Directory.Exists(folder) || Execute("git", folder, null, "rev-parse", "--show-cdup") is not (0, ""))
      throw new InvalidOperationException("GitHub Desktop에서 사용하는 저장소의 최상위 폴더를 선택하세요.");
    // Whether the origin is https or ssh, it is stored in the https form.
    var origin = GitHub.Match(Execute("git", folder, null, "config", "--get", "remote.origin.url").Output);
    if (!origin.Success) throw new InvalidOperationException("이 저장소의 origin이 GitHub 저장소가 아닙니다.");
    // symbolic-ref fails on a detached HEAD, which turns into the error below.
    var branch = Execute("git", folder, null, "symbolic-ref", "--short", "HEAD");
    if (branch.Code != 0) throw new InvalidOperationException("브랜치를 체크아웃한 뒤 다시 선택하세요.");
    return new WorkerReply { Origin = $"https://github.com/{origin.Groups[1].Value}/{origin.Groups[2].Value}", Branch = branch.Output };
  }
  private static WorkerReply VerifyBackup(Project project) {
    // A forced dry-run push checks that origin accepts a push to autosync without sending
    // anything. Git throws when it does not.
    Git(project.Path, "push", "--dry-run", "--force", "origin", "HEAD:refs/heads/autosync");
    return new WorkerReply();
  }
  /// <summary>
  /// Opening the lock with FileShare.None fails with IOException while another holder has it open.
  /// Then nothing runs, no status is written, and the reply only says Busy. Otherwise every project
  /// gets a status record, and a missing folder or a thrown exception becomes "Error". Problems
  /// counts only those Error results; Skipped does not count. The lock is released when the stream
  /// is disposed, but the file itself stays.
  /// </summary>
  private static WorkerReply Locked(List<Project> projects, Func<Project, (string State, string Message)> step) {
    Directory.CreateDirectory(Data);
    FileStream gate;
    try { gate = new FileStream(Path.Combine(Data, "sync.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    catch (IOException) { return new WorkerReply { Busy = true }; }
    using (gate) {
      var problems = 0;
      foreach (var project in projects) {
        (string State, string Message) result;
        try { result = Directory.Exists(project.Path) ? step(project) : ("Error", "missing"); }
        catch (Exception exception) { result = ("Error", exception.Message); }
        if (result.State == "Error") problems++;
        Write(StatusFile(project), new SyncRecord { State = result.State, Time = DateTimeOffset.Now, Message = result.Message });
      }
      return new WorkerReply { Problems = problems };
    }
  }
  private static (string, string) Pull(Project project) {
    // Fetching first makes the remote-tracking ref current. A failed fetch is recorded with git's
    // output instead of being thrown.
    var fetch = Execute("git", project.Path, null, "fetch", "origin");
    if (fetch.Code != 0) return ("Error", fetch.Output);
    if (Changed(project.Path)) return ("Skipped", "dirty");
    // On a detached HEAD this prints "HEAD", which never equals a branch name, so the project is
    // skipped. This check runs before the ancestor test, so a branch switch reports "branch" even
    // when there are also local commits.
    if (Git(project.Path, "rev-parse", "--abbrev-ref", "HEAD") != project.Branch) return ("Skipped", "branch");
    var remote = "refs/remotes/origin/" + project.Branch;
    if (Git(project.Path, "rev-parse", "HEAD") == Git(project.Path, "rev-parse", remote)) return ("Ready", "ready");
    // A non-zero exit means HEAD is not contained in the remote branch, because of local commits
    // or a divergence. Pulling then could not be a fast-forward, so it is skipped.
    if (Execute("git", project.Path, null, "merge-base", "--is-ancestor", "HEAD", remote).Code != 0) return ("Skipped", "ahead");
    Git(project.Path, "merge", "--ff-only", remote);
    return ("Synced", "pulled");
  }
  private static (string, string) Backup(Project project) {
    if (!Changed(project.Path)) return ("Ready", "clean");
    // The unique temporary index keeps the repository's own index and staging untouched.
    var index = Path.Combine(Path.GetTempPath(), "gitsync-" + Guid.NewGuid().ToString("N") + ".index");
    try {
      // Seeding the temporary index from HEAD and then running "add -A" into it stages every
      // modified, deleted and untracked file that is not ignored. "write-tree" returns that tree's
      // hash.
      Checked(Execute("git", project.Path, index, "read-tree", "HEAD"));
      Checked(Execute("git", project.Path, index, "add", "-A"));
      var tree = Checked(Execute("git", project.Path, index, "write-tree"));
      // The backup commit's parent is the current HEAD, and the force push replaces any earlier
      // autosync backup. The finally block deletes the index even when a step throws.
      var commit = Git(project.Path, "commit-tree", tree, "-p", "HEAD", "-m", "Git Sync 자동 백업");
      Git(project.Path, "push", "--force", "origin", commit + ":refs/heads/autosync");
    } finally { File.Delete(index); }
    return ("Synced", "backup");
  }
  /// <summary>
  /// Porcelain output is non-empty for any staged, unstaged or untracked change.
  /// </summary>
  private static bool Changed(string folder) => Git(folder, "status", "--porcelain").Length > 0;
  private static string Git(string folder, params string[] arguments) => Checked(Execute("git", folder, null, arguments));
  private static string Checked((int Code, string Output) result) => result.Code == 0 ? result.Output : throw new InvalidOperationException(result.Output);
  /// <summary>
  /// A null folder gives an empty WorkingDirectory, which means the current directory. Only git's
  /// output is read as UTF-8. GIT_INDEX_FILE points git at the temporary index used by Backup.
  /// ArgumentList passes each argument without manual quoting.
  /// </summary>
  private static (int Code, string Output) Execute(string file, string? folder, string? index, params string[] arguments) {
    var start = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? "" };
    if (file == "git") start.StandardOutputEncoding = start.StandardErrorEncoding = Encoding.UTF8;
    if (index != null) start.Environment["GIT_INDEX_FILE"] = index;
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    using var process = Process.Start(start)!;
    // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill and
    // stall the child.
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    // On success only stdout is kept. On failure stderr comes first, followed by stdout.
    return (process.ExitCode, (process.ExitCode == 0 ? output : error.Result + output).Trim());
  }
}
/// <summary>
/// One reply type serves every action, and each action fills only the fields it needs.
/// </summary>
internal sealed class WorkerReply {
  public string Task { get; set; } = "";
  public string NextRun { get; set; } = "";
  public bool Busy { get; set; }
  public int Problems { get; set; }
  public string Origin { get; set; } = "";
  public string Branch { get; set; } = "";
}
