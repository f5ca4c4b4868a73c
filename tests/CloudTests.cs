/*
 * Tests the cloud client against the in-memory CloudServer. The tests cover registering, listing
 * and removing a repository with the app key, rejecting a wrong key, URL and key validation, and
 * the PC agent answering two queued commands.
 */
using GitSync.Stubs;
using Xunit;
namespace GitSync.Tests;
public sealed class CloudTests {
  private const string AppKey = "app-key_0123456789abcdefghijklmnopqrstuv", PcKey = "pc-key_0123456789abcdefghijklmnopqrstuvw";

  [Fact]
  public async Task RepositoriesAreRegisteredListedAndRemoved() {
    using var server = new CloudServer(AppKey, PcKey);
    // The PC key stays empty because the repository routes only take the app key.
    var client = new CloudClient(new CloudConnection(server.Url, AppKey, ""), false);
    var added = await client.Request<CloudRepo>("/repos", new { repository = "https://github.com/owner/app" });
    Assert.Equal(new CloudRepo("owner/app", "app", "main"), added);
    Assert.Equal([added], (await client.Request<CloudRepos>("/repos")).Repos);
    await client.Request<object>("/repos?repo=" + CloudClient.Query(CloudClient.Repo("https://github.com/owner/app.git")), method: HttpMethod.Delete);
    Assert.Empty((await client.Request<CloudRepos>("/repos")).Repos);
    // The PC key sent as an app key is refused with 401, and Request throws the server's error
    // text as the exception message.
    var wrong = new CloudClient(new CloudConnection(server.Url, PcKey, ""), false);
    Assert.Equal("연결 키가 올바르지 않습니다.", (await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.Request<CloudRepos>("/repos"))).Message);
  }

  [Fact]
  public void ConnectionTakesOnlyHttpsAndLongKeys() {
    Assert.Equal([true, false, false], new[] { "https://sync.example.com", "http://sync.example.com", "sync.example.com" }.Select(CloudConnection.ValidUrl));
    // AppKey[..31] is one character short of 32, '!' is not an allowed character, and the empty
    // key fails on length.
    Assert.Equal([true, false, false, false], new[] { AppKey, AppKey[..31], AppKey + "!", "" }.Select(CloudConnection.ValidKey));
  }

  [Fact]
  public async Task PcAgentAnswersThePhonesRequests() {
    using var sandbox = new Sandbox();
    using var server = new CloudServer(AppKey, PcKey);
    var service = new SyncService();
    var settings = service.Prepare();
    var project = Sandbox.Project(sandbox.Clone("app"));
    // An empty folder is not shown by git status, so the clone stays clean for the pull while the
    // folders command has one folder to report.
    Directory.CreateDirectory(Path.Combine(project.Path, "docs"));
    settings.Projects.Add(project);
    service.Save(settings);
    var other = sandbox.Clone("other");
    Sandbox.Commit(other, "new.txt", "second");
    Sandbox.Run("git", other, "push", "origin", "main");
    server.Queue("1", "owner/app", "pull", "");
    server.Queue("2", "owner/app", "folders", "");
    CloudSettings.Save(new CloudConnection(server.Url, AppKey, PcKey));
    // The test expects the agent to end after the connection is saved again with an empty PC key.
    var agent = new Thread(() => PcAgent.Run());
    agent.Start();
    // Polls every 500 ms, up to 60 times (30 seconds), until both commands are reported complete.
    for (var wait = 0; wait < 60 && server.Completed.Count < 2; wait++) await Task.Delay(500);
    CloudSettings.Save(new CloudConnection(server.Url, AppKey, ""));
    Assert.True(agent.Join(TimeSpan.FromSeconds(20)));
    // Command 1 pulled the commit pushed from the other clone, and command 2 listed exactly the
    // one folder created above.
    Assert.True((bool)server.Completed["1"]!["done"]!);
    Assert.True(File.Exists(Path.Combine(project.Path, "new.txt")));
    Assert.Equal(["docs"], server.Completed["2"]!["folders"]!.AsArray().Select(folder => (string)folder!));
  }
}
