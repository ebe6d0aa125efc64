/*
 * Drives the VelviZo installer and updater window. In install mode it shows folder and shortcut
 * options and previews the available release; on confirmation it checks the chosen folder and runs
 * the install. In update mode (updateAndLaunch) it skips the options, starts the update as soon as
 * the window is shown and then relaunches the client. Long work always goes through Action, which
 * sets busy, creates the operation token linked to lifetime, shows failures on the status line and
 * restores the view. Closing while busy only cancels the work and sets closeRequested, and
 * Action's finally closes the window once the work has unwound.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelviZo.Distribution;

namespace VelviZo.Setup;

sealed partial class SetupWindow : Form {
    private readonly bool updateAndLaunch;
    /// <summary>
    /// Starts as the constructor argument and is replaced in Install only after the typed folder
    /// passes validation.
    /// </summary>
    ReleaseInstallation installation;
    readonly ReleaseTrust trust;
    readonly string? privateTrust;
    /// <summary>
    /// Folder of an installation found before any change: the constructor's root if
    /// installation.json is already there, otherwise the registered root (looked up only when
    /// privateTrust is null). It stays null in update mode.
    /// </summary>
    readonly string? originalRoot;
    readonly WindowsRegistration registration = new(null);
    /// <summary>
    /// Cancelled on FormClosed, and every operation token is linked to it, so closing the window
    /// stops preview, install and launch work.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Exists only while Action runs, and is disposed and cleared in its finally; the cancel button
    /// and FormClosing cancel it through a null-conditional call.
    /// </summary>
    CancellationTokenSource? operation;
    readonly TextBox folder = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = SetupTheme.Input, ForeColor = SetupTheme.Text, Font = new Font("Segoe UI", 10), Margin = Padding.Empty };
    readonly CheckBox desktop = Check("Создать ярлык на рабочем столе"), menu = Check("Добавить VelviZo в меню «Пуск»"), runAfter = Check("Запустить VelviZo после установки");
    readonly Label heading = Label("Установка VelviZo", 25, true), subtitle = Label("Всё для ваших стримов — в одном приложении", 11), steps = Label("1  Параметры    →    2  Установка    →    3  Готово", 10), status = Label("", 10), details = Label("Потребуется подключение к интернету. Программа установится для вашего пользователя Windows.", 10), phase = Label("Подготавливаем установку…", 16, true), progressText = Label("", 10);
    readonly Button primary = Button("Установить VelviZo", true), cancel = Button("Отмена"), browse = Button("Изменить…"), webview = Button("Установить WebView2");
    readonly Panel content = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SetupTheme.Panel };
    readonly TableLayoutPanel options = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new(0, 12, 0, 0) };
    readonly SetupProgress progress = new() { Dock = DockStyle.Top, Height = 9, Style = ProgressBarStyle.Continuous, Maximum = 1000 };
    readonly Panel working = new() { Dock = DockStyle.Fill, Visible = false, Padding = new(0, 30, 0, 0) };
    string? manifest, package;
    VerifiedRelease? selectedRelease;
    /// <summary>
    /// busy marks a running Action; closeRequested defers Close until that Action ends;
    /// updateAttempted makes the retry button visible in update mode.
    /// </summary>
    bool busy, complete, closeRequested, updateAttempted;
    internal bool SnapshotMode { get; set; }
    internal bool AutomaticUpdate { get; set; }
    /// <summary>
    /// Process id of a running client. WaitForPreviousClientAsync waits for it to exit before
    /// replacing files.
    /// </summary>
    internal int? WaitForClient { get; set; }
    /// <summary>
    /// In snapshot mode the window appears without taking focus. Shown also returns early, so no
    /// network or install work starts.
    /// </summary>
    protected override bool ShowWithoutActivation => SnapshotMode || base.ShowWithoutActivation;
    static Color Muted => SetupTheme.Muted;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Bold labels get a height of 52 and muted regular labels 44. UseMnemonic is off so an
    /// ampersand in the text is drawn literally.
    /// </summary>
    static Label Label(string text, float size, bool bold = false) => new() { Text = text, AutoSize = false, Dock = DockStyle.Top, Height = bold ? 52 : 44, ForeColor = bold ? SetupTheme.Text : Muted, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), UseMnemonic = false };
    static CheckBox Check(string text) => new SetupCheckBox { Text = text, Checked = true, AutoSize = true, Margin = new Padding(0, 5, 0, 5), ForeColor = SetupTheme.Text };
    /// <summary>
    /// Primary buttons get a minimum width of 205 and the accent colour; the others get 110.
    /// </summary>
    static Button Button(string title, bool primary = false) => new SetupButton { Text = title, AutoSize = true, MinimumSize = new Size(primary ? 205 : 110, 44), BackColor = primary ? SetupTheme.Accent : SetupTheme.Surface, ForeColor = SetupTheme.Text, Margin = new(0, 0, 10, 0), Padding = new(14, 4, 14, 4), Cursor = Cursors.Arrow };
    public SetupWindow(ReleaseInstallation installation, ReleaseTrust trust, string? privateTrust, string? manifest, string? package, bool updateAndLaunch = false) {
        this.installation = installation;
        this.trust = trust;
        this.privateTrust = privateTrust;
        this.manifest = manifest;
        this.package = package;
        this.updateAndLaunch = updateAndLaunch;
        // Decides which earlier installation may be imported from and must not be nested with the
        // new folder, as checked in Install.
        if (!updateAndLaunch) originalRoot = State(installation) is null ? privateTrust is null ? registration.FindInstalledRoot(trust) : null : installation.Root;
        Text = "VelviZo · Установка";
        ClientSize = new Size(840, 670);
        MinimumSize = new Size(800, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = SetupTheme.Background;
        ForeColor = SetupTheme.Text;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        using var iconStream = typeof(SetupWindow).Assembly.GetManifestResourceStream("VelviZo.Setup.Brand.ico");
        // The icon is cloned, so the form keeps a valid icon after the loaded one and its stream
        // are disposed. If the resource is missing the form keeps its default icon.
        if (iconStream is not null) using (var shellIcon = new Icon(iconStream)) Icon = (Icon)shellIcon.Clone();
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new(30, 24, 30, 20) };
        // Row 0 holds the header. Row 1, the step indicator, collapses to height 0 in update mode.
        foreach (int h in new[] { 98, updateAndLaunch ? 0 : 44 }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        var head = new Panel { Dock = DockStyle.Fill, Padding = new(62, 0, 0, 0) };
        head.Controls.Add(subtitle); head.Controls.Add(heading);
        // Image is null when no icon resource was loaded, leaving the mark empty.
        var mark = new PictureBox { Location=new Point(0,10),Size=new(44,44),SizeMode=PictureBoxSizeMode.Zoom,Image=Icon?.ToBitmap() };
        head.Controls.Add(mark);
        steps.ForeColor = SetupTheme.Highlight;
        page.Controls.Add(head, 0, 0); page.Controls.Add(steps, 0, 1);
        var panel = new SetupCard { Dock=DockStyle.Fill, Padding = new(22,12,22,12) };
        panel.Controls.Add(content);
        page.Controls.Add(panel, 0, 2);
        status.Padding=new(0,14,0,0); status.Dock=DockStyle.Fill; page.Controls.Add(status, 0, 3);
        var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};actions.ColumnStyles.Add(new(SizeType.Percent,100));actions.ColumnStyles.Add(new(SizeType.AutoSize));actions.ColumnStyles.Add(new(SizeType.AutoSize));
        actions.Controls.Add(cancel,1,0);actions.Controls.Add(primary,2,0);primary.Margin=Padding.Empty;page.Controls.Add(actions,0,4);
        Controls.Add(page);
        // The section title is the first control in options, so Controls[0] shrinks that label to
        // 32 instead of 52.
        options.Controls.Add(Label("Папка установки", 11, true)); options.Controls[0].Height = 32;
        options.ColumnStyles.Add(new(SizeType.Percent, 100));
        var folderRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 60, ColumnCount = 2, RowCount = 1 };
        folderRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var input = new SetupCard { Dock = DockStyle.Fill, BackColor = SetupTheme.Input, Margin = new(0, 0, 12, 0), Padding = new(12,12,12,10) };
        input.Controls.Add(folder);
        folderRow.Controls.Add(input, 0, 0); folderRow.Controls.Add(browse, 1, 0);
        browse.Margin = Padding.Empty; browse.Dock = DockStyle.Fill;
        options.Controls.Add(folderRow); folder.Text = installation.Root;
        options.Controls.Add(details); details.Height = 58;
        options.Controls.Add(desktop);
        options.Controls.Add(menu);
        options.Controls.Add(runAfter);
        options.Controls.Add(webview);
        // In update mode the options panel is never added, so only the working panel and its
        // progress are shown.
        if (!updateAndLaunch) content.Controls.Add(options);
        var workingActions=new Panel{Dock=DockStyle.Top,Height=80};workingActions.Controls.Add(progressText);progressText.Dock=DockStyle.Bottom;workingActions.Controls.Add(progress);
        working.Controls.Add(workingActions);working.Controls.Add(phase);content.Controls.Add(working);
        // Update mode retitles the window and shows the working panel at once. Install mode
        // instead preloads the shortcut checkboxes from the existing root, or from the default
        // root if none was found.
        if (updateAndLaunch) {
            Text="VelviZo · Обновление";MinimumSize=new Size(600,480);ClientSize=new(640,460);heading.Text="Обновление VelviZo";subtitle.Text="После обновления VelviZo откроется автоматически.";steps.Text="";phase.Text="Подготавливаем обновление…";working.Visible=true;
        } else { var shortcuts=WindowsRegistration.Options(originalRoot??installation.Root);desktop.Checked=shortcuts.Desktop;menu.Checked=shortcuts.StartMenu; }
        // Before completion the primary button installs. After completion it launches (always in
        // update mode, otherwise only if runAfter is checked) or just closes.
        primary.Click += async (_, _) => { if (complete) { if (updateAndLaunch || runAfter.Checked) await Launch(); else Close(); } else await Install(); }; browse.Click += (_, _) => {
            // The dialog opens at the parent of the current path, because the path normally ends
            // in the VelviZo folder itself.
            using var dialog=new FolderBrowserDialog{Description="Выберите папку для VelviZo"}; dialog.SelectedPath=Path.GetDirectoryName(folder.Text)??"";
            // The chosen folder is used as is only if it is named VelviZo or already holds an
            // installation. Otherwise a VelviZo subfolder is appended, so picking a broad folder
            // does not install into it directly.
            if(dialog.ShowDialog(this)==DialogResult.OK)folder.Text=Path.GetFileName(dialog.SelectedPath).Equals("VelviZo",StringComparison.OrdinalIgnoreCase)||File.Exists(Path.Combine(dialog.SelectedPath,"installation.json"))?dialog.SelectedPath:Path.Combine(dialog.SelectedPath,"VelviZo");
        };
        folder.TextChanged += (_, _) => RefreshState();
        folder.Enter += (_,_)=>{input.BorderColor=SetupTheme.Highlight;input.Invalidate();};
        folder.Leave += (_,_)=>{input.BorderColor=SetupTheme.Line;input.Invalidate();};
        // While busy, cancelling only signals the token. The button stays disabled until Action's
        // finally re-enables it through RefreshState.
        cancel.Click += (_, _) => { if (busy) { operation?.Cancel(); cancel.Enabled=false; status.Text = "Останавливаем подготовку. Это может занять несколько секунд…"; } else Close(); };
        // Opens the WebView2 download page in the default browser through shell execution.
        webview.Click += (_, _) => Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
        // Install mode only previews. Update mode installs at once. If an automatic update fails
        // and the window is still open, the installed version is started with startup updating
        // suppressed, and the window then closes.
        Shown += async (_, _) => {
            if (SnapshotMode) return;
            if(!updateAndLaunch){await PreviewRelease();return;}
            await Install();
            if (AutomaticUpdate&&!complete&&!IsDisposed&&!closeRequested) await Action(async () => { await LaunchCore(skipStartupUpdate: true); closeRequested = true; });
        };
        // A close during work is turned into a cancellation. closeRequested lets Action's finally
        // call Close again once busy is false, and that call is not blocked.
        FormClosing += (_, e) => { if (busy) { closeRequested=true; operation?.Cancel(); e.Cancel=true; } };
        FormClosed += (_, _) => lifetime.Cancel();
        RefreshState();
    }
    /// <summary>
    /// A root without installation.json counts as not installed. Errors from ReadState propagate to
    /// the caller.
    /// </summary>
    static InstallationState? State(ReleaseInstallation candidate) => File.Exists(Path.Combine(candidate.Root, "installation.json")) ? candidate.ReadState() : null;
    async Task PreviewRelease() {
        try {
            // A manifest passed on the command line is read with a 16 000 000 limit and verified
            // locally. Otherwise the fixed feed is queried, but only if the trust allows it.
            if (manifest is not null) selectedRelease=trust.Verify(ReleaseInstallation.ReadBounded(manifest, 16_000_000), true);
            else if(trust.AllowsFeed("https://updates.vendor.example/v1/subscriber/windows-x64/latest")){using var downloads=new ReleaseDownload(trust, "https://updates.vendor.example/v1/subscriber/windows-x64/latest", null);selectedRelease=await downloads.CheckAsync(lifetime.Token);}
                // If an install started while the preview was running, the display is left to that
                // install.
                if (!busy) RefreshState();
        } catch (Exception exception) when (exception is not OutOfMemoryException) { if (!busy) status.Text = "Не удалось проверить версию. При установке попробуем подключиться ещё раз."; }
    }
    async Task Install() {
        if (busy) return;
        if (!updateAndLaunch) {
            // Normalises the typed path, then rejects two cases: a non-empty folder that is not an
            // installation, and a folder nested with originalRoot in either direction. Example
            // with originalRoot C:\Apps\VelviZo: C:\Apps\VelviZo\New and C:\Apps are rejected, but
            // C:\Apps\VelviZo2 passes, because the separator is appended before the prefix test.
            try { var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Text.Trim()));var candidate=new ReleaseInstallation(root,trust,null);if(Directory.Exists(root)&&!File.Exists(Path.Combine(root,"installation.json"))&&Directory.EnumerateFileSystemEntries(root).Any())throw new IOException("Выберите пустую отдельную папку для VelviZo.");if(originalRoot is not null&&!root.Equals(originalRoot,StringComparison.OrdinalIgnoreCase)&&(root.StartsWith(originalRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||originalRoot.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("Новая папка не должна находиться внутри прежней установки или содержать её.");installation=candidate; } catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException) { status.Text = exception.Message; return; }
        } else updateAttempted=true;
        string? ownCache=null;
        // ownCache stays null if the install throws or is cancelled, which skips the cleanup
        // below.
        await Action(async () => ownCache = await InstallReleaseAsync());
        // After NoLinks runs on the cache folder, the downloaded client.zip is deleted and the
        // folder is removed only if that left it empty. Cleanup errors are swallowed so they
        // cannot replace the install result.
        if(ownCache is not null)try{ReleaseInstallation.NoLinks(ownCache);File.Delete(Path.Combine(ownCache,"client.zip"));if(!Directory.EnumerateFileSystemEntries(ownCache).Any())Directory.Delete(ownCache); }catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Unknown stages fall back to the finishing text. With a known total the bar is scaled to
    /// 0–1000, for example 300 of 600 bytes gives 500. Without a total it switches to marquee.
    /// During download the text shows sizes, in other stages a percentage.
    /// </summary>
    void Announce(ReleaseProgress p){if(!busy||complete)return;phase.Text=p.Stage is "mirror"?"Подключаемся к загрузке VelviZo…":p.Stage is "origin"?"Подключаемся к серверу загрузки…":p.Stage is "download"?"Загружаем VelviZo":p.Stage is "verify"?"Проверяем загруженные файлы":p.Stage is "install"?"Устанавливаем программу":"Завершаем установку";progress.Style=p.Total>0?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;if(p.Total>0)progress.Value=(int)Math.Clamp(p.Completed*1000/p.Total,0,1000);progressText.Text=p.Stage is "download"?$"{FormatBytes(p.Completed)} из {FormatBytes(p.Total)}":p.Total>0?$"{Math.Clamp(p.Completed*100/p.Total,0,100)}%":"Пожалуйста, подождите…";}
    /// <summary>
    /// Requires originalRoot to be non-null; the caller must check it first.
    /// </summary>
    void ImportPrevious() => installation.ImportFromInstallation(new ReleaseInstallation(originalRoot!, trust, null));
    /// <summary>
    /// Checks free space on the drive that holds the chosen root. Example: 2 GB needed with 1.5 GB
    /// free throws, and the message names the amount required.
    /// </summary>
    void EnsureSpace(long required) { var drive=new DriveInfo(Path.GetPathRoot(installation.Root)!); if(drive.AvailableFreeSpace<required)throw new IOException($"Недостаточно места на выбранном диске. Нужно примерно {FormatBytes(required)} свободного места."); }
    async Task WaitForPreviousClientAsync(CancellationToken stop) {
        // No pid, or a pid with no running process, means there is nothing to wait for.
        if(WaitForClient is not int pid)return;Process process;try{process=Process.GetProcessById(pid);}catch(ArgumentException){return;}
        // Only a process running the active version's Velvizo.exe is waited on, so a reused pid
        // belonging to another program is ignored. Errors reading its module are tolerated only if
        // the process has meanwhile exited.
        using(process){if(process.HasExited)return;var state=State(installation)??throw new IOException("Не найдена запущенная версия VelviZo.");string executable=Path.Combine(installation.Root,"versions",state.Active.ReleaseId,"app","Velvizo.exe");try{if(!string.Equals(process.MainModule?.FileName,executable,StringComparison.OrdinalIgnoreCase))return;}catch(InvalidOperationException) when(process.HasExited){return;}catch(System.ComponentModel.Win32Exception) when(process.HasExited){return;}
            // Waits at most 30 seconds. A timeout becomes an IOException asking the user to close
            // VelviZo. Cancelling the token ends the wait with an OperationCanceledException,
            // which Action handles.
            phase.Text="Ждём закрытия VelviZo…";try{await process.WaitForExitAsync(stop).WaitAsync(TimeSpan.FromSeconds(30),stop);}catch(TimeoutException exception){throw new IOException("Закройте VelviZo и повторите обновление.",exception);}}
    }
    /// <summary>
    /// With a private trust root nothing is registered with Windows. Otherwise the active release
    /// manifest is re-read and verified before registration.
    /// </summary>
    Task Register() {
        if (privateTrust is not null) return Task.CompletedTask;
        InstallationState state=installation.ReadState()??throw new IOException("Установка не найдена.");
        VerifiedRelease active=trust.Verify(ReleaseInstallation.ReadBounded(Path.Combine(installation.Root,"versions",state.Active.ReleaseId,"release.json"),16_000_000),false);
        // If the release ships VelviZo.Setup.exe, the copy inside the active version is registered
        // as the uninstaller. Otherwise the running executable is used.
        ReleaseFile? setup=active.Manifest.Files.SingleOrDefault(file=>file.Path=="VelviZo.Setup.exe");string? uninstaller=setup is null?Environment.ProcessPath:Path.Combine(installation.Root,"versions",active.Id,"app",setup.Path);
        // Updates keep the shortcut choices already recorded for the root, while installs take the
        // checkboxes. The setup file's Sha256 is null when the release ships no setup.
        ShortcutOptions shortcuts=updateAndLaunch?WindowsRegistration.Options(installation.Root):new(desktop.Checked,menu.Checked);registration.Register(installation,active,shortcuts,uninstaller,null,setup?.Sha256);return Task.CompletedTask;
    }
    async Task LaunchCore(bool skipStartupUpdate = false) {
        // Launch preparation runs on the thread pool under the lifetime token, so closing the
        // window cancels it.
        var start = await Task.Run(() => installation.PrepareLaunchAsync(lifetime.Token, true));
        if (skipStartupUpdate) start.Environment[ReleaseInstallation.SkipStartupUpdateEnvironmentVariable] = "1";
        // The started process is not tracked; its handle is released immediately.
        Process.Start(start)?.Dispose();
    }
    /// <summary>
    /// In update mode the client is started with startup updating suppressed. closeRequested makes
    /// Action close the window afterwards.
    /// </summary>
    async Task Launch() => await Action(async () => { await LaunchCore(updateAndLaunch); closeRequested = true; });
    async Task Action(Func<Task> action) {
        if (busy) return;
        // Returns without running anything if another Action is active. RefreshState runs right
        // after busy is set, so buttons switch to their working state before the await.
        busy = true; operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); RefreshState();
        // Cancellation shows a mode-specific message. In install mode UnauthorizedAccessException
        // gets a folder hint. Other errors, except OutOfMemoryException, show their message.
        try { await action(); } catch (OperationCanceledException) { status.Text = updateAndLaunch ? "Обновление остановлено." : "Установка остановлена. Прежняя версия и настройки сохранены."; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { status.Text = !updateAndLaunch && exception is UnauthorizedAccessException ? "Нет доступа к выбранной папке. Выберите папку своего пользователя." : "Не удалось завершить действие.\n" + exception.Message; }
        finally { busy = false; operation.Dispose(); operation = null; if (updateAndLaunch) { if(!closeRequested){phase.Text=complete?"VelviZo обновлён":"Обновление прервано";progress.Style=ProgressBarStyle.Continuous;progress.Value=complete?1000:0;progressText.Text="";} } else if(!complete){working.Visible=false;options.Visible=true;} RefreshState(); if(closeRequested)Close(); }
    }
    void RefreshState() {
        // In update mode the retry/open button appears only after an attempt and while idle, and
        // the cancel button stays enabled to stop or close.
        if (updateAndLaunch) { primary.Text = complete?"Открыть VelviZo":"Повторить"; primary.Visible = updateAttempted&&!busy; primary.Enabled = !busy && trust.Configured;cancel.Text=busy?"Остановить":"Закрыть";cancel.Enabled=true;return; }
        // A failing state read leaves state null, so the page falls back to the fresh-install
        // texts and shows the error.
        InstallationState? state = null; try { state = State(installation); } catch (IOException exception) { status.Text = exception.Message; }
        // For example, an existing installation that is idle and not complete gives "Обновить /
        // восстановить". The WebView2 button shows only while the runtime is missing.
        primary.Text = complete ? runAfter.Checked ? "Запустить VelviZo" : "Готово" : state is null ? "Установить VelviZo" : "Обновить / восстановить"; primary.Enabled = !busy && trust.Configured; folder.Enabled = browse.Enabled = desktop.Enabled = menu.Enabled = runAfter.Enabled = !busy && !complete; cancel.Text = complete ? "Закрыть" : busy ? "Остановить" : "Отмена"; cancel.Enabled = true; webview.Visible = !complete&&!WebViewAvailable();webview.Enabled=!busy;
        if (complete) return;
        // Shows the version and package size once a preview release has arrived. While work is
        // running the text is left alone.
        if (!busy && selectedRelease is not null) details.Text = $"VelviZo {selectedRelease.Manifest.Version} · Загрузка {FormatBytes(selectedRelease.Manifest.PackageBytes)}\nВ Windows появится приложение VelviZo с возможностью удаления.";
        if (!busy && state is not null) { heading.Text = "Настройка VelviZo"; subtitle.Text = "Обновите программу, выберите папку или настройте ярлыки."; }
    }
    /// <summary>
    /// Below 1 GiB the size is shown in whole MB, for example 52 428 800 bytes gives 50 МБ. Larger
    /// sizes use GB with one decimal, for example 1 610 612 736 gives 1.5 ГБ.
    /// </summary>
    static string FormatBytes(long bytes) => bytes < 1_073_741_824 ? $"{bytes / 1_048_576.0:0} МБ" : $"{bytes / 1_073_741_824.0:0.0} ГБ";
    /// <summary>
    /// The runtime counts as present only if it reports a parsable version. Any failure except
    /// OutOfMemoryException counts as absent.
    /// </summary>
    internal static bool WebViewAvailable() { try { return Version.TryParse(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(), out _); } catch (Exception exception) when (exception is not OutOfMemoryException) { return false; } }
    /// <summary>
    /// Throws an IOException, so Action shows this message on the status line.
    /// </summary>
    internal static void RequireWebView() { if (!WebViewAvailable()) throw new IOException("Нужен Microsoft Edge WebView2. Нажмите «Установить WebView2», затем повторите установку."); }

    protected override void OnHandleCreated(EventArgs e) {
        // Window attribute 20 is set to 1 once a native handle exists, because the call needs one.
        // The returned code is ignored.
        base.OnHandleCreated(e); int dark=1; DwmSetWindowAttribute(Handle,20,ref dark,sizeof(int));
    }
}
