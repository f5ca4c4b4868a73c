/*
 * Shows a list of repositories built from local settings plus the repositories a remote server
 * reports, and lets the user add, relocate, remove, back up, release and sync them. Each user
 * action runs through Work. Work sets the shared busy flag, disables the controls, runs the action
 * and turns any exception into a footer note and a warning box. A 4-second timer rereads every
 * row's status and, when idle, re-queries the background task every 30 seconds and the server list
 * every 8 seconds. Settings edits are made in memory, saved through the service and undone if
 * saving throws, after which Rebuild recreates the rows and keeps the selection.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GitSync;

public partial class MainWindow : Window
{
    /// <summary>
    /// Single gateway for local work: preparing settings, worker calls, status reads and saving.
    /// </summary>
    readonly SyncService service = new();
    /// <summary>
    /// Bound to the list box and cleared and refilled by Rebuild rather than edited row by row.
    /// </summary>
    readonly ObservableCollection<RepoRow> rows = new();
    /// <summary>
    /// Drives Refresh; started only once Initialize has finished loading.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Null until Prepare succeeds; while null, most buttons stay disabled and Rebuild can only add
    /// server rows.
    /// </summary>
    Settings? settings;
    RepoRow? Selected => Repositories.SelectedItem as RepoRow;
    /// <summary>
    /// Last reply about the background task; its Task value is read as "Enabled", "Legacy", "Error"
    /// or, for anything else, off.
    /// </summary>
    WorkerReply task = new();
    /// <summary>
    /// busy is set only by Work; checkingTask stops a timer tick from starting a second task query
    /// while one is still awaited.
    /// </summary>
    bool busy, checkingTask;
    /// <summary>
    /// UTC deadlines before which Refresh skips the task query and the server query.
    /// </summary>
    DateTime nextTaskCheck, nextCloudCheck;
    /// <summary>
    /// Last server list, compared by RefreshCloud so rows are rebuilt only when it changes.
    /// </summary>
    CloudRepo[] cloudRepos = Array.Empty<CloudRepo>();
    bool refreshingCloud;

    public MainWindow()
    {
        InitializeComponent();
        // If the informational version attribute is missing, the title is just the product name
        // followed by a space.
        Title = $"Git Sync {typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}";
        Repositories.ItemsSource = rows;
        // Loading waits for Loaded so the controls exist and dialogs have a shown owner window.
        Loaded += Initialize;
        Closed += (_, _) => timer.Stop();
        timer.Tick += Refresh;
    }

    async void Initialize(object sender, RoutedEventArgs e)
    {
        // Running inside Work means a failed settings read shows a warning instead of escaping
        // this async void handler, and the timer still starts afterwards.
        await Work("설정을 읽는 중입니다.", async () =>
        {
            settings = service.Prepare();
            Rebuild();
            await ReloadTask();
            Footer.Text = "설정을 불러왔습니다.";
            PcAgent.Launch(CloudSettings.Load());
            // Migration is offered only when the scheduler reports the old task and at least one
            // repository was imported; answering No leaves the old task running.
            if (task.Task == "Legacy" && rows.Count > 0 && Confirm("기존 Brarelin 설정을 가져왔습니다. 기존 백그라운드 작업을 Git Sync로 전환할까요?"))
            {
                task = await service.Call("Enable");
                PaintTask();
                Footer.Text = "기존 백그라운드 작업을 Git Sync로 전환했습니다.";
            }
        });
        timer.Start();
        // Runs outside Work, and its failures are swallowed, so an unreachable server never blocks
        // startup.
        await RefreshCloud();
    }

    /// <summary>
    /// Row statuses are reread on every tick, even while busy; the slower task and server queries
    /// wait for idle and their deadlines.
    /// </summary>
    async void Refresh(object? sender, EventArgs e)
    {
        foreach (var row in rows)
            row.Update(service.ReadStatus(row.Project));
        PaintDetail();
        if (!busy && settings is not null && DateTime.UtcNow >= nextTaskCheck) await ReloadTask();
        if (!busy && DateTime.UtcNow >= nextCloudCheck) await RefreshCloud();
    }

    async Task ReloadTask()
    {
        if (checkingTask) return;
        checkingTask = true;
        // Any failure becomes an "Error" reply, which is shown as needing attention.
        try { task = await service.Call("Status"); }
        catch (Exception) { task = new WorkerReply { Task = "Error" }; }
        finally { checkingTask = false; nextTaskCheck = DateTime.UtcNow.AddSeconds(30); }
        PaintTask();
    }

    void PaintTask()
    {
        TaskStateText.Text = task.Task switch { "Enabled" => "사용 중", "Legacy" => "기존 작업 사용 중", "Error" => "확인 필요", _ => "꺼짐" };
        // The next run time is shown only when it parses to a year after 2000; an earlier value
        // such as DateTimeOffset.MinValue falls through to the generic logged-in hint.
        TaskHint.Text = task.Task == "Legacy" ? "현재는 이전 설정으로 실행됩니다. 전환하면 이 앱의 저장소 목록을 사용합니다." : task.Task == "Error" ? "Windows 작업 스케줄러 상태를 확인할 수 없습니다." : task.Task == "Enabled" && DateTimeOffset.TryParse(task.NextRun, out var next) && next.Year > 2000 ? $"다음 확인 {next.LocalDateTime:M월 d일 HH:mm}" : task.Task == "Enabled" ? "Windows에 로그인되어 있을 때 실행됩니다." : "지금 동기화는 수동으로 실행할 수 있습니다.";
        // Both the Legacy state and off lead to Enable in ToggleTask; only Enabled leads to
        // Disable.
        TaskButton.Content = task.Task == "Enabled" ? "자동 동기화 끄기" : task.Task == "Legacy" ? "새 앱으로 전환" : "자동 동기화 켜기";
        PaintControls();
    }

    /// <summary>
    /// Adds local projects first, then server repositories whose name matches no local origin
    /// (compared through CloudClient.Repo). When settings is null, every server repository is
    /// added.
    /// </summary>
    void Rebuild(string? selectedId = null)
    {
        // Captured before Clear, because clearing the collection drops the current selection.
        selectedId ??= Selected?.Project.Id;
        rows.Clear();
        if (settings is not null)
            foreach (var project in settings.Projects)
                rows.Add(new RepoRow(project, service.ReadStatus(project)));
        foreach (var remote in cloudRepos.Where(item => settings is null || settings.Projects.All(local => CloudClient.Repo(local.Origin) != item.Repo)))
        {
            // A remote-only row uses the repository name as its Id, a placeholder path and no
            // status; RemoteOnly later disables the folder, path, backup and single-run controls.
            var project = new Project { Id = remote.Repo, Name = remote.Name, Origin = "https://github.com/" + remote.Repo, Branch = remote.Branch, Path = "GitHub 저장소", RemoteOnly = true };
            rows.Add(new RepoRow(project, null));
        }
        ProjectCount.Text = $"등록된 저장소 {rows.Count}개";
        EmptyList.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Restores the earlier selection by Id, otherwise selects the first row, otherwise
        // nothing.
        Repositories.SelectedItem = rows.FirstOrDefault(row => row.Project.Id == selectedId) ?? rows.FirstOrDefault();
        PaintDetail();
        PaintControls();
    }

    void SelectionChanged(object sender, SelectionChangedEventArgs e) => PaintDetail();

    void PaintDetail()
    {
        var row = Selected;
        Details.Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyDetail.Visibility = row is null ? Visibility.Visible : Visibility.Collapsed;
        if (row is null) return;
        DetailName.Text = row.Name;
        DetailPath.Text = row.Path;
        DetailOrigin.Text = row.Project.Origin.Replace("https://github.com/", "") + "  /  " + row.Project.Branch;
        ReleaseButton.Visibility = Visibility.Visible;
        DetailState.Text = row.StateLabel + " · " + row.StateHint;
        DetailState.Foreground = row.StateColour;
        DetailTime.Text = row.Status?.Time.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "";
        DetailTime.Visibility = row.Status is null ? Visibility.Collapsed : Visibility.Visible;
        DetailMessage.Text = row.Status is null ? "" : SyncService.Describe(row.Status.Message);
        // While busy the checkbox keeps its state, so a timer tick during ChangeBackup does not
        // reset it to the Backup value that has not been saved yet.
        if (!busy) BackupCheck.IsChecked = row.Project.Backup;
        PaintControls();
    }

    void PaintControls()
    {
        // Every action button also needs settings to be loaded, not only an idle window.
        var available = !busy && settings is not null;
        AddButton.IsEnabled = available;
        // With settings null the lifted comparison is false, so at least one local project is
        // required.
        RunButton.IsEnabled = available && settings?.Projects.Count > 0;
        ReleaseButton.IsEnabled = available && Selected is not null;
        // Stays enabled with an empty list while the task is Enabled, so it can still be switched
        // off.
        TaskButton.IsEnabled = available && (rows.Count > 0 || task.Task == "Enabled");
        Repositories.IsEnabled = !busy;
        var local = available && Selected is not null && !Selected.Project.RemoteOnly;
        ChangePathButton.IsEnabled = FolderButton.IsEnabled = BackupCheck.IsEnabled = local;
        RemoveButton.IsEnabled = available && Selected is not null;
        RunSelectedButton.IsEnabled = local;
    }

    /// <summary>
    /// A call made while another action runs returns at once without running, so a second click is
    /// silently dropped. Because exceptions are caught here, async void callers never see them.
    /// </summary>
    async Task Work(string progress, Func<Task> action)
    {
        if (busy) return;
        busy = true;
        PaintControls();
        Footer.Text = progress;
        try { await action(); }
        catch (Exception exception) { Footer.Text = "작업을 완료하지 못했습니다."; MessageBox.Show(this, exception.Message, "Git Sync", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { busy = false; PaintControls(); PaintDetail(); }
    }

    /// <summary>
    /// No is the default button, so only an explicit Yes returns true.
    /// </summary>
    bool Confirm(string message) => MessageBox.Show(this, message, "Git Sync", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    string? PickFolder(string caption, string? initial = null)
    {
        var dialog = new OpenFolderDialog { Title = caption, Multiselect = false };
        // Directory.Exists returns false for null, so no initial folder is set when none is given.
        if (Directory.Exists(initial)) dialog.InitialDirectory = initial;
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    async void AddProject(object sender, RoutedEventArgs e)
    {
        // A valid app key adds a choice between a local folder and server registration; without
        // one the folder picker opens directly.
        if (CloudConnection.ValidKey(CloudSettings.Load().AppKey))
        {
            var choice = MessageBox.Show(this, "Windows 로컬 폴더와 연결할까요?\n\n예 · 로컬 폴더 선택\n아니요 · GitHub 저장소 등록", "저장소 추가", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.No)
            {
                var value = Prompt("저장소 추가", "GitHub URL 또는 소유자/저장소", "");
                if (string.IsNullOrWhiteSpace(value)) return;
                await Work("GitHub 저장소를 등록하는 중입니다.", async () =>
                {
                    // The text is sent to the server as typed. The server list is then refreshed,
                    // and Rebuild selects the new row because a remote-only row's Id is its
                    // repository name.
                    var remote = await new CloudClient(CloudSettings.Load(), false).Request<CloudRepo>("/repos", new { repository = value });
                    await RefreshCloud();
                    Rebuild(remote.Repo);
                    Footer.Text = remote.Name + " 저장소를 추가했습니다.";
                });
                return;
            }
        }
        var path = PickFolder("GitHub Desktop에서 사용하는 저장소 최상위 폴더 선택");
        if (path is null) return;
        await Work("로컬 저장소와 GitHub 연결을 확인하는 중입니다.", async () =>
        {
            // Probe checks the folder and returns its origin and branch; it throws for a folder it
            // rejects, and Work reports that.
            var reply = await service.Call("Probe", value: path);
            // Duplicates are matched case-insensitively by origin or by path.
            if (settings!.Projects.Any(p => p.Origin.Equals(reply.Origin, StringComparison.OrdinalIgnoreCase) || p.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("이미 등록한 저장소입니다. 경로를 바꾸려면 기존 항목의 경로 변경을 선택하세요.");
            var project = new Project { Name = reply.Origin.Split('/').Last(), Path = path, Origin = reply.Origin, Branch = reply.Branch };
            settings.Projects.Add(project);
            try { service.Save(settings); }
            catch { settings.Projects.Remove(project); throw; }
            Rebuild(project.Id);
            Footer.Text = project.Name + " 저장소를 추가했습니다.";
            // Server registration comes after the local save; if it fails, the local entry is kept
            // and only the footer says so.
            var cloud = CloudSettings.Load();
            if (CloudConnection.ValidKey(cloud.AppKey))
                try { await new CloudClient(cloud, false).Request<CloudRepo>("/repos", new { repository = project.Origin }); await RefreshCloud(); }
                catch (Exception) { Footer.Text = project.Name + " 로컬 저장소를 추가했습니다. 서버 목록을 확인하세요."; }
        });
    }

    /// <summary>
    /// Accepts only a folder whose probed origin equals the stored origin. Path, branch and Id are
    /// replaced together and restored as a group if saving fails.
    /// </summary>
    async void ChangePath(object sender, RoutedEventArgs e)
    {
        var project = Selected?.Project;
        if (project is null) return;
        var path = PickFolder("같은 GitHub 저장소의 새 로컬 폴더 선택", project.Path);
        // Picking the same folder, ignoring case, does nothing.
        if (path is null || project.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) return;
        await Work("새 경로를 확인하는 중입니다.", async () =>
        {
            var reply = await service.Call("Probe", value: path);
            if (!reply.Origin.Equals(project.Origin, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("같은 GitHub 저장소를 가리키는 폴더를 선택하세요.");
            var previous = (project.Path, project.Branch, project.Id);
            (project.Path, project.Branch, project.Id) = (path, reply.Branch, Guid.NewGuid().ToString("N"));
            try { service.Save(settings!); }
            catch { (project.Path, project.Branch, project.Id) = previous; throw; }
            Rebuild(project.Id);
            Footer.Text = "저장소 경로를 변경했습니다.";
        });
    }

    /// <summary>
    /// Remote-only rows are deleted only on the server. For local rows, any server registration is
    /// deleted first, then the project is dropped from settings. If saving then fails, the project
    /// is reinserted at its old index and re-registered on the server before the exception is
    /// rethrown.
    /// </summary>
    async void RemoveProject(object sender, RoutedEventArgs e)
    {
        var project = Selected?.Project;
        if (project is null || !Confirm(project.Name + "을 Git Sync 목록에서 뺄까요? 로컬 폴더와 GitHub 저장소는 보존됩니다.")) return;
        await Work("저장소 등록을 해제하는 중입니다.", async () =>
        {
            if (project.RemoteOnly)
            {
                await RemoveRemoteProject(project);
                return;
            }
            // Registration is detected by matching the repository name derived from the origin.
            var registered = cloudRepos.Any(remote => remote.Repo == CloudClient.Repo(project.Origin));
            if (registered)
                await RemoveRemoteProject(project);
            var index = settings!.Projects.IndexOf(project);
            settings.Projects.RemoveAt(index);
            try { service.Save(settings); }
            catch (Exception)
            {
                settings.Projects.Insert(index, project);
                if (registered)
                {
                    await new CloudClient(CloudSettings.Load(), false).Request<CloudRepo>("/repos", new { repository = project.Origin });
                    await RefreshCloud();
                }
                throw;
            }
            Rebuild();
            Footer.Text = "저장소 등록을 해제했습니다.";
        });
    }

    /// <summary>
    /// The checkbox state is read before confirming; declining an enable unchecks the box and saves
    /// nothing.
    /// </summary>
    async void ChangeBackup(object sender, RoutedEventArgs e)
    {
        var project = Selected?.Project;
        if (project is null) return;
        var enabled = BackupCheck.IsChecked == true;
        if (enabled && !Confirm("작업 중인 소스 변경을 이 비공개 GitHub 저장소의 autosync 브랜치로 자동 푸시할까요?")) { BackupCheck.IsChecked = false; return; }
        await Work("백업 설정을 확인하는 중입니다.", async () =>
        {
            // Turning backup on must pass verification first; if that throws, Backup is untouched
            // and the final repaint in Work unchecks the box.
            if (enabled) await service.Call("VerifyBackup", project);
            var previous = project.Backup;
            project.Backup = enabled;
            try { service.Save(settings!); }
            catch { project.Backup = previous; throw; }
            Footer.Text = enabled ? "자동 백업을 켰습니다." : "자동 백업을 껐습니다.";
        });
    }

    async void ToggleTask(object sender, RoutedEventArgs e)
    {
        // The direction is fixed from the state at click time, before Work runs.
        var disable = task.Task == "Enabled";
        await Work("Windows 작업을 변경하는 중입니다.", async () =>
        {
            // The reply replaces the cached state directly, and the next scheduled query is pushed
            // 30 seconds out.
            task = await service.Call(disable ? "Disable" : "Enable");
            nextTaskCheck = DateTime.UtcNow.AddSeconds(30);
            PaintTask();
            Footer.Text = disable ? "백그라운드 동기화를 껐습니다." : "백그라운드 동기화를 켰습니다.";
        });
    }

    async void RunAll(object sender, RoutedEventArgs e) => await Run(null);
    async void RunSelected(object sender, RoutedEventArgs e) => await Run(Selected?.Project);

    /// <summary>
    /// A null project means all projects. Afterwards every row's status is reread. The footer
    /// reports, in order: another sync running, the count of repositories with problems (e.g. 2),
    /// or success.
    /// </summary>
    async Task Run(Project? project)
    {
        await Work("GitHub에서 최신 상태를 확인하는 중입니다.", async () =>
        {
            var result = await service.Call("Run", project);
            foreach (var row in rows) row.Update(service.ReadStatus(row.Project));
            Footer.Text = result.Busy ? "다른 동기화가 진행 중입니다." : result.Problems > 0 ? $"{result.Problems}개 저장소에 확인이 필요합니다." : "확인을 마쳤습니다. 각 저장소에서 결과를 볼 수 있습니다.";
        });
    }

    void OpenDataFolder(object sender, RoutedEventArgs e) => OpenFolder(SyncService.Data);
    void OpenProjectFolder(object sender, RoutedEventArgs e) { if (Selected is not null) OpenFolder(Selected.Path); }

    void OpenFolder(string path)
    {
        // Only an existing directory is opened; otherwise the footer asks the user to check the
        // path.
        if (Directory.Exists(path)) OpenLink(path);
        else Footer.Text = "폴더를 찾을 수 없습니다. 저장소 경로를 확인하세요.";
    }

    void OpenRemote(object sender, RoutedEventArgs e)
    {
        // Only an absolute https URL on github.com is opened; any other origin is ignored.
        if (Uri.TryCreate(Selected?.Project.Origin, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "github.com") OpenLink(uri.AbsoluteUri);
    }

    void OpenRelease(object sender, RoutedEventArgs e)
    {
        var project = Selected?.Project;
        if (project is null) return;
        try
        {
            var cloud = CloudSettings.Load();
            // Without a valid app key, the server settings dialog opens instead of the release
            // window.
            if (!CloudConnection.ValidKey(cloud.AppKey)) { ConfigureCloud(sender, e); return; }
            var dialog = new ReleaseWindow(project, service, new CloudClient(cloud, false)) { Owner = this };
            dialog.ShowDialog();
        }
        catch (Exception exception) { Footer.Text = exception.Message; }
    }

    async Task RemoveRemoteProject(Project project)
    {
        // The repository name is escaped through CloudClient.Query before it is put into the
        // DELETE query string.
        await new CloudClient(CloudSettings.Load(), false).Request<object>("/repos?repo=" + CloudClient.Query(CloudClient.Repo(project.Origin)), method: HttpMethod.Delete);
        await RefreshCloud();
        Footer.Text = "저장소 등록을 해제했습니다.";
    }

    /// <summary>
    /// Returns at once while another refresh is running. The 8-second deadline is set before the
    /// request, so a failure also waits before retrying.
    /// </summary>
    async Task RefreshCloud()
    {
        if (refreshingCloud) return;
        refreshingCloud = true;
        nextCloudCheck = DateTime.UtcNow.AddSeconds(8);
        try
        {
            var connection = CloudSettings.Load();
            // Without a valid key the list becomes empty, which removes all remote-only rows on
            // the next Rebuild.
            var remotes = CloudConnection.ValidKey(connection.AppKey)
                ? (await new CloudClient(connection, false).Request<CloudRepos>("/repos")).Repos
                : Array.Empty<CloudRepo>();
            // Compares repo, name and branch in order, and rebuilds only on a difference so the
            // selection and scroll position are not reset every 8 seconds.
            if (!remotes.Select(item => (item.Repo, item.Name, item.Branch)).SequenceEqual(cloudRepos.Select(item => (item.Repo, item.Name, item.Branch))))
            {
                cloudRepos = remotes;
                Rebuild();
            }
        }
        catch (Exception) { }
        finally { refreshingCloud = false; }
    }

    /// <summary>
    /// Returns the trimmed text when OK is pressed and null when the window is closed any other
    /// way; callers treat blank text as a cancel.
    /// </summary>
    string? Prompt(string title, string label, string initial)
    {
        var panel = new StackPanel { Margin = new Thickness(17) };
        var input = new TextBox { Text = initial, MinHeight = 29 };
        ReleaseWindow.AddField(panel, label, input);
        var window = new Window { Title = title, Owner = this, Width = 475, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        var ok = new Button { Content = "확인", IsDefault = true };
        ReleaseWindow.StyleButton(ok, true);
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => window.DialogResult = true;
        panel.Children.Add(ok);
        window.Loaded += (_, _) => input.Focus();
        return window.ShowDialog() == true ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Checks the formats locally, then makes a test /repos request with the new connection. Only
    /// if that succeeds are the settings saved, the PC agent reconfigured, the list refreshed and
    /// the window closed.
    /// </summary>
    void ConfigureCloud(object sender, RoutedEventArgs e)
    {
        try
        {
            var current = CloudSettings.Load();
            var panel = new StackPanel { Margin = new Thickness(20) };
            var url = new TextBox { Text = current.Url, MinHeight = 30 };
            var appKey = new PasswordBox { Password = current.AppKey, MinHeight = 30 };
            var pcKey = new PasswordBox { Password = current.PcKey, MinHeight = 30 };
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2) };
            ReleaseWindow.AddField(panel, "HTTPS 서버 주소", url);
            ReleaseWindow.AddField(panel, "앱 연결 키", appKey);
            ReleaseWindow.AddField(panel, "Windows PC 연결 키 (선택)", pcKey);
            panel.Children.Add(new TextBlock { Text = "PC 키를 저장하면 Windows에 로그인한 동안 휴대폰에서 로컬 작업을 요청할 수 있습니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            var window = new Window { Title = "서버 연결 설정", Owner = this, Width = 510, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
            var save = new Button { Content = "연결 저장", IsDefault = true };
            var copy = new Button { Content = "앱 연결 키 복사" };
            ReleaseWindow.StyleButton(save, true); ReleaseWindow.StyleButton(copy, false);
            var actions = new WrapPanel(); actions.Children.Add(save); actions.Children.Add(copy); panel.Children.Add(actions); panel.Children.Add(message);
            // Copies only a well-formed key; otherwise the click does nothing.
            copy.Click += (_, _) => { if (CloudConnection.ValidKey(appKey.Password)) Clipboard.SetText(appKey.Password); };
            save.Click += async (_, _) =>
            {
                var connection = new CloudConnection(url.Text.Trim(), appKey.Password.Trim(), pcKey.Password.Trim());
                // An empty PC key is allowed; a non-empty one must pass the same key check as the
                // app key.
                if (!CloudConnection.ValidUrl(connection.Url) || !CloudConnection.ValidKey(connection.AppKey) || (connection.PcKey.Length > 0 && !CloudConnection.ValidKey(connection.PcKey))) { message.Text = "HTTPS 주소와 연결 키 형식을 확인하세요."; return; }
                // Disabled while the test request runs so repeated clicks cannot start overlapping
                // saves.
                save.IsEnabled = false;
                try
                {
                    await new CloudClient(connection, false).Request<CloudRepos>("/repos");
                    CloudSettings.Save(connection);
                    PcAgent.Configure(connection);
                    await RefreshCloud();
                    window.DialogResult = true;
                }
                catch (Exception exception) { message.Text = exception.Message; }
                finally { save.IsEnabled = true; }
            };
            window.ShowDialog();
        }
        catch (Exception exception) { Footer.Text = exception.Message; }
    }

    void OpenActions(object sender, RoutedEventArgs e)
    {
        if (Uri.TryCreate(Selected?.Project.Origin, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "github.com")
            OpenLink(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/actions");
    }

    void OpenLink(string value)
    {
        // Shell execution opens folders in the file manager and URLs in the default browser; any
        // failure only updates the footer.
        try { Process.Start(new ProcessStartInfo(value) { UseShellExecute = true }); }
        catch (Exception) { Footer.Text = "이 경로를 열 수 없습니다."; }
    }
}
