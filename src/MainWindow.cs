/*
 * Implements the client's only window. It signs in against a portal API with a bearer token, loads
 * account and line data, and runs a local core process with a configuration the server supplies.
 * On Opened, InitAsync checks any saved token and then goes through AfterLoginAsync to ShowMain.
 * ShowMain rebuilds the whole view and keeps control references in fields that
 * ApplyMembershipStatus and RefreshSpeedControls update later. A 30-second timer and each connect
 * attempt refresh _account, and a lapsed membership or an exhausted speed balance stops the
 * running core. Preferences and the session token are stored as small text files in a folder under
 * the user profile.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace VelraRa;

/// <summary>
/// Owns the HTTP client, the session and preference files and the core process. Its fields are
/// shared by the login, main, connect and update paths, so each view rebuild replaces the control
/// references they hold.
/// </summary>
class MainWindow : Window
{
    /// <summary>
    /// One client serves every portal call. Once a token is set, its default Authorization header
    /// authenticates each later relative request until logout or a failed probe clears it.
    /// </summary>
    readonly HttpClient _http;
    readonly string _dir;
    /// <summary>
    /// Plain-text preference files. They are read once in the constructor and rewritten through
    /// WriteFile whenever the user changes mode, line or the speed switch.
    /// </summary>
    readonly string _sessionFile, _modeFile, _routeFile, _speedFile;
    /// <summary>
    /// An empty token means logged out, and RefreshAccountMeterAsync returns early while it is
    /// empty.
    /// </summary>
    string _token = "";
    AccountInfo? _account;
    /// <summary>
    /// _nodes holds the server directory or the built-in fallback. _lines is the subset shown in
    /// the line picker, rebuilt by ShowMain without the speed entry.
    /// </summary>
    List<NodeItem> _nodes = new(), _lines = new();
    /// <summary>
    /// Selects which of the two captions appears above the line picker.
    /// </summary>
    bool _nodesFromServer;
    /// <summary>
    /// _mode is sent as the mode query value. _route is sent as the region unless the speed switch
    /// is on, in which case the region is speed.
    /// </summary>
    string _mode = "smart", _route = "auto";
    /// <summary>
    /// The running core. StopCore sets this to null before reaping, so the Exited handler in
    /// ConnectAsync can tell a deliberate stop from a crash.
    /// </summary>
    Process? _core;
    bool _connected, _speedEnabled;
    /// <summary>
    /// Holds the error captured when the core exits on its own. ShowMain shows it once in the
    /// status line and then clears it.
    /// </summary>
    string? _pendingError;
    ClientUpdateInfo? _availableUpdate;
    Button? _updateButton;
    TextBlock? _updateStatus;
    /// <summary>
    /// Stops CheckUpdateAsync from running twice at once, and makes the update button ignore clicks
    /// while a check is in flight.
    /// </summary>
    bool _checkingUpdate;
    /// <summary>
    /// Polls the account every 30 seconds. It is started only after login and stopped by ShowLogin
    /// and on close.
    /// </summary>
    readonly DispatcherTimer _accountTimer;
    /// <summary>
    /// Records that the last ApplyMembershipStatus call saw an inactive account, so the button and
    /// status are reset once when the account turns active again.
    /// </summary>
    bool _membershipBlocked;

    // UI
    readonly ContentControl _host = new() { Margin = new Thickness(0) };
    /// <summary>
    /// Announcement text, which LoadNoticeAsync fills inside the notice bar that starts hidden.
    /// </summary>
    readonly TextBlock _notice = new();
    readonly Border _noticeBar;
    /// <summary>
    /// References into the current main view. They are null until ShowMain first runs and are
    /// replaced on each rebuild, so code that updates them checks for null first.
    /// </summary>
    TextBlock? _speedBalanceText, _mainStatus;
    ToggleSwitch? _speedSwitch;
    Button? _connectButton;

    public MainWindow()
    {
        // An environment variable can override the portal base; every API path below is relative
        // to it.
        _http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("VELRARA_PORTAL") ?? "https://portal.example"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("VelraRa/1.3.2");
        // Per-user data folder. It is not created here; WriteFile, ConnectAsync and EnsureCore
        // create it when they need it.
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".seiranlink");
        _sessionFile = Path.Combine(_dir, "session.token");
        _modeFile = Path.Combine(_dir, "mode.txt");
        _routeFile = Path.Combine(_dir, "route.txt");
        _speedFile = Path.Combine(_dir, "speed.txt");
        // The timer is created here but started only after a successful login, in AfterLoginAsync.
        _accountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _accountTimer.Tick += async (_, _) => await RefreshAccountMeterAsync();

        Title = "VelraRa";
        // A missing or unreadable embedded icon is ignored, so the window still opens.
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            if (stream != null) Icon = new WindowIcon(stream);
        }
        catch { }
        Width = 440; Height = 680; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = B("#F3F7F6");

        // Mode and route are kept exactly as read. LoadNodesAsync later replaces a route that
        // matches no selectable line.
        _mode = ReadFile(_modeFile, "smart");
        _route = ReadFile(_routeFile, "auto");
        // Only the exact text on enables speed mode; a missing or unreadable file falls back to
        // off.
        _speedEnabled = ReadFile(_speedFile, "off") == "on";

        _noticeBar = new Border
        {
            Background = B("#FFF4CF"), BorderBrush = B("#D4BD6B"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 10), IsVisible = false, Child = _notice,
        };
        _notice.TextWrapping = TextWrapping.Wrap;
        _notice.FontSize = 12.5;
        _notice.Foreground = B("#6B5A1E");

        // The header and notice bar dock to the top. The scroll viewer is added last so it fills
        // the rest, and every screen is swapped in through _host.
        var root = new DockPanel();
        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_noticeBar, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_noticeBar);
        root.Children.Add(new ScrollViewer { Content = _host });
        Content = root;

        // Placeholder until InitAsync finishes. The network work waits for Opened so the window is
        // visible first.
        _host.Content = BuildBusyView("正在启动…");
        Opened += async (_, _) => await InitAsync();
        // On close the core is reaped synchronously, so the window waits for it to stop.
        Closing += (_, _) => { _accountTimer.Stop(); StopCore(wait: true); };
    }

    // ---------- shared chrome ----------

    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Builds the fixed dark header with a circular mark and two caption lines. The constructor
    /// creates it once and it is never rebuilt.
    /// </summary>
    Control BuildHeader()
    {
        var mark = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
            BorderBrush = B("#70D8C7"), BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "帆", Foreground = B("#70D8C7"), FontSize = 20, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        text.Children.Add(new TextBlock { Text = "远帆网络", Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeight.Bold });
        text.Children.Add(new TextBlock { Text = "静稳连接 · WELVETIX LINK", Foreground = B("#9FB0C6"), FontSize = 10, FontWeight = FontWeight.SemiBold });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(22, 0) };
        row.Children.Add(mark);
        row.Children.Add(text);
        return new Border { Background = B("#0B2732"), Height = 78, Child = row };
    }

    /// <summary>
    /// Wraps the given controls in a spaced vertical stack inside the bordered card used by every
    /// screen. The result is a Border, which the Exited handler in ConnectAsync tests before
    /// rebuilding the main screen.
    /// </summary>
    Control Card(params Control[] children)
    {
        var stack = new StackPanel { Spacing = 16 };
        foreach (var child in children) stack.Children.Add(child);
        return new Border
        {
            Background = B("#FBFDFC"), BorderBrush = B("#CDD8D5"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Padding = new Thickness(26),
            Margin = new Thickness(24, 26, 24, 24), Child = stack,
        };
    }

    /// <summary>
    /// Centred message card shown while startup or account loading is in progress.
    /// </summary>
    Control BuildBusyView(string text) => Card(
        new TextBlock { Text = text, Foreground = B("#5A6B68"), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40) });

    // ---------- startup / login ----------

    async Task InitAsync()
    {
        // Notice and update checks run without being awaited so neither delays login; each handles
        // its own errors.
        _ = LoadNoticeAsync(emergency: false);
        _ = CheckUpdateAsync(byUser: false);
        try
        {
            // A saved token is tested against the account endpoint. Any non-success status
            // discards it and deletes the session file, so the login form appears.
            _token = ReadFile(_sessionFile, "");
            if (_token.Length > 0)
            {
                _http.DefaultRequestHeaders.Authorization = new("Bearer", _token);
                var probe = await _http.GetAsync("/api/v1/account");
                if (!probe.IsSuccessStatusCode)
                {
                    _token = "";
                    _http.DefaultRequestHeaders.Authorization = null;
                    TryDelete(_sessionFile);
                }
            }
            // The token is empty here either because none was saved or because the probe rejected
            // it.
            if (_token.Length == 0) { ShowLogin(); return; }
            await AfterLoginAsync();
        }
        catch (Exception exception)
        {
            // An HttpRequestException with no status code means no response arrived at all, so the
            // emergency notice is fetched. Every failure, including one from AfterLoginAsync,
            // reaches the login form as its message.
            if (exception is HttpRequestException { StatusCode: null }) _ = LoadNoticeAsync(emergency: true);
            ShowLogin(exception.Message);
        }
    }

    /// <summary>
    /// Rebuilds the login form and stops account polling. An optional error message is shown above
    /// the button.
    /// </summary>
    void ShowLogin(string error = "")
    {
        _accountTimer.Stop();
        var title = new TextBlock { Text = "登录账户", FontSize = 24, FontWeight = FontWeight.Bold, Foreground = B("#0B2732") };
        var subtitle = new TextBlock { Text = "使用网站账户登录，登录后自动获取专属配置。", FontSize = 12.5, Foreground = B("#5A6B68"), TextWrapping = TextWrapping.Wrap };
        var email = new TextBox { Watermark = "账户或邮箱", FontSize = 14, MinHeight = 44 };
        var password = new TextBox { Watermark = "密码", PasswordChar = '●', FontSize = 14, MinHeight = 44 };
        // Checked by default. The token is written to the session file only when this stays
        // checked at submit time.
        var remember = new CheckBox { Content = "记住登录 30 天", IsChecked = true, Foreground = B("#0B2732") };
        var err = new TextBlock { Text = error, Foreground = B("#70D8C7"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsVisible = error.Length > 0 };

        var login = PrimaryButton("登 录");
        login.Click += async (_, _) =>
        {
            var account = email.Text?.Trim() ?? "";
            var pass = password.Text ?? "";
            // Empty fields are rejected locally and no request is sent.
            if (account.Length == 0 || pass.Length == 0) { err.Text = "请输入账户和密码。"; err.IsVisible = true; return; }
            // The button stays disabled while the request runs. It is re-enabled only on failure,
            // because success replaces the whole view.
            login.IsEnabled = false; login.Content = "登录中…"; err.IsVisible = false;
            try
            {
                var response = await _http.PostAsJsonAsync("/api/v1/login", new { account, password = pass, remember = remember.IsChecked == true });
                // A 401 gets the wrong-credentials message; any other failing status is reported
                // with its numeric code.
                if (!response.IsSuccessStatusCode)
                    throw new Exception(response.StatusCode == HttpStatusCode.Unauthorized ? "账户或密码不正确。" : $"登录失败（HTTP {(int)response.StatusCode}）");
                var auth = await response.Content.ReadFromJsonAsync<Auth>() ?? throw new Exception("登录响应无效。");
                _token = auth.token;
                // The token is set on the shared client even when it is not saved, so
                // AfterLoginAsync and all later calls in this session are authenticated.
                _http.DefaultRequestHeaders.Authorization = new("Bearer", _token);
                if (remember.IsChecked == true) WriteFile(_sessionFile, _token);
                await AfterLoginAsync();
            }
            catch (Exception exception)
            {
                if (exception is HttpRequestException { StatusCode: null }) _ = LoadNoticeAsync(emergency: true);
                err.Text = exception.Message; err.IsVisible = true;
                login.IsEnabled = true; login.Content = "登 录";
            }
        };

        _host.Content = Card(title, subtitle, email, password, remember, err, login);
    }

    /// <summary>
    /// Common success path for a restored session and a fresh login: account, then lines, then the
    /// main screen, then polling. A failure propagates to the caller's catch.
    /// </summary>
    async Task AfterLoginAsync()
    {
        _host.Content = BuildBusyView("正在读取账户…");
        // A null body is turned into an exception so the caller shows it instead of drawing a
        // screen with no account.
        _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? throw new Exception("账户信息无效。");
        await LoadNodesAsync();
        ShowMain();
        _accountTimer.Start();
    }

    /// <summary>
    /// Chooses the inactive-account message. An expiry already in the past gives the expired
    /// wording; no expiry or a future one gives the generic wording.
    /// </summary>
    string MembershipNotice()
    {
        // EndsAt is Unix seconds, and zero or less means no expiry is known.
        if (_account?.EndsAt > 0 && _account.EndsAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return "订阅已到期，请联系续费。";
        return "当前没有有效订阅，请联系客服开通或续费。";
    }

    /// <summary>
    /// Brings the connect button and status line in line with _account.active, and stops a running
    /// core when the account is inactive.
    /// </summary>
    void ApplyMembershipStatus()
    {
        var active = _account?.active == true;
        // A running proxy must fail closed immediately when the account is disabled
        // or expires. Do not rely only on future reconnect attempts.
        if (!active && _connected)
        {
            StopCore();
            _connected = false;
        }
        if (_connectButton != null)
        {
            // When the account is inactive, the block above has already cleared _connected, so
            // this evaluates to active.
            _connectButton.IsEnabled = active || _connected;
            if (!active)
            {
                // The expired label is used only when EndsAt is set and already past; a missing
                // account, no expiry or a future expiry gives the generic label.
                _connectButton.Content = _account == null || _account.EndsAt <= 0 || _account.EndsAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    ? "请联系客服开通或续费" : "订阅已到期 / 请联系续费";
                _connectButton.Background = B("#70D8C7");
            }
            else if (_membershipBlocked)
            {
                // Coming back from a blocked state restores the idle connect look. An account that
                // was already active is left untouched, so a connected button keeps its disconnect
                // label.
                _connectButton.Content = "连 接";
                _connectButton.Background = B("#20A995");
            }
        }
        if (_mainStatus != null)
        {
            if (!active)
            {
                _mainStatus.Text = "● " + MembershipNotice();
                _mainStatus.Foreground = B("#70D8C7");
            }
            else if (_membershipBlocked)
            {
                _mainStatus.Text = "● 订阅已生效，可以重新连接。";
                _mainStatus.Foreground = B("#20A995");
            }
        }
        // Set last, so the reset branches above run only on the first call after the account
        // changes from inactive to active.
        _membershipBlocked = !active;
    }

    /// <summary>
    /// Timer tick. It first applies the known expiry locally, then fetches the account again. If
    /// the speed balance is gone it turns off speed mode and stops the core, and in every case it
    /// refreshes the speed row.
    /// </summary>
    async Task RefreshAccountMeterAsync()
    {
        if (_token.Length == 0) return;
        // Enforce the locally-known expiry immediately between network polls.
        if (_account?.EndsAt > 0 && _account.EndsAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            // A record copy with active cleared. It takes effect even if the network call below
            // fails.
            _account = _account with { active = false };
            ApplyMembershipStatus();
        }
        try
        {
            // A null body keeps the previous account. A network or HTTP error is swallowed by the
            // catch and also leaves it unchanged.
            _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? _account;
            // Applies only while speed mode is on; a missing account counts as a zero balance.
            if ((_account?.SpeedRemainingBytes ?? 0) <= 0 && _speedEnabled)
            {
                _speedEnabled = false;
                if (_connected)
                {
                    StopCore();
                    _connected = false;
                    if (_connectButton != null)
                    {
                        _connectButton.Content = "连 接";
                        _connectButton.Background = B("#20A995");
                        _connectButton.IsEnabled = true;
                    }
                    if (_mainStatus != null)
                    {
                        _mainStatus.Text = "● 高速流量已用完，连接已停止，请充值后重试。";
                        _mainStatus.Foreground = B("#70D8C7");
                    }
                }
            }
            // This ends in ApplyMembershipStatus, so a refreshed inactive account also stops the
            // core.
            RefreshSpeedControls();
        }
        catch { }
    }

    /// <summary>
    /// Central refresh for the speed row. It saves off when the balance is exhausted and finishes
    /// with ApplyMembershipStatus, so every caller also gets membership enforcement.
    /// </summary>
    void RefreshSpeedControls()
    {
        // Negative balances are clamped to zero.
        var remaining = Math.Max(0, _account?.SpeedRemainingBytes ?? 0);
        if (remaining <= 0 && _speedEnabled) { _speedEnabled = false; WriteFile(_speedFile, "off"); }
        if (_speedBalanceText != null)
        {
            var stateText = _speedEnabled ? "已开启" : "已关闭";
            // Converts bytes to GiB with two decimals; for example, 3221225472 bytes shows as 3.00
            // GiB.
            var balanceText = remaining > 0 ? $"剩余 {remaining / 1024d / 1024 / 1024:F2} GiB" : "高速流量不足";
            _speedBalanceText.Text = $"{stateText} · {balanceText}\n关闭时使用普通不限量线路 · 每 30 秒自动刷新";
        }
        if (_speedSwitch != null)
        {
            _speedSwitch.IsChecked = _speedEnabled;
            // The switch can change only while disconnected, on an active account with a positive
            // balance.
            _speedSwitch.IsEnabled = _account?.active == true && !_connected && remaining > 0;
        }
        ApplyMembershipStatus();
    }

    /// <summary>
    /// Fills _nodes from the server directory, or from the built-in list if that fails, then forces
    /// _route to a selectable code other than speed.
    /// </summary>
    async Task LoadNodesAsync()
    {
        // Offline fallback list. ShowMain filters the speed entry out of the picker; it is
        // represented only by the speed switch.
        var builtIn = new List<NodeItem>
        {
            new("auto", "自动选择", "离线备用 · 自动", true),
            new("speed", "⚡ 高速线路", "需联网查询高速余额", false),
            new("jp", "线路 A", "离线备用", true),
            new("sg", "线路 B", "离线备用", true),
            new("us", "线路 C", "离线备用", true),
            new("de", "线路 D", "离线备用", true),
        };
        try
        {
            // The server is the source of truth. This lets operators add a node
            // without publishing a new client. If the directory endpoint is
            // unavailable, fall back to canonical codes instead of blocking a user.
            var directory = await _http.GetFromJsonAsync<NodeDirectory>("/api/v1/nodes");
            // Entries with a blank code are dropped. An empty result is treated as a failure, so
            // the built-in list is used instead.
            var nodes = directory?.nodes?.Where(n => !string.IsNullOrWhiteSpace(n.code)).ToList() ?? new();
            if (nodes.Count == 0) throw new Exception("empty");
            _nodes = nodes;
            _nodesFromServer = true;
        }
        catch { _nodes = builtIn; _nodesFromServer = false; }

        // The home screen exposes only the budget-free smart branch. Any
        // historical high-speed selection activates the separate speed switch.
        if (_route == "speed") { _speedEnabled = true; _route = "auto"; }
        // A saved route that is not in the list becomes the first non-speed code; for example, a
        // saved de with a server list of auto and jp becomes auto.
        if (!_nodes.Any(n => n.code == _route && n.code != "speed")) _route = _nodes.First(n => n.code != "speed").code;
    }

    // ---------- main screen ----------

    void ShowMain()
    {
        // Expiry is converted from Unix seconds to local time; a dash is shown only when no
        // account is loaded.
        var expiry = _account == null ? "-"
            : DateTimeOffset.FromUnixTimeSeconds(_account.EndsAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        var plan = new TextBlock { Text = _account?.plan_name ?? "", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = B("#0B2732") };
        var validity = new TextBlock { Text = "有效期至 " + expiry, FontSize = 12.5, Foreground = B("#5A6B68") };

        // The picker lists every node except speed. The single auto item is used only when the
        // node list is empty.
        _lines = new();
        if (_nodes.Count > 0) _lines.AddRange(_nodes.Where(n => n.code != "speed"));
        else _lines.Add(new NodeItem("auto", "自动选择", "普通线路", true));

        var nodeBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14,
            MinHeight = 44,
        };
        foreach (var node in _lines)
            nodeBox.Items.Add(new ComboBoxItem
            {
                Content = node.name + "   ·   " + node.description,
                Tag = node.code,
            });
        // Selects the saved route, or the first item when it is missing, then writes the resolved
        // code back so _route matches the picker.
        var selected = _lines.FindIndex(n => n.code == _route);
        if (selected < 0) selected = 0;
        nodeBox.SelectedIndex = selected;
        _route = _lines[selected].code;
        // Only selections whose Tag is a string are saved, and each one is written to the route
        // file immediately.
        nodeBox.SelectionChanged += (_, _) =>
        {
            if (nodeBox.SelectedItem is ComboBoxItem { Tag: string code })
            {
                _route = code;
                WriteFile(_routeFile, _route);
            }
        };

        // The two chips act as a radio choice stored in _mode. Clicks are ignored while connected,
        // so the running config keeps the mode it was fetched with.
        var smart = ModeChip("智能加速", "国内与局域网直连，其余走节点", "smart");
        var global = ModeChip("全局代理", "所有公网流量都经过节点", "global");
        // Local helper that repaints both chips from _mode after each change.
        void Style() { StyleChip(smart, _mode == "smart"); StyleChip(global, _mode == "global"); }
        Style();
        smart.Click += (_, _) => { if (_connected) return; _mode = "smart"; WriteFile(_modeFile, _mode); Style(); };
        global.Click += (_, _) => { if (_connected) return; _mode = "global"; WriteFile(_modeFile, _mode); Style(); };
        var modeRow = new UniformGrid { Columns = 2, Height = 78 };
        modeRow.Children.Add(smart);
        modeRow.Children.Add(global);

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new StackPanel { Spacing = 3, Children = { plan, validity } });
        stack.Children.Add(new TextBlock { Text = "连接模式", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = B("#5A6B68") });
        stack.Children.Add(modeRow);

        stack.Children.Add(new TextBlock
        {
            Text = _nodesFromServer ? "线路" : "线路（后台暂不可达，显示备用线路）",
            FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = B("#5A6B68"),
        });
        stack.Children.Add(nodeBox);

        // These fields now point at this view's controls, replacing those of any earlier view.
        _speedBalanceText = new TextBlock { Foreground = B("#5A6B68"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        _speedSwitch = new ToggleSwitch { OnContent = "开", OffContent = "关", VerticalAlignment = VerticalAlignment.Center };
        // Turning the switch on with no balance is refused: the status line explains why and the
        // switch is set back to off.
        _speedSwitch.Checked += (_, _) =>
        {
            if ((_account?.SpeedRemainingBytes ?? 0) <= 0)
            {
                if (_mainStatus != null) { _mainStatus.Text = "● 高速流量不足，请先在网站充值；本次不会建立连接。"; _mainStatus.Foreground = B("#70D8C7"); }
                _speedSwitch!.IsChecked = false;
                return;
            }
            _speedEnabled = true;
            WriteFile(_speedFile, "on");
            RefreshSpeedControls();
        };
        _speedSwitch.Unchecked += (_, _) => { _speedEnabled = false; WriteFile(_speedFile, "off"); RefreshSpeedControls(); };
        var speedRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var speedText = new StackPanel { Spacing = 4 };
        speedText.Children.Add(new TextBlock { Text = "高速线路", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = B("#0B2732") });
        speedText.Children.Add(_speedBalanceText);
        _speedSwitch.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(speedText, 0); Grid.SetColumn(_speedSwitch, 1);
        speedRow.Children.Add(speedText);
        speedRow.Children.Add(_speedSwitch);
        stack.Children.Add(new Border
        {
            Background = B("#FBFDFC"), BorderBrush = B("#CDD8D5"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 13), Child = speedRow,
        });

        // Status line shared with ApplyMembershipStatus and the meter refresh through _mainStatus.
        var status = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _mainStatus = status;
        // A failure recorded by the core's Exited handler is shown once and then cleared.
        if (_pendingError != null) { status.Text = "● " + _pendingError; status.Foreground = B("#70D8C7"); _pendingError = null; }
        else { status.Text = "● 未连接"; status.Foreground = B("#5A6B68"); }

        var connect = PrimaryButton("连 接");
        _connectButton = connect;
        // One button toggles both ways. When connected it stops the core and unlocks the choices.
        // Otherwise it locks them, runs ConnectAsync and shows either success or the exception
        // message.
        connect.Click += async (_, _) =>
        {
            if (_connected)
            {
                // Clearing _connected here, and StopCore setting _core to null, both stop the
                // Exited handler from reporting this stop as a failure.
                _connected = false;
                StopCore();
                connect.Content = "连 接";
                connect.Background = B("#20A995");
                status.Text = "● 未连接";
                status.Foreground = B("#5A6B68");
                SetModeEnabled(smart, global, nodeBox, true);
                RefreshSpeedControls();
                return;
            }
            // Disabled during the attempt so a second click cannot start a parallel connect.
            connect.IsEnabled = false;
            connect.Content = "连接中…";
            status.Text = "● 正在获取配置并启动…";
            status.Foreground = B("#20A995");
            SetModeEnabled(smart, global, nodeBox, false);
            try
            {
                await ConnectAsync();
                // Set only after ConnectAsync returns, which happens once the core has stayed up
                // through its startup window.
                _connected = true;
                connect.IsEnabled = true;
                connect.Content = "断 开";
                connect.Background = B("#70D8C7");
                status.Text = "● 已连接 · " + CurrentNodeName();
                status.Foreground = B("#20A995");
                RefreshSpeedControls();
            }
            catch (Exception exception)
            {
                // A partly started core is stopped, so a failed attempt leaves nothing running.
                StopCore();
                _connected = false;
                connect.IsEnabled = true;
                connect.Content = "连 接";
                connect.Background = B("#20A995");
                status.Text = "● " + exception.Message;
                status.Foreground = B("#70D8C7");
                SetModeEnabled(smart, global, nodeBox, true);
                RefreshSpeedControls();
            }
        };

        // First sync of the speed row and membership state for the new view.
        RefreshSpeedControls();

        var logout = new Button
        {
            Content = "退出登录", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = B("#5A6B68"), FontSize = 12.5, Padding = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        _updateStatus = new TextBlock
        {
            Text = _availableUpdate == null ? $"客户端版本 {CurrentVersion()}" : $"发现新版本 {_availableUpdate.version}",
            Foreground = B(_availableUpdate == null ? "#5A6B68" : "#20A995"),
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
        };
        _updateButton = new Button
        {
            Content = _availableUpdate == null ? "检查更新" : $"更新到 {_availableUpdate.version}",
            Background = Brushes.Transparent, BorderBrush = B("#CDD8D5"), BorderThickness = new Thickness(1),
            Foreground = B("#0B2732"), FontSize = 12.5, Padding = new Thickness(12, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = new Cursor(StandardCursorType.Hand),
        };
        // With no update known, a click first runs a check; if that finds one, the download starts
        // within the same click.
        _updateButton.Click += async (_, _) =>
        {
            if (_checkingUpdate) return;
            if (_availableUpdate == null) await CheckUpdateAsync(byUser: true);
            if (_availableUpdate != null) await DownloadAndApplyUpdateAsync(_availableUpdate);
        };
        // Logout stops the core, clears the token from memory, the request header and the session
        // file, and returns to the login form, which also stops polling.
        logout.Click += (_, _) =>
        {
            StopCore(); _connected = false; _token = "";
            _http.DefaultRequestHeaders.Authorization = null;
            TryDelete(_sessionFile);
            ShowLogin();
        };

        stack.Children.Add(new Border { Height = 1, Background = B("#CDD8D5"), Margin = new Thickness(0, 4) });
        stack.Children.Add(status);
        stack.Children.Add(connect);
        stack.Children.Add(_updateStatus);
        stack.Children.Add(_updateButton);
        stack.Children.Add(logout);
        _host.Content = Card(stack);
    }

    // ---------- helpers ----------

    static void SetModeEnabled(Button smart, Button global, ComboBox? node, bool on)
    {
        // Locks or unlocks the mode chips and the line picker together; the picker may be null.
        smart.IsEnabled = on; global.IsEnabled = on;
        if (node != null) node.IsEnabled = on;
    }

    /// <summary>
    /// Name shown in the connected status. Speed mode takes priority over the selected line.
    /// </summary>
    string CurrentNodeName() => _speedEnabled
        ? "⚡ 高速线路"
        : (_lines.FirstOrDefault(n => n.code == _route)?.name ?? "默认线路");

    /// <summary>A flat, text-forward mode option with a deliberately large click target.</summary>
    Button ModeChip(string title, string desc, string tag)
    {
        // A title above a smaller wrapped description; StyleChip sets the colours.
        var labels = new StackPanel { Spacing = 3, Margin = new Thickness(2) };
        labels.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold });
        labels.Children.Add(new TextBlock { Text = desc, FontSize = 10.5, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        return new Button
        {
            Content = labels,
            Margin = new Thickness(3), Padding = new Thickness(14, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
        };
    }

    /// <summary>Apply selected/unselected brushes to a mode chip.</summary>
    void StyleChip(Button chip, bool active)
    {
        // The unselected chip gets a fully transparent background.
        chip.Background = active ? B("#20A995") : B("#00000000");
        chip.BorderBrush = active ? B("#20A995") : B("#CDD8D5");
        chip.Foreground = active ? Brushes.White : B("#0B2732");
    }

    /// <summary>
    /// Full-width filled button used for login and connect.
    /// </summary>
    Button PrimaryButton(string text) => new()
    {
        Content = text, Background = B("#20A995"), Foreground = Brushes.White,
        FontSize = 15, FontWeight = FontWeight.Bold, MinHeight = 50,
        HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
        CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(0),
        Cursor = new Cursor(StandardCursorType.Hand),
    };

    /// <summary>
    /// Fetches the account again, checks membership and speed balance, and downloads the config for
    /// the current mode and region. It validates the config as JSON and with the core's check
    /// command, then starts the core and watches it for about two seconds. Any failure is thrown as
    /// a user-facing message.
    /// </summary>
    async Task ConnectAsync()
    {
        // A fresh account is fetched on every attempt instead of relying on the polled copy.
        _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? throw new Exception("账户信息无效。");
        if (!_account.active)
        {
            // Applied before throwing, so the button and status already show the inactive state
            // when the caller's catch runs.
            ApplyMembershipStatus();
            throw new InvalidOperationException(MembershipNotice());
        }
        if (_speedEnabled && (_account?.SpeedRemainingBytes ?? 0) <= 0)
            throw new InvalidOperationException("高速流量不足，请先在网站充值；本次不会建立连接。");
        // Speed mode replaces the selected line in the region parameter; for example, smart mode
        // with speed on requests mode=smart&region=speed.
        var query = $"/api/v1/config?mode={_mode}&region={(_speedEnabled ? "speed" : _route)}";
        byte[] config;
        try
        {
            config = await _http.GetByteArrayAsync(query);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            // Refresh immediately so the pre-request status reflects the
            // server-side expiry/suspension that caused this rejection.
            _account = await _http.GetFromJsonAsync<AccountInfo>("/api/v1/account") ?? _account;
            ApplyMembershipStatus();
            throw new InvalidOperationException(MembershipNotice());
        }
        // The core's output log. It is emptied before each start and its tail supplies error
        // messages.
        var logPath = Path.Combine(_dir, "singbox.log");
        // File and process work runs on the thread pool, so hashing the embedded core and running
        // the check do not block the UI.
        var proc = await Task.Run(() =>
        {
            var core = EnsureCore();
            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, "config.json");
            var temporaryPath = path + ".tmp";
            try
            {
                // Only the shape is checked here: a JSON object with an outbounds array. Deeper
                // validation is left to the core's check command.
                using (var validated = JsonDocument.Parse(config))
                {
                    var root = validated.RootElement;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
                        throw new JsonException("missing outbounds");
                }
            }
            catch (JsonException) { throw new Exception("服务器返回的配置不完整，请稍后重试。"); }
            // The config is written to a temporary path first, so one that fails the check never
            // replaces the last accepted config.
            File.WriteAllBytes(temporaryPath, config);
            var (valid, output) = RunCore(core, $"check -c \"{temporaryPath}\"");
            if (!valid)
            {
                // If Windows refused the previously named/identified executable,
                // replace it atomically and retry once before reporting a failure.
                core = EnsureCore(force: true);
                (valid, output) = RunCore(core, $"check -c \"{temporaryPath}\"");
            }
            // The temporary file is deleted and the check output is condensed into the thrown
            // message.
            if (!valid) { TryDelete(temporaryPath); throw new Exception(DescribeCheckFailure(output)); }
            // The checked config replaces config.json in a single move before the core is started
            // with it.
            File.Move(temporaryPath, path, true);
            try { File.WriteAllText(logPath, ""); } catch { }
            var p = Process.Start(new ProcessStartInfo
            {
                FileName = core, Arguments = $"run -c \"{path}\"",
                UseShellExecute = false, CreateNoWindow = !WinConsole.Ready,
                RedirectStandardOutput = true, RedirectStandardError = true,
            }) ?? throw new Exception("无法启动核心。");
            // Each line of stdout and stderr is appended to the log. Write errors are ignored so
            // logging cannot throw inside the event handler.
            p.OutputDataReceived += (_, e) => { try { if (e.Data != null) File.AppendAllText(logPath, e.Data + "\n"); } catch { } };
            p.ErrorDataReceived += (_, e) => { try { if (e.Data != null) File.AppendAllText(logPath, e.Data + "\n"); } catch { } };
            try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); } catch { }
            return p;
        });
        // Stored only after a successful start, so StopCore can find it.
        _core = proc;
        proc.EnableRaisingEvents = true;
        // Exit handling is posted to the UI thread. It acts only if this process is still current
        // and the session is marked connected, which excludes stops made through StopCore.
        proc.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (_core == proc && _connected)
            {
                _connected = false;
                _pendingError = DescribeFailure(TailLog(logPath));
                // Rebuilding the main view makes it show _pendingError in the status line.
                if (_host.Content is Border) ShowMain();
            }
        });

        // Startup window of up to eight 250 ms polls, about two seconds. An exit within it is
        // thrown with a message built from the log tail.
        for (var i = 0; i < 8 && !proc.HasExited; i++) await Task.Delay(250);
        if (proc.HasExited) throw new Exception(DescribeFailure(TailLog(logPath)));
    }

    /// <summary>
    /// Returns up to the last eight log lines joined by newlines, or an empty string when the file
    /// cannot be read; a three-line log comes back whole.
    /// </summary>
    static string TailLog(string path)
    {
        try { var lines = File.ReadAllLines(path); return string.Join("\n", lines[^Math.Min(8, lines.Length)..]); }
        catch { return ""; }
    }

    /// <summary>
    /// Checks in order: adapter errors first, then missing administrator rights on Windows, then
    /// the first FATAL or ERROR line, and otherwise a generic hint.
    /// </summary>
    static string DescribeFailure(string log)
    {
        if (log.Contains("already exists") || log.Contains("Element not found") || log.Contains("configure tun") || log.Contains("create adapter"))
            return "网络适配器残留，请重启电脑后重连（新版已修复，不会再残留）。";
        if (OperatingSystem.IsWindows() && !IsAdmin()) return "请以管理员身份运行。";
        var line = log.Split('\n').FirstOrDefault(l => l.Contains("FATAL") || l.Contains("ERROR"));
        if (!string.IsNullOrWhiteSpace(line)) return "核心启动失败：" + line.Trim();
        return "核心启动失败，请重试（详见 singbox.log）。";
    }

    /// <summary>
    /// Non-Windows platforms, and any failure to read the identity, count as administrator, so
    /// DescribeFailure moves on to the log-based messages.
    /// </summary>
    static bool IsAdmin()
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return true; }
    }

    /// <summary>
    /// Makes sure the executable in the data folder matches the embedded core by SHA-256. It
    /// rewrites the file through a temporary copy when it is missing, differs or force is set, and
    /// returns its path.
    /// </summary>
    string EnsureCore(bool force = false)
    {
        var folder = Path.Combine(_dir, "core");
        var file = Path.Combine(folder, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("welvetix.core")
            ?? throw new Exception("客户端内置核心缺失，请重新下载安装包。");
        // The whole embedded resource is buffered, so the same bytes are both hashed and written.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        var expected = SHA256.HashData(bytes);
        var current = false;
        if (!force && File.Exists(file))
        {
            // A file that cannot be read counts as outdated and is rewritten.
            try { current = CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(file)), expected); }
            catch { current = false; }
        }
        if (!current)
        {
            Directory.CreateDirectory(folder);
            var pending = file + ".tmp";
            File.WriteAllBytes(pending, bytes);
            // The temporary file is read back and hashed before it replaces the real one, so a
            // partial or altered write is deleted and reported instead of run.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(File.ReadAllBytes(pending)), expected))
            {
                TryDelete(pending);
                throw new Exception("客户端核心写入校验失败，请检查安全软件后重试。");
            }
            File.Move(pending, file, true);
        }
        // On Unix, owner read, write and execute permissions are set on every call.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return file;
    }

    /// <summary>
    /// Runs the core with the given arguments. It returns whether the exit code was 0, together
    /// with the non-blank stdout and stderr combined. A failed start or any exception returns false
    /// with a message.
    /// </summary>
    static (bool Success, string Output) RunCore(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process == null) return (false, "无法启动客户端核心。");
            // Drain both streams concurrently. Waiting before reading a full
            // stderr pipe can deadlock the validation subprocess.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Task.WaitAll(stdout, stderr);
            // Stdout comes first, then stderr; blank streams are skipped.
            var details = string.Join("\n", new[] { stdout.Result, stderr.Result }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return (process.ExitCode == 0, details);
        }
        catch (Exception exception) { return (false, exception.Message); }
    }

    /// <summary>
    /// Picks the first FATAL or ERROR line, ignoring case, or else the first non-empty line, and
    /// cuts it to 240 characters plus an ellipsis. Blank output gives a generic message.
    /// </summary>
    static string DescribeCheckFailure(string output)
    {
        var line = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(l => l.Contains("FATAL", StringComparison.OrdinalIgnoreCase) || l.Contains("ERROR", StringComparison.OrdinalIgnoreCase));
        line ??= output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(line)) return "配置校验失败，请检查安全软件后重试。";
        line = line.Trim();
        return "配置校验失败：" + (line.Length <= 240 ? line : line[..240] + "…");
    }

    /// <summary>
    /// Detaches _core first so the Exited handler ignores this exit. It then tries
    /// WinConsole.SendBreak, and kills the whole process tree if that did not report success or the
    /// process has not exited within four seconds.
    /// </summary>
    void StopCore(bool wait = false)
    {
        var p = _core; _core = null;
        if (p == null) return;
        var broke = false;
        try { if (!p.HasExited) broke = WinConsole.SendBreak(); } catch { }
        void Reap()
        {
            try
            {
                // Give the core a beat to remove its own TUN adapter.
                if (!broke || !p.WaitForExit(4000))
                    if (!p.HasExited) p.Kill(entireProcessTree: true);
            }
            catch { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } }
            try { p.Dispose(); } catch { }
        }
        // Closing passes wait, so the window blocks until reaping finishes; every other caller
        // reaps on the thread pool.
        if (wait) Reap(); else Task.Run(Reap);
    }

    /// <summary>
    /// Fetches the notice JSON from its own URL, using a separate client with a 5-second timeout.
    /// Any error leaves the bar as it was.
    /// </summary>
    async Task LoadNoticeAsync(bool emergency)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VelraRa/1.3.2");
            var payload = await client.GetStringAsync(Environment.GetEnvironmentVariable("VELRARA_NOTICES") ?? "https://notices.example/.well-known/service-notices.json");
            using var document = JsonDocument.Parse(payload);
            var notice = document.RootElement.GetProperty("welvetix");
            // A normal call requires the active flag to be true; an emergency call shows its text
            // either way.
            if (!(notice.TryGetProperty("active", out var active) && active.GetBoolean()) && !emergency) return;
            var key = emergency ? "emergency_zh" : "message_zh";
            var text = notice.TryGetProperty(key, out var value) ? value.GetString() : null;
            // A blank or missing message falls back to a generic status hint.
            if (string.IsNullOrWhiteSpace(text)) text = "请查看最新服务状态。";
            // Posted to the UI thread because this code may resume on another thread.
            Dispatcher.UIThread.Post(() =>
            {
                _notice.Text = "【公告】" + text;
                _noticeBar.IsVisible = true;
            });
        }
        catch { }
    }

    /// <summary>
    /// Platform name sent with update checks; anything that is neither Windows nor macOS is
    /// reported as linux.
    /// </summary>
    static string PlatformName()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        return "linux";
    }

    /// <summary>
    /// Three-part assembly version, or 0.0.0 when none is set.
    /// </summary>
    static string CurrentVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Asks the portal for the latest client for this platform. It keeps the result in
    /// _availableUpdate only when that version is newer than this assembly's, then updates the
    /// button and status. Errors are shown only for checks the user started.
    /// </summary>
    async Task CheckUpdateAsync(bool byUser)
    {
        // This flag drops overlapping checks. UI changes are invoked because the method can run off
        // the UI thread. They are not posted, so they land in order and before a caller starts the
        // download.
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        Dispatcher.UIThread.Invoke(() =>
        {
            if (_updateButton != null) { _updateButton.IsEnabled = false; _updateButton.Content = "检查中…"; }
            if (byUser && _updateStatus != null) _updateStatus.Text = "正在检查新版本…";
        });
        try
        {
            var update = await _http.GetFromJsonAsync<ClientUpdateInfo>(
                $"/api/v1/client-update?platform={PlatformName()}");
            if (update == null || !Version.TryParse(update.version, out var remote))
                throw new Exception("更新信息无效。");
            var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            _availableUpdate = remote > local ? update : null;
            Dispatcher.UIThread.Invoke(() =>
            {
                if (_updateStatus != null)
                {
                    _updateStatus.Text = _availableUpdate == null
                        ? $"当前已是最新版本 {CurrentVersion()}"
                        : $"发现新版本 {_availableUpdate.version} · {_availableUpdate.notes}";
                    _updateStatus.Foreground = B(_availableUpdate == null ? "#5A6B68" : "#20A995");
                }
                if (_updateButton != null) _updateButton.Content = _availableUpdate == null
                    ? "检查更新"
                    : $"更新到 {_availableUpdate.version}";
            });
        }
        catch (Exception exception)
        {
            if (byUser) Dispatcher.UIThread.Invoke(() => { if (_updateStatus != null) _updateStatus.Text = "检查失败：" + exception.Message; });
        }
        finally
        {
            // Cleared in finally so a failed check does not block later ones, and the button is
            // re-enabled either way.
            _checkingUpdate = false;
            Dispatcher.UIThread.Invoke(() => { if (_updateButton != null) _updateButton.IsEnabled = true; });
        }
    }

    /// <summary>
    /// Downloads the offered package from the portal host to a .part file, checks its size and
    /// SHA-256, and renames it. On Windows a PowerShell script replaces the executable once this
    /// process exits; on other platforms the package is copied to Downloads and opened.
    /// </summary>
    async Task DownloadAndApplyUpdateAsync(ClientUpdateInfo info)
    {
        if (_updateButton == null || _updateStatus == null) return;
        _updateButton.IsEnabled = false;
        _updateButton.Content = "正在下载…";
        try
        {
            // The download URL may be relative. It is resolved against the portal base and must
            // use HTTPS on the same host.
            var apiBase = _http.BaseAddress!;
            var source = new Uri(apiBase, info.url);
            if (source.Scheme != Uri.UriSchemeHttps || !string.Equals(source.Host, apiBase.Host, StringComparison.OrdinalIgnoreCase))
                throw new Exception("更新地址未通过安全校验。");
            // The expected digest must be exactly 64 hex characters before anything is downloaded.
            if (!Regex.IsMatch(info.sha256 ?? "", "^[0-9a-fA-F]{64}$"))
                throw new Exception("更新摘要无效。");

            var updateDir = Path.Combine(_dir, "updates");
            Directory.CreateDirectory(updateDir);
            var extension = OperatingSystem.IsWindows() ? ".exe" : OperatingSystem.IsMacOS() ? ".zip" : ".deb";
            var target = Path.Combine(updateDir, "VelraRa-" + info.version + extension);
            var temp = target + ".part";
            // A leftover partial file is removed first, because CreateNew below fails if the file
            // exists.
            TryDelete(temp);
            using (var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Checks the URI of the final request after any redirects, so a redirect to
                // another host or to plain HTTP is rejected before anything is written.
                var finalUri = response.RequestMessage?.RequestUri;
                if (finalUri == null || finalUri.Scheme != Uri.UriSchemeHttps || !string.Equals(finalUri.Host, apiBase.Host, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("更新下载发生了不安全的跳转。");
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(output);
                await output.FlushAsync();
            }

            var actualSize = new FileInfo(temp).Length;
            // A size of zero or less skips the size check; the hash is still checked.
            if (info.size > 0 && actualSize != info.size) throw new Exception("更新文件大小不匹配。");
            await using (var verified = File.OpenRead(temp))
            {
                var digest = await SHA256.HashDataAsync(verified);
                // ToHexString returns upper case, so the comparison ignores case.
                if (!Convert.ToHexString(digest).Equals(info.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("更新文件 SHA-256 校验失败。");
            }
            // Only a verified file is given the final name.
            File.Move(temp, target, true);
            _updateStatus.Text = "下载和完整性校验完成，正在交给系统安装。";

            if (OperatingSystem.IsWindows())
            {
                var current = Environment.ProcessPath ?? throw new Exception("无法定位当前程序。");
                var script = Path.Combine(updateDir, "apply-update.ps1");
                // The script waits up to 60 × 250 ms, about 15 seconds, for this process to exit.
                // It then copies the package over the current executable, restarts it and deletes
                // itself. Paths are quoted with PowerShellQuote.
                var content = "$ErrorActionPreference='Stop'\r\n" +
                    $"$pidToWait={Environment.ProcessId}\r\n" +
                    "for($i=0;$i -lt 60;$i++){if(-not(Get-Process -Id $pidToWait -ErrorAction SilentlyContinue)){break};Start-Sleep -Milliseconds 250}\r\n" +
                    $"Copy-Item -LiteralPath {PowerShellQuote(target)} -Destination {PowerShellQuote(current)} -Force\r\n" +
                    $"Start-Process -FilePath {PowerShellQuote(current)}\r\n" +
                    "Remove-Item -LiteralPath $PSCommandPath -Force\r\n";
                // Written with a BOM so PowerShell reads non-ASCII paths as UTF-8.
                File.WriteAllText(script, content, new UTF8Encoding(true));
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
                // The window closes so the script's wait loop sees this process end; closing also
                // stops the core.
                Close();
            }
            else
            {
                // Avoid silently replacing a trusted system package in-process.
                // The verified package is opened by the platform installer.
                var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(downloads);
                var destination = Path.Combine(downloads, Path.GetFileName(target));
                File.Copy(target, destination, true);
                Process.Start(new ProcessStartInfo(
                    OperatingSystem.IsMacOS() ? "open" : "xdg-open",
                    "\"" + destination + "\"") { UseShellExecute = false });
                _updateButton.Content = "已打开安装包";
                _updateButton.IsEnabled = true;
            }
        }
        catch (Exception exception)
        {
            _updateStatus.Text = "更新失败：" + exception.Message;
            _updateButton.Content = "重新更新";
            _updateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the trimmed file contents, or the fallback when the file is missing or unreadable.
    /// </summary>
    static string ReadFile(string path, string fallback)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : fallback; } catch { return fallback; }
    }

    /// <summary>
    /// Best-effort write into the data folder; on Unix the file is limited to owner read and write.
    /// Failures are swallowed, so a setting may not survive a restart.
    /// </summary>
    void WriteFile(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(path, value);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }

    /// <summary>
    /// Deletes the file if it exists and ignores any error.
    /// </summary>
    static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    bool Checked(NodeItem n) => n.code == _route && n.code != "speed";

    /// <summary>
    /// Single-quotes a value for PowerShell by doubling any embedded quotes, so it's becomes
    /// 'it''s'.
    /// </summary>
    internal static string PowerShellQuote(string value) => "'" + value.Replace("'", "''") + "'";
}
