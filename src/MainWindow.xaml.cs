/*
 * Drives the launcher's main window. Play, install, mod and sign-out handlers pass their long work
 * to Work, which allows one operation at a time, links its cancellation to the window-wide
 * lifetime token, sends progress to SetState and turns failures into a status message through
 * Fail. The operation field is the shared gate: UpdateControls reads it to enable or hide buttons,
 * and OnClosing holds back closing until it clears. A 30-second timer polls server status through
 * Refresh once the window has loaded. Account cabinet calls use their own cabinetBusy gate and the
 * lifetime token, so they run outside Work.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Nordenix;

public partial class MainWindow : Window
{
    private readonly Config config;
    /// <summary>
    /// Replaced with a new record, never changed in place, when mods or settings are saved;
    /// handlers read whichever instance is current when they start.
    /// </summary>
    private Preferences preferences;
    private readonly Accounts accounts;
    /// <summary>
    /// Cancelled only when the window is allowed to close; every operation token is linked to it,
    /// and status and cabinet calls use it directly.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Journal journal = new();
    /// <summary>
    /// Starts after the first Refresh on Loaded and is stopped in OnClosing.
    /// </summary>
    private readonly DispatcherTimer pulse = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Non-null exactly while Work runs an operation; UpdateControls, ApplyMods and OnClosing all
    /// read it as the single-operation gate.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// running is true while the game process is alive; closing records a close request held back
    /// until the operation ends; pinging keeps Refresh calls from overlapping; cabinetBusy does the
    /// same for CabinetWork.
    /// </summary>
    private bool running, closing, pinging, cabinetBusy;
    /// <summary>
    /// Last stage shown by SetState; Fail uses it to name where an error happened, and CopyReport
    /// puts it in the report.
    /// </summary>
    private string currentStage = "Ожидание";
    /// <summary>
    /// Reset at the start of each Work run, so a copied report shows only the latest operation's
    /// error.
    /// </summary>
    private string lastError = "Ошибок нет";
    /// <summary>
    /// Rows bound to the mods list; ApplyMods reads their Enabled flags, so an empty array means an
    /// empty selection.
    /// </summary>
    private ModChoice[] modChoices = [];

    /// <summary>
    /// Loads the stored config and preferences and restores a saved session; the internal
    /// constructor leaves session loading off by default.
    /// </summary>
    public MainWindow()
        : this(Config.Load(), Preferences.Load(), loadAccount: true) { }

    internal MainWindow(Config configuration, Preferences settings, bool loadAccount = false)
    {
        InitializeComponent();
        FooterVersion.Text = $"Nordenix {LauncherUpdate.CurrentVersion}  ·  Windows x64";
        config = configuration;
        preferences = settings;
        accounts = new Accounts(config, null);
        journal.UseProfile(preferences.GameDirectory);
        try
        {
            // A session that cannot be read (Win32, IO or JSON failure) does not stop the window;
            // the user is asked to sign in again and the failure is logged.
            if (loadAccount) accounts.Load();
        }
        catch (Exception caught) when (caught is System.ComponentModel.Win32Exception or IOException or JsonException)
        {
            Detail.Text = "Сохранённая сессия недоступна. Войдите снова.";
            journal.Add("Не удалось открыть защищённую сессию.");
        }
        // Link buttons are disabled when their URL is empty, and tooltips set to show on disabled
        // buttons explain why.
        MapButton.IsEnabled = !string.IsNullOrEmpty(config.BlueMapUrl);
        CommunityButton.IsEnabled = !string.IsNullOrEmpty(config.CommunityUrl);
        if (!MapButton.IsEnabled) MapButton.ToolTip = "Владелец ещё не указал ссылку BlueMap";
        if (!CommunityButton.IsEnabled) CommunityButton.ToolTip = "Владелец ещё не указал ссылку сообщества";
        ToolTipService.SetShowOnDisabled(MapButton, true);
        ToolTipService.SetShowOnDisabled(CommunityButton, true);
        UpdateControls();
        // Once the native handle exists, a window attribute is set through DWM with the value 1:
        // attribute 20 is tried first, and 19 only if that call returns a nonzero result.
        SourceInitialized += (_, _) =>
        {
            int enabled = 1;
            if (DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref enabled,
                    sizeof(int)) != 0)
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 19, ref enabled,
                    sizeof(int));
        };
        // The first status check runs on Loaded before the timer starts, so the first tick comes
        // 30 seconds after it.
        Loaded += async (_, _) => { await Refresh(); pulse.Start(); };
        pulse.Tick += async (_, _) => await Refresh();
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Shows a message in the status detail line and also records it in the journal.
    /// </summary>
    internal void ReportUpdate(string message)
    {
        Detail.Text = message;
        journal.Add(message);
    }

    /// <summary>
    /// Derives every button state from operation, running and the signed-in profile, so it must be
    /// called after any of them changes. Cancel shows only during an operation before the game
    /// starts; once running is set the game itself has to be closed. Install is hidden, not just
    /// disabled, while busy.
    /// </summary>
    private void UpdateControls()
    {
        bool idle = operation is null;
        ModsButton.IsEnabled = idle;
        PlayButton.IsEnabled = InstallButton.IsEnabled = SignInButton.IsEnabled =
            SettingsButton.IsEnabled = idle;
        SignOutButton.IsEnabled = idle && accounts.Profile is not null;
        AccountLabel.Text = accounts.Profile?.Name ?? (accounts.Configured ? "Вход не выполнен" : "Вход не настроен");
        SignInButton.Content = accounts.Profile is null ? "Войти" : "Кабинет";
        CancelButton.Visibility = !idle && !running ? Visibility.Visible : Visibility.Collapsed;
        // The comparison with false also gives false when operation is null, and the button stays
        // disabled once cancellation was requested or the window is closing.
        CancelButton.IsEnabled = !closing && operation?.IsCancellationRequested == false;
        InstallButton.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OpenMods(object sender, RoutedEventArgs e)
    {
        ModsOverlay.Visibility = Visibility.Visible;
        await ReadMods();
    }

    private async void RefreshMods(object sender, RoutedEventArgs e) => await ReadMods();

    /// <summary>
    /// Loads the mod catalog and rebuilds the checklist, ticking the mods whose ids are in the
    /// saved selection.
    /// </summary>
    private async Task ReadMods()
    {
        // The refresh button's enabled state serves as the busy flag, so a second call during
        // loading returns at once.
        if (!RefreshModsButton.IsEnabled) return;
        RefreshModsButton.IsEnabled = ApplyModsButton.IsEnabled = false;
        ApplyModsButton.Content = "Установить и применить";
        ModsMessage.Text = "Загружаем список Nordenix…";
        // Choices are cleared first, so if loading fails Apply sees no checked mods.
        modChoices = [];
        ModsList.ItemsSource = null;
        try
        {
            var mods = await new FabricClient(config).Catalog(lifetime.Token);
            string[] saved = preferences.EnabledMods ?? [];
            modChoices = mods.Select(mod => new ModChoice(mod, saved.Contains(mod.Id))).ToArray();
            ModsList.ItemsSource = modChoices;
            // Three messages: an empty catalog; saved ids that the catalog no longer lists (saved
            // [a, b] against catalog [a] gives the withdrawn hint); otherwise the usual
            // instructions.
            ModsMessage.Text = modChoices.Length == 0
                ? "Администратор пока не добавил моды."
                : saved.Any(id => !modChoices.Any(mod => mod.Id == id))
                    ? "Часть ранее выбранных модов снята с разрешения. Примените новый выбор."
                    : "Отметьте нужные моды. Лаунчер установит их и доступные зависимости.";
            ApplyModsButton.IsEnabled = true;
        }
        catch (Exception caught)
        {
            // On failure the list stays empty, so applying saves an empty selection; the button is
            // relabelled for switching mods off and is enabled only if some mods were saved.
            ModsMessage.Text = Errors.Message(caught);
            ApplyModsButton.Content = "Отключить выбранные моды";
            ApplyModsButton.IsEnabled = (preferences.EnabledMods ?? []).Length > 0;
        }
        finally
        {
            RefreshModsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// One list row: forwards catalog fields, overrides the description for one mod id, maps a few
    /// ids to fixed source pages, and holds the checkbox state that ApplyMods reads.
    /// </summary>
    private sealed class ModChoice(ClientMod mod, bool enabled)
    {
        public string Id => mod.Id;
        public string Name => mod.Name;
        public string Version => mod.Version;
        public string Description => mod.Id == "xaerominimap"
            ? "Мини-карта и метки. На Nordenix действует режим честной игры: радар игроков, мобов и карта пещер отключены."
            : mod.Description;
        public string? Source => mod.Id switch
        {
            "jei" => "https://modrinth.com/mod/jei",
            "xaerominimap" => "https://modrinth.com/mod/xaeros-minimap",
            "litematica" => "https://modrinth.com/mod/litematica",
            "malilib" => "https://modrinth.com/mod/malilib",
            "mc-armor-hud" => "https://modrinth.com/mod/armor-durability-hud",
            _ => null
        };
        /// <summary>
        /// Hides the source link for mods with no known page.
        /// </summary>
        public Visibility SourceVisibility => Source is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        public bool Enabled { get; set; } = enabled;
    }

    private void CloseMods(object sender, RoutedEventArgs e)
        => ModsOverlay.Visibility = Visibility.Collapsed;

    private void OpenModSource(object sender, RequestNavigateEventArgs e)
    {
        // The link passes through Net.Https before it is opened, and any exception is reported
        // through Fail.
        Try(() => Storage.Open(Net.Https(e.Uri.AbsoluteUri).AbsoluteUri));
    }

    /// <summary>
    /// Fetches the checked mods into the caches, then saves the selection; an exception from
    /// Prepare skips the save, so preferences change only after a successful fetch.
    /// </summary>
    private async void ApplyMods(object sender, RoutedEventArgs e)
    {
        if (operation is not null) return;
        // The selection is taken before the overlay closes and the work starts, so later checkbox
        // changes do not affect this run.
        string[] selection = modChoices.Where(x => x.Enabled).Select(x => x.Id).ToArray();
        ModsOverlay.Visibility = Visibility.Collapsed;
        await Work("Установка модов", async (progress, token) =>
        {
            string root = Path.GetFullPath(preferences.GameDirectory);
            // The profile lock is held for the whole preparation and released when the lambda
            // ends.
            using var profile = Storage.LockProfile(root);
            // Without staging Prepare only fills the caches and returns null: nothing to dispose.
            await new FabricClient(config).Prepare(root, selection, progress, token, stageForPlay: false);
            // The new record replaces preferences only after Save returns, so a failed save keeps
            // the old selection in memory too.
            var selected = preferences with { EnabledMods = selection };
            selected.Save();
            preferences = selected;
            SetState(new ProgressState(selection.Length == 0 ? "Моды отключены" : "Моды готовы",
                Detail: selection.Length == 0
                    ? "Игра запустится без загрузчика модов."
                    : "Нажмите «Играть», чтобы запустить выбранные моды."));
        });
    }

    private async void SignIn(object sender, RoutedEventArgs e) => await ShowCabinet();

    private async void SignOut(object sender, RoutedEventArgs e)
    {
        await Work("Выход из аккаунта", async (_, token) =>
        {
            // Runs inside Work, so sign-out is blocked while another operation is active.
            await accounts.SignOut(token);
            journal.Add("Сессия Nordenix завершена.");
            SetState(new("Вход не выполнен"));
        });
    }

    private async void Play(object sender, RoutedEventArgs e)
    {
        // Without a signed-in profile, Play opens the cabinet instead of launching.
        if (accounts.Profile is null) await ShowCabinet();
        else await Prepare(play: true);
    }

    private async void Install(object sender, RoutedEventArgs e) => await Prepare(play: false);

    /// <summary>
    /// Shared install and launch pipeline run inside Work: read the version manifest, install game
    /// files, resolve Java for the required major version, then prepare mods. When playing, the
    /// account is refreshed first and, after preparation, the game process is started and awaited
    /// until it exits.
    /// </summary>
    private Task Prepare(bool play) => Work(play ? "Запуск" : "Установка", async (progress, token) =>
    {
        string root = Path.GetFullPath(preferences.GameDirectory);
        // Because the lambda awaits the game's exit, the profile lock lasts for the whole game
        // session.
        using var profile = Storage.LockProfile(root);
        // The journal switches to the profile folder actually in use.
        journal.UseProfile(root);
        if (play)
        {
            SetState(new("Проверка аккаунта"));
            await accounts.Refresh(token);
        }
        var manifest = await Game.ReadVersion(root, progress, token);
        // A manifest without javaVersion.majorVersion throws here, and Work reports it as a
        // failure at the current stage.
        int major = (int)manifest["javaVersion"]!["majorVersion"]!;
        journal.Add($"Метаданные Mojang проверены. Требуется Java {major} x64.");
        var installation = await Game.Install(root, manifest, config.ResourcePack, progress, token);
        string java = await Java.Resolve(root, preferences, major, progress, token);
        // Mods are staged for a launch only when playing; otherwise, as from the mods dialog, the
        // call only fills the caches.
        var fabric = await new FabricClient(config).Prepare(root, preferences.EnabledMods ?? [],
            progress, token, stageForPlay: play);
        // The try begins right after Prepare returns, so staged mods are disposed on every path,
        // including the early return for install and a failed launch.
        try
        {
            journal.Add("Файлы клиента, ресурсы и Java проверены.");
            if (!play)
            {
                SetState(new("Игра готова", Detail:
                    "Файлы Minecraft и Java проверены."));
                return;
            }
            // Last cancellation point; once the process starts, the Cancel button is hidden.
            token.ThrowIfCancellationRequested();

            var session = await accounts.GameSession(token);
            SetState(new("Запуск", Detail: "Открываем Minecraft Java Edition."));
            // The logs folder under the profile is created before the process starts.
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            // A null from Process.Start becomes a UserError so the user sees a message on what to
            // check.
            using var process = Process.Start(Game.CreateProcess(java, root, installation,
                preferences, config, session, fabric))
                ?? throw new UserError("Windows не запустила Minecraft. Проверьте выбранную Java и повторите попытку.");
            // From here running blocks cancelling and closing the window until the game exits.
            running = true;
            UpdateControls();
            // Reading of the process output starts alongside the process; its result, possibly a
            // detail message, is awaited after exit.
            var output = journal.Drain(process);
            var exited = process.WaitForExitAsync();
            // If the process is still alive after 2.5 seconds it is reported as started; a client
            // that exits sooner skips this message and goes straight to the exit-code check.
            if (await Task.WhenAny(exited, Task.Delay(2_500)) != exited)
            {
                journal.Add("Процесс Minecraft запущен.");
                SetState(new("Игра запущена", Detail: config.Server.IsSet
                    ? "Открываем Nordenix через Quick Play."
                    : "Адрес сервера не задан. Откроется меню Minecraft."));
            }
            await exited;
            string? detail = await output;
            // A nonzero exit code becomes a UserError that prefers the detail from the output and
            // falls back to a generic message with the code.
            if (process.ExitCode != 0)
            {
                journal.Add($"Клиент завершился с кодом {process.ExitCode}.");
                throw new UserError(detail
                ?? $"Minecraft аварийно завершился (код {process.ExitCode}). Откройте журнал запуска и скопируйте отчёт.");
            }
            journal.Add("Клиент завершился штатно.");
            SetState(new("Игра закрыта"));
        }
        finally
        {
            // fabric is null when mods were not staged.
            fabric?.Dispose();
        }
    });

    private async Task Work(string name, Func<IProgress<ProgressState>, CancellationToken, Task> action)
    {
        if (operation is not null) return;
        // The linked source is disposed when Work returns; operation is cleared in finally before
        // that, so no reader keeps a disposed source.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        operation = source;
        lastError = "Ошибок нет";
        UpdateControls();
        SetState(new(name, Detail: "Подготавливаем операцию."), inProgress: true);
        journal.Add($"{name} начат.");
        // Progress posts reports to the UI thread and they may arrive after the operation ends;
        // the check drops reports from a finished or cancelled operation so they cannot overwrite
        // the final state.
        var progress = new Progress<ProgressState>(state =>
        {
            if (operation == source && !source.IsCancellationRequested) SetState(state, inProgress: true);
        });
        try
        {
            await action(progress, source.Token);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            journal.Add("Операция отменена.");
            SetState(new("Отменено",
                Detail: "При повторной проверке готовые файлы будут использованы."));
        }
        catch (Exception caught) { Fail(caught); }
        finally
        {
            operation = null;
            running = false;
            UpdateControls();
            // A close requested during the operation is repeated here; OnClosing now finds
            // operation null and lets the window close.
            if (closing) Close();
        }
    }

    /// <summary>
    /// With inProgress and a fraction, the detail gets a rounded percentage prefix (0.42 shows as
    /// 42 percent); a null fraction makes the bar indeterminate with value 0.
    /// </summary>
    private void SetState(ProgressState state, bool inProgress = false)
    {
        currentStage = state.Stage;
        Stage.Text = state.Stage;
        Detail.Text = inProgress && state.Fraction is { } fraction
            ? $"{fraction:P0}  ·  {state.Detail}" : state.Detail;
        Progress.Visibility = inProgress ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = state.Fraction is null;
        Progress.Value = state.Fraction ?? 0;
    }

    private void Fail(Exception error)
    {
        // The stage is captured before SetState replaces it, so both the journal and lastError
        // name where the failure happened.
        string stage = currentStage;
        string detail = Errors.Message(error);
        lastError = $"{stage} · {detail}";
        journal.Add($"Ошибка на этапе «{stage}». {detail}");
        SetState(new("Нужны действия", Detail: detail));
    }

    /// <summary>
    /// Wraps synchronous handler actions so any exception becomes a status message instead of
    /// leaving the handler.
    /// </summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception caught) { Fail(caught); }
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the operation ends when its code observes the token, and
        // Work then shows the cancelled state.
        operation?.Cancel();
        CancelButton.IsEnabled = false;
        SetState(new("Отмена", Detail: "Завершаем текущие операции с файлами."),
            inProgress: true);
    }

    private async Task Refresh()
    {
        // pinging skips overlapping calls from the timer and the manual button, and nothing starts
        // once the lifetime is cancelled.
        if (pinging || lifetime.IsCancellationRequested) return;
        pinging = true;
        // With no server configured, the label is not switched to the checking text.
        if (config.Server.IsSet) ServerLabel.Text = "Проверяем…";
        try
        {
            string status = await Status.Get(config.Server, lifetime.Token);
            ServerLabel.Text = status;
            // An online status text picks the first colour, a configured server that is not online
            // the second, and no server at all the third.
            ServerDot.Fill = (Brush)new BrushConverter().ConvertFromString(status.StartsWith("В сети")
                ? "#98CC90" : config.Server.IsSet ? "#EC9F83" : "#D4AD68")!;
        }
        catch (OperationCanceledException) { }
        finally { pinging = false; }
    }

    private async void RefreshServer(object sender, RoutedEventArgs e) => await Refresh();

    private void OpenMap(object sender, RoutedEventArgs e) =>
        Try(() => Storage.Open(Net.Https(config.BlueMapUrl).AbsoluteUri));

    private void OpenCommunity(object sender, RoutedEventArgs e) =>
        Try(() => Storage.Open(Net.Https(config.CommunityUrl).AbsoluteUri));

    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        // Fills the overlay from current preferences; nothing changes until SaveSettings succeeds.
        FolderField.Text = preferences.GameDirectory;
        JavaField.Text = preferences.Java;
        RamField.Maximum = Storage.MaxRam;
        RamField.Value = preferences.Ram;
        RefreshRam();
        WidthField.Text = preferences.Width.ToString(CultureInfo.InvariantCulture);
        HeightField.Text = preferences.Height.ToString(CultureInfo.InvariantCulture);
        FullscreenField.IsChecked = preferences.Fullscreen;
        SettingsError.Text = "";
        SettingsOverlay.Visibility = Visibility.Visible;
        FolderField.Focus();
    }

    private void CloseSettings(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SettingsButton.Focus();
    }

    private void RamChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can run while the window is still being built, before RamField is set, so
        // the null check guards that case.
        if (RamField is not null) RefreshRam();
    }

    private void RefreshRam()
    {
        // Both values are divided by 1024 for display; 6144 shows as 6 and 3072 as 3.
        RamLabel.Text = $"Оперативная память · {RamField.Value / 1024.0:0.##} ГБ " +
            $"(доступно до {RamField.Maximum / 1024.0:0.##} ГБ)";
    }

    private void BrowseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Папка профиля Nordenix" };
        if (Directory.Exists(FolderField.Text)) dialog.InitialDirectory = FolderField.Text;
        if (dialog.ShowDialog(this) == true) FolderField.Text = dialog.FolderName;
    }

    private void BrowseJava(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Java 25 x64",
            Filter = "Java (java.exe)|java.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true) JavaField.Text = dialog.FileName;
    }

    private void SaveSettings(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both sizes must parse and lie in range: width 640 to 8192, height 480 to 8192; 1280
            // by 400 fails on height.
            if (!int.TryParse(WidthField.Text, out int width) ||
                width is < 640 or > 8192 || !int.TryParse(HeightField.Text, out int height) ||
                height is < 480 or > 8192)
                throw new UserError("Укажите ширину от 640 и высоту от 480 пикселей, не более 8192.");
            string folder = FolderField.Text.Trim();
            string java = JavaField.Text.Trim();
            // Relative paths, paths starting with two backslashes and any semicolon are all
            // rejected.
            if (!Path.IsPathFullyQualified(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal) ||
                folder.Contains(';'))
                throw new UserError("Укажите абсолютный путь на локальном диске (без точки с запятой).");
            folder = Path.GetFullPath(folder);
            string official = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), ".minecraft");
            // Trailing backslashes are trimmed before a case-insensitive compare, so C:\ matches
            // the drive root C:, and the standard .minecraft folder under application data is
            // refused.
            if (folder.TrimEnd('\\').Equals(official, StringComparison.OrdinalIgnoreCase) ||
                folder.TrimEnd('\\').Equals(Path.GetPathRoot(folder)!.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
                throw new UserError("Выберите отдельную папку Nordenix.");
            // An empty Java field is allowed; otherwise it must be an absolute path to an existing
            // file named java.exe.
            if (java.Length > 0 && (!Path.IsPathFullyQualified(java) ||
                !Path.GetFileName(java).Equals("java.exe", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(java)))
                throw new UserError("Выберите существующий файл java.exe или оставьте поле пустым.");
            // Taking and at once releasing the profile lock checks that the folder can be locked;
            // if LockProfile throws, nothing is saved.
            using (Storage.LockProfile(folder)) { }
            var selected = preferences with
            {
                GameDirectory = folder,
                Java = java,
                Ram = (int)RamField.Value,
                Width = width,
                Height = height,
                Fullscreen = FullscreenField.IsChecked == true
            };
            selected.Save();
            preferences = selected;
            // The journal follows the newly chosen profile folder.
            journal.UseProfile(folder);
            CloseSettings(sender, e);
        }
        catch (Exception caught) { SettingsError.Text = Errors.Message(caught); }
    }

    private async Task ShowCabinet()
    {
        CabinetOverlay.Visibility = Visibility.Visible;
        // The message is cleared when the account service is set up, so stale text does not remain
        // from an earlier visit.
        CabinetMessage.Text = accounts.Configured
            ? "" : "Владелец ещё не указал адрес сервиса аккаунтов.";
        await RenderCabinet();
        if (accounts.Profile is null) UsernameField.Focus();
        else await CabinetWork(async () => await accounts.Refresh(lifetime.Token), "");
    }

    private void CloseCabinet(object sender, RoutedEventArgs e)
    {
        PasswordField.Clear();
        CabinetOverlay.Visibility = Visibility.Collapsed;
        SignInButton.Focus();
    }

    private async void LoginAccount(object sender, RoutedEventArgs e) => await Authenticate(false);

    private async void RegisterAccount(object sender, RoutedEventArgs e) => await Authenticate(true);

    private async Task Authenticate(bool register)
    {
        string name = UsernameField.Text.Trim();
        string password = PasswordField.Password;
        // The password is read and then cleared from the box before the network call.
        PasswordField.Clear();
        await CabinetWork(async () =>
        {
            await accounts.Login(name, password, register, lifetime.Token);
            journal.Add(register ? "Аккаунт Nordenix создан." : "Вход в аккаунт Nordenix завершён.");
        }, register ? "Аккаунт создан. Теперь можно играть." : "Вход выполнен.");
    }

    /// <summary>
    /// Runs one cabinet request at a time; extra calls while busy return at once. Inputs and the
    /// close button are disabled during the call; afterwards the cabinet is redrawn and the main
    /// controls updated, since sign-in state may have changed.
    /// </summary>
    private async Task CabinetWork(Func<Task> task, string success)
    {
        if (cabinetBusy) return;
        CabinetMessage.Text = "Связываемся с Nordenix…";
        cabinetBusy = true;
        CredentialsFields.IsEnabled = AppearanceFields.IsEnabled =
            CabinetClose.IsEnabled = false;
        try
        {
            await task();
            CabinetMessage.Text = success;
        }
        catch (Exception caught)
        {
            CabinetMessage.Text = Errors.Message(caught);
        }
        finally
        {
            await RenderCabinet();
            cabinetBusy = false;
            CredentialsFields.IsEnabled = AppearanceFields.IsEnabled =
                CabinetClose.IsEnabled = true;
            UpdateControls();
        }
    }

    /// <summary>
    /// Switches the overlay between sign-in fields and appearance settings, then loads the skin and
    /// cape previews in parallel; a loaded preview clears its state text.
    /// </summary>
    private async Task RenderCabinet()
    {
        var profile = accounts.Profile;
        CabinetTitle.Text = profile is null ? "Аккаунт Nordenix" : "Личный кабинет";
        CredentialsFields.Visibility = profile is null
            ? Visibility.Visible : Visibility.Collapsed;
        AppearanceFields.Visibility = profile is null
            ? Visibility.Collapsed : Visibility.Visible;
        if (profile is null) return;

        CabinetPlayer.Text = profile.Name;
        SkinState.Text = profile.SkinUrl is null ? "Стандартный скин" : "Скин установлен";
        CapeState.Text = profile.CapeUrl is null ? "Без плаща" : "Плащ установлен";
        RemoveSkinButton.IsEnabled = profile.SkinUrl is not null;
        RemoveCapeButton.IsEnabled = profile.CapeUrl is not null;
        SlimField.IsChecked = profile.Model == "slim";
        SlimField.IsEnabled = profile.SkinUrl is not null;
        SkinPreview.Source = CapePreview.Source = null;
        try
        {
            var images = await Task.WhenAll(
                accounts.Preview(profile.SkinUrl, lifetime.Token),
                accounts.Preview(profile.CapeUrl, lifetime.Token));
            SkinPreview.Source = images[0];
            CapePreview.Source = images[1];
            if (images[0] is not null) SkinState.Text = "";
            if (images[1] is not null) CapeState.Text = "";
        }
        catch (Exception caught) when (caught is HttpRequestException or IOException
            or OperationCanceledException or NotSupportedException) { }
    }

    private async void ChangeSkinModel(object sender, RoutedEventArgs e) =>
        await CabinetWork(() => accounts.ChangeModel(
            SlimField.IsChecked == true ? "slim" : "classic", lifetime.Token),
            "Модель скина сохранена.");

    private async void UploadSkin(object sender, RoutedEventArgs e) => await Upload("skin");

    private async void UploadCape(object sender, RoutedEventArgs e) => await Upload("cape");

    /// <summary>
    /// Asks for a PNG, then uploads it as skin or cape with the current model choice.
    /// </summary>
    private async Task Upload(string kind)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Текстура Minecraft",
            Filter = "PNG (*.png)|*.png",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        string model = SlimField.IsChecked == true ? "slim" : "classic";
        await CabinetWork(() => accounts.Appearance(kind, dialog.FileName, model, lifetime.Token),
            kind == "skin" ? "Скин сохранён." : "Плащ установлен.");
    }

    private async void RemoveSkin(object sender, RoutedEventArgs e) =>
        await CabinetWork(() => accounts.Appearance("skin", null, "classic", lifetime.Token),
            "Стандартный скин восстановлен.");

    private async void RemoveCape(object sender, RoutedEventArgs e) =>
        await CabinetWork(() => accounts.Appearance("cape", null, "classic", lifetime.Token),
            "Плащ снят.");

    private void OpenGameFolder(object sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            // The folder is created first so the open call never targets a missing path.
            Directory.CreateDirectory(preferences.GameDirectory);
            Storage.Open(preferences.GameDirectory);
        });
    }

    private void OpenJournal(object sender, RoutedEventArgs e)
    {
        ReloadJournal(sender, e);
        JournalOverlay.Visibility = Visibility.Visible;
        JournalField.Focus();
    }

    private void ReloadJournal(object sender, RoutedEventArgs e)
    {
        // The journal is read fresh each time; an empty journal shows a placeholder.
        string log = journal.Text();
        JournalField.Text = log.Length == 0 ? "Записей пока нет." : log;
        JournalField.ScrollToEnd();
        CopyButton.Content = "Копировать отчёт";
    }

    private void CopyReport(object sender, RoutedEventArgs e)
    {
        Try(() =>
        {
            // The report combines the journal with the current stage and last error; the button
            // label confirms the copy.
            Clipboard.SetText(journal.Report(currentStage, lastError));
            CopyButton.Content = "Скопировано";
        });
    }

    private void CloseJournal(object sender, RoutedEventArgs e) =>
        JournalOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// While the game runs, closing is refused with a message. During another operation the close
    /// is cancelled, the operation is cancelled, and Work closes the window when it ends. Otherwise
    /// the timer stops and lifetime is cancelled so pending status and cabinet calls end.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (running)
        {
            e.Cancel = true;
            MessageBox.Show(this, "Сначала закройте Minecraft, чтобы освободить папку профиля.",
                "Nordenix");
        }
        else if (operation is not null)
        {
            e.Cancel = true;
            closing = true;
            operation.Cancel();
        }
        else
        {
            pulse.Stop();
            lifetime.Cancel();
        }
    }
}
