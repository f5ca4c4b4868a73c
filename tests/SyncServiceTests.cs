/*
 * Tests SyncService with real git inside a Sandbox. The tests cover the one-time import of legacy
 * settings, Probe accepting only the top of a GitHub clone, and Run pulling clean clones, skipping
 * dirty ones and reporting Busy while the lock is held. They also cover Pull's skip and error
 * cases, Backup to autosync, and Enable and Disable through the schtasks found on PATH.
 */
using System.Globalization;
using Xunit;
namespace GitSync.Tests;
public sealed class SyncServiceTests {
  [Fact]
  public void PrepareImportsBrarelinsSettingsOnce() {
    using var sandbox = new Sandbox();
    // The legacy file sits in the Brarelin folder next to GitSync under the sandbox data folder,
    // where Prepare looks.
    var legacy = Path.Combine(sandbox.Root, "data", "Brarelin", "settings.json");
    Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
    File.WriteAllText(legacy, """{"DeviceId":"brarelin-pc","BackUpEdits":true,"Projects":[{"Name":"app","Path":"/work/app","Origin":"https://github.com/owner/app","Branch":"main"}]}""");
    var settings = new SyncService().Prepare();
    Assert.Equal("brarelin-pc", settings.DeviceId);
    Assert.True(Assert.Single(settings.Projects).Backup);
    // The first Prepare saved settings.json, so after the legacy file is deleted the second
    // Prepare still finds the project in the saved settings rather than importing again.
    File.Delete(legacy);
    Assert.Equal("app", Assert.Single(new SyncService().Prepare().Projects).Name);
  }

  [Fact]
  public async Task ProbeAcceptsOnlyTheTopOfAGitHubClone() {
    using var sandbox = new Sandbox();
    var service = new SyncService();
    var clone = sandbox.Clone("app");
    var reply = await service.Call("Probe", value: clone);
    Assert.Equal(("https://github.com/owner/app", "main"), (reply.Origin, reply.Branch));
    // The sandbox root is not a git work tree, so Probe rejects it.
    await Assert.ThrowsAsync<InvalidOperationException>(() => service.Call("Probe", value: sandbox.Root));
    // A non-GitHub origin fails the GitHub regex.
    Sandbox.Run("git", clone, "remote", "set-url", "origin", "https://gitlab.com/owner/app.git");
    await Assert.ThrowsAsync<InvalidOperationException>(() => service.Call("Probe", value: clone));
  }

  [Fact]
  public async Task RunPullsNewCommitsSkipsDirtyTreesAndWaitsForTheLock() {
    using var sandbox = new Sandbox();
    var service = new SyncService();
    var settings = service.Prepare();
    var clean = Sandbox.Project(sandbox.Clone("clean"));
    var dirty = Sandbox.Project(sandbox.Clone("dirty"));
    settings.Projects.AddRange([clean, dirty]);
    service.Save(settings);
    var other = sandbox.Clone("other");
    Sandbox.Commit(other, "new.txt", "second");
    Sandbox.Run("git", other, "push", "origin", "main");
    // Editing a tracked file makes this clone dirty, so Pull skips it.
    File.WriteAllText(Path.Combine(dirty.Path, "README.md"), "edited");
    // A dirty skip is recorded as "Skipped", not "Error", so Problems stays 0.
    Assert.Equal(0, (await service.Call("Run")).Problems);
    Assert.Equal(("Synced", "second"), (service.ReadStatus(clean)!.State, File.ReadAllText(Path.Combine(clean.Path, "new.txt"))));
    Assert.Equal(("Skipped", "edited"), (service.ReadStatus(dirty)!.State, File.ReadAllText(Path.Combine(dirty.Path, "README.md"))));
    // The test holds the lock file with FileShare.None itself, so Locked cannot open it and
    // returns Busy.
    using (new FileStream(Path.Combine(SyncService.Data, "sync.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
      Assert.True((await service.Call("Run", clean)).Busy);
  }

  [Fact]
  public async Task PullLeavesLocalWorkAlone() {
    using var sandbox = new Sandbox();
    var service = new SyncService();
    var project = Sandbox.Project(sandbox.Clone("app"));
    async Task<string> Pull() => (await service.Call("Pull", project)).Problems + " " + service.ReadStatus(project)!.State;
    // A fresh clone matches origin, so the result is Ready.
    Assert.Equal("0 Ready", await Pull());
    // After a local commit, HEAD is not an ancestor of origin/main, so the pull is skipped as
    // "ahead".
    Sandbox.Commit(project.Path, "local.txt", "local");
    Assert.Equal("0 Skipped", await Pull());
    // Checked out on "feature", the clone fails the branch check and is skipped.
    Sandbox.Run("git", project.Path, "checkout", "-b", "feature");
    Assert.Equal("0 Skipped", await Pull());
    // A path that does not exist is recorded as "missing", with the Error state, and counts as one
    // problem.
    project.Path = Path.Combine(sandbox.Root, "gone");
    Assert.Equal("1 Error", await Pull());
  }

  [Fact]
  public async Task BackupPushesWorkInProgressToAutosyncAndLeavesTheTreeAlone() {
    using var sandbox = new Sandbox();
    var service = new SyncService();
    var project = Sandbox.Project(sandbox.Clone("app"));
    // With Backup on and changes present, Run takes the Backup path for this project.
    project.Backup = true;
    await service.Call("VerifyBackup", project);
    File.WriteAllText(Path.Combine(project.Path, "README.md"), "edited");
    File.WriteAllText(Path.Combine(project.Path, "notes.txt"), "new");
    var status = Sandbox.Run("git", project.Path, "status", "--porcelain");
    var head = Sandbox.Run("git", project.Path, "rev-parse", "HEAD");
    Assert.Equal(0, (await service.Call("Run", project)).Problems);
    Assert.Equal("Synced", service.ReadStatus(project)!.State);
    // The working tree's status and HEAD are the same after the backup as before it.
    Assert.Equal((status, head), (Sandbox.Run("git", project.Path, "status", "--porcelain"), Sandbox.Run("git", project.Path, "rev-parse", "HEAD")));
    // The autosync branch in the bare repository holds the edited and the new file, and its parent
    // is the clone's HEAD.
    Assert.Equal(("edited", "new", head), (Sandbox.Run("git", sandbox.Bare, "show", "autosync:README.md"), Sandbox.Run("git", sandbox.Bare, "show", "autosync:notes.txt"), Sandbox.Run("git", sandbox.Bare, "rev-parse", "autosync^")));
  }

  [Fact]
  public async Task EnableTakesOverBrarelinsTaskAndDisableRemovesIt() {
    using var sandbox = new Sandbox();
    var service = new SyncService();
    // A task under the legacy name is created directly, so Status reports "Legacy".
    Sandbox.Run("schtasks", sandbox.Root, "/Create", "/TN", "Brarelin", "/TR", "Brarelin.exe", "/SC", "MINUTE", "/MO", "30", "/F");
    Assert.Equal("Legacy", (await service.Call("Status")).Task);
    var enabled = await service.Call("Enable");
    Assert.Equal("Enabled", enabled.Task);
    // NextRun must parse as a time later than now.
    Assert.True(DateTimeOffset.TryParse(enabled.NextRun, CultureInfo.InvariantCulture, out var next) && next > DateTimeOffset.Now);
    // The test expects a file named after the task under the sandbox tasks folder, with its
    // command ending in the quoted path followed by --sync.
    Assert.EndsWith("\" --sync", File.ReadAllText(Path.Combine(sandbox.Root, "tasks", "Git Sync")).Trim());
    // Enable removed the legacy task.
    Assert.False(File.Exists(Path.Combine(sandbox.Root, "tasks", "Brarelin")));
    Assert.Equal("Disabled", (await service.Call("Disable")).Task);
  }
}
