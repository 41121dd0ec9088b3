using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LansaNix.Windows;

/// <summary>
/// The one window: sign-in, account, routes, the power button, status and speed, and the tray icon.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly Container _components = new();
    private readonly AppState _state = AppState.Load();
    private readonly LansaNixApi _api = new(ConfigurationManager.AppSettings["ApiBaseUrl"]);
    private readonly XrayController _xray = new();
    private readonly PowerButton _power = new() { Size = new Size(116, 116), Margin = new Padding(92, 12, 0, 12) };
    private readonly ComboBox _routes = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly Button _signIn = new() { Text = "Войти через Google", Width = 300, Height = 32 };
    private readonly Label _account = NewLabel(), _code = NewLabel(), _status = NewLabel(), _speed = NewLabel();
    private readonly NotifyIcon _tray;
    private readonly System.Windows.Forms.Timer _speedTimer, _healthTimer, _retryTimer, _debounceTimer;
    private readonly WindowsUpdateClient _updates;
    private VpnProfile? _profile;
    // The route the tunnel was started with; the health check probes it even if the list changes.
    private VpnRoute? _route;
    // Set while the user wants the tunnel up; cancelled by the power button or Exit.
    private CancellationTokenSource? _connection;
    private int _retrySeconds;
    private VerifiedInstaller? _pendingInstaller;
    private bool _exiting;

    public MainForm()
    {
        _updates = new WindowsUpdateClient(_api);
        // The tray icon, its menu and the timers belong to _components, so disposing the form
        // disposes them.
        _tray = new NotifyIcon(_components) { Icon = SystemIcons.Shield, Text = "jalvitor", ContextMenuStrip = new ContextMenuStrip(_components) };
        _speedTimer = new System.Windows.Forms.Timer(_components) { Interval = 1000 };
        _healthTimer = new System.Windows.Forms.Timer(_components);
        _retryTimer = new System.Windows.Forms.Timer(_components);
        _debounceTimer = new System.Windows.Forms.Timer(_components);
        Text = "jalvitor";
        Icon = SystemIcons.Shield;
        ClientSize = new Size(340, 460);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(14, 17, 23);
        ForeColor = Color.White;
        FlowLayoutPanel layout = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20) };
        layout.Controls.AddRange([_account, _signIn, _code, _power, _routes, _status, _speed]);
        Controls.Add(layout);
        _routes.ForeColor = Color.Black;

        _tray.ContextMenuStrip.Items.Add("Открыть jalvitor", null, (_, _) => ShowFromTray());
        // _exiting is set first so OnFormClosing lets this close through instead of hiding to the
        // tray.
        _tray.ContextMenuStrip.Items.Add("Выход", null, (_, _) => { _exiting = true; Close(); });
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.Visible = true;
        _signIn.Click += SignInClicked;
        _power.Click += PowerClicked;
        _routes.SelectedIndexChanged += (_, _) =>
        {
            _state.PreferredRouteId = (_routes.SelectedItem as VpnRoute)?.Id;
            _state.Save();
        };
        _speedTimer.Tick += (_, _) =>
        {
            (long download, long upload) = _xray.SampleTraffic();
            _speed.Text = $"↓ {Speed(download)}   ↑ {Speed(upload)}";
        };
        _healthTimer.Tick += (_, _) => CheckTunnel();
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            CheckTunnel();
        };
        // One-shot timer that stops at once, then reconnects only if the user has not switched off
        // meanwhile, since Disconnect nulls _connection.
        _retryTimer.Tick += async (_, _) =>
        {
            _retryTimer.Stop();
            if (_connection != null) await ConnectAsync();
        };
        // A static event holds the form alive until Dispose removes the handler.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        // Identifiers made on the first start are kept from now on.
        _state.Save();
    }

    /// <summary>
    /// Brings the other copy's window forward; false when it has none to show, as when it sits in
    /// the tray.
    /// </summary>
    public static bool TryActivateExistingWindow()
    {
        using Process current = Process.GetCurrentProcess();
        foreach (Process other in Process.GetProcessesByName(current.ProcessName))
        {
            using (other)
            {
                // Skips this process and copies with no main window handle, such as one hidden in
                // the tray.
                if (other.Id == current.Id || other.MainWindowHandle == IntPtr.Zero) continue;
                try
                {
                    ShowWindowAsync(other.MainWindowHandle, 9); // SW_RESTORE
                    return SetForegroundWindow(other.MainWindowHandle);
                }
                catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Hands the installer to the caller, at most once; Dispose only frees one that was never
    /// taken.
    /// </summary>
    public VerifiedInstaller? TakePendingInstaller()
    {
        VerifiedInstaller? installer = _pendingInstaller;
        _pendingInstaller = null;
        return installer;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            ShowAccount();
            // The stored envelope is verified again on every start; if that throws, the update
            // offer and refresh are skipped too.
            if (_state.ProfileEnvelope != null) ShowProfile(ProfileCodec.DecodeAndVerify(_state.ProfileEnvelope));
            await OfferUpdateAsync();
            // An accepted update sets _exiting and closes the form, so the refresh is skipped.
            if (_state.AccessToken != null && !_exiting) await RefreshAsync();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window only hides it in the tray; the tunnel stays up until Exit.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Disconnect();
        _tray.Visible = false;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            _components.Dispose();
            _xray.Dispose();
            _api.Dispose();
            _pendingInstaller?.Dispose();
        }
        base.Dispose(disposing);
    }

    private async void SignInClicked(object? sender, EventArgs e)
    {
        _signIn.Enabled = false;
        try
        {
            WindowsGoogleStart start = await _api.StartGoogleAsync(_state);
            Uri page = _api.SignInPage(start.Ticket);
            _code.Text = $"Код для сверки: {start.ComparisonCode}\nПодтвердите вход на странице\n{page}";
            try
            {
                Process.Start(new ProcessStartInfo(page.ToString()) { UseShellExecute = true })?.Dispose();
            }
            catch (Win32Exception)
            {
                // No browser to open: the page's address stays in the window.
            }
            LoginResponse? session = null;
            // Polls every 2 s, and ends only with a session or an exception from the client.
            while (session == null)
            {
                await Task.Delay(2000);
                session = (await _api.ExchangeGoogleAsync(start.Ticket))?.Session;
            }
            // Not saved here; StoreAccount below calls Save, which writes the token too.
            _state.AccessToken = session.AccessToken;
            _code.Text = "";
            StoreAccount(session.Account);
            if (session.Profile != null) StoreProfile(session.Profile);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            _signIn.Enabled = true;
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Only a 401 is handled here; any other error reaches OnShown's handler.
            StoreAccount((await _api.GetAccountAsync(_state.AccessToken)).Account);
            StoreProfile((await _api.GetProfileAsync(_state.AccessToken)).Profile);
        }
        catch (UnauthorizedAccessException)
        {
            Disconnect();
            _state.AccessToken = _state.AccountJson = _state.ProfileEnvelope = null;
            _state.Save();
            _profile = null;
            _routes.Items.Clear();
            ShowAccount();
        }
    }

    private void StoreAccount(AccountInfo account)
    {
        _state.AccountJson = JsonSerializer.Serialize(account);
        _state.Save();
        ShowAccount();
    }

    private void ShowAccount()
    {
        AccountInfo? account = _state.AccountJson == null ? null : JsonSerializer.Deserialize<AccountInfo>(_state.AccountJson);
        _signIn.Visible = account == null;
        if (_connection == null) _status.Text = account == null ? "Вход не выполнен" : "Отключено";
        if (account == null)
        {
            _account.Text = "";
            return;
        }
        string until = account.AccessExpiresAt is { } expiresAt
            ? DateTimeOffset.FromUnixTimeMilliseconds(expiresAt).LocalDateTime.ToString("d")
            : "без срока";
        _account.Text = $"{account.Email ?? account.Username}\nТариф: {account.Plan ?? "—"}, до {until}";
        // Reminds once per account and expiry date, across restarts.
        string key = $"{account.Id ?? account.Username}:{account.AccessExpiresAt}";
        if (!account.HasExpiredSubscription(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            || _state.SubscriptionReminders.ContainsKey(key)) return;
        _state.SubscriptionReminders[key] = DateTimeOffset.UtcNow.ToString("o");
        _state.Save();
        MessageBox.Show("Подписка jalvitor закончилась. Продлите её, чтобы снова подключаться.", "jalvitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void StoreProfile(SignedEnvelope envelope)
    {
        string text = ProfileCodec.SerializeEnvelope(envelope);
        // Verified before it is stored, so an envelope that throws here never replaces the saved
        // one.
        ShowProfile(ProfileCodec.DecodeAndVerify(text));
        _state.ProfileEnvelope = text;
        _state.Save();
    }

    private void ShowProfile(VpnProfile profile)
    {
        _profile = profile;
        _routes.Items.Clear();
        _routes.Items.AddRange(profile.Routes.ToArray());
        // Falls back to the first route when the preferred one is gone; an empty route list throws
        // here.
        _routes.SelectedItem = profile.Routes.FirstOrDefault(route => route.Id == _state.PreferredRouteId) ?? profile.Routes[0];
    }

    private async Task OfferUpdateAsync()
    {
        WindowsUpdateManifest? update = await _updates.CheckAsync(Program.Version);
        if (update == null
            || MessageBox.Show($"Вышла новая версия jalvitor.\nОбновить до {update.Version}?", "jalvitor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _status.Text = "Загрузка обновления…";
        _pendingInstaller = await _updates.DownloadAsync(update);
        // Closes for real, not to the tray, so Program can launch the installer.
        _exiting = true;
        Close();
    }

    private async void PowerClicked(object? sender, EventArgs e)
    {
        if (_connection != null)
        {
            Disconnect();
            return;
        }
        _connection = new CancellationTokenSource();
        // Seeds the backoff; with no profile it is 0, and ConnectAsync refuses to start anyway.
        _retrySeconds = _profile?.ConnectionPolicy.InitialRetrySeconds ?? 0;
        await ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        // Checked before every try, so a profile that expires while held stops reconnects too.
        if (_profile is not { IsActive: true })
        {
            Disconnect();
            MessageBox.Show("Профиль VPN не получен или истёк. Войдите в jalvitor снова.", "jalvitor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Taken before any await, so a Disconnect during the start is still seen after _connection
        // is nulled.
        CancellationToken token = _connection!.Token;
        VpnRoute route = _route = _routes.SelectedItem as VpnRoute ?? _profile.Routes[0];
        _power.Busy = true;
        try
        {
            await _xray.StartAsync(_profile, route, stage => _status.Text = stage, token);
            ConnectionPolicy policy = _profile.ConnectionPolicy;
            // A successful start resets the backoff to the policy's first wait.
            _retrySeconds = policy.InitialRetrySeconds;
            // The WinForms timer rejects an interval below 1 ms, so a zero setting throws here and
            // goes to Reconnect.
            _healthTimer.Interval = policy.HealthCheckSeconds * 1000;
            _debounceTimer.Interval = policy.NetworkDebounceMillis;
            _healthTimer.Start();
            _speedTimer.Start();
            _power.Connected = true;
            _status.Text = $"Подключено: {route}";
        }
        catch (Exception exception)
        {
            // A start cancelled by the power button or Exit is not retried.
            if (!token.IsCancellationRequested) Reconnect(exception);
        }
        finally
        {
            _power.Busy = false;
        }
    }

    private async void CheckTunnel()
    {
        // Skipped while a start is running or the tunnel is down, so a check never reconnects a
        // tunnel still being started.
        if (!_power.Connected || _power.Busy) return;
        try
        {
            await _xray.CheckAsync(_profile!, _route!, _connection!.Token);
        }
        catch (Exception exception)
        {
            // The await can outlast a Disconnect, so the state is checked again before
            // reconnecting.
            if (_connection != null && _power.Connected) Reconnect(exception);
        }
    }

    /// <summary>
    /// Tears the tunnel down and tries again later, each wait twice the last, up to the policy's
    /// maximum.
    /// </summary>
    private void Reconnect(Exception exception)
    {
        StopTunnel();
        _status.Text = $"{ReadableErrors.From(exception)} Повтор через {_retrySeconds} с.";
        // With a first wait of 5 and a maximum of 60, the waits run 5, 10, 20, 40, 60, 60 s; a
        // first wait of 0 stays 0, so every retry comes after 1 s.
        _retryTimer.Interval = Math.Max(1, _retrySeconds) * 1000;
        _retryTimer.Start();
        _retrySeconds = Math.Min(_retrySeconds * 2, _profile!.ConnectionPolicy.MaxRetrySeconds);
    }

    private void Disconnect()
    {
        // Cancelled before it is dropped, so a ConnectAsync still awaiting its start sees the
        // token cancelled.
        _connection?.Cancel();
        _connection = null;
        _retryTimer.Stop();
        StopTunnel();
        _status.Text = "Отключено";
    }

    private void StopTunnel()
    {
        _healthTimer.Stop();
        _speedTimer.Stop();
        _xray.Stop();
        _power.Connected = false;
        _speed.Text = "";
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Raised on a pool thread; each change restarts the wait, so one check follows a burst.
        if (IsHandleCreated) BeginInvoke(new Action(() =>
        {
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }));
    }

    /// <summary>
    /// Hands an error from an async handler to Program's ThreadException handler; Mono would
    /// otherwise drop it.
    /// </summary>
    private static void ShowError(Exception exception) => Application.OnThreadException(exception);

    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// From 1048576 up it shows МБ/с: 1572864 gives "1.5 МБ/с" and 512000 gives "500.0 КБ/с"; the
    /// decimal mark follows the current culture.
    /// </summary>
    private static string Speed(long bytesPerSecond) =>
        bytesPerSecond >= 1 << 20 ? $"{bytesPerSecond / 1048576.0:0.0} МБ/с" : $"{bytesPerSecond / 1024.0:0.0} КБ/с";

    private static Label NewLabel() => new() { AutoSize = true, MaximumSize = new Size(300, 0) };

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);
}
