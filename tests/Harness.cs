/*
 * Runs each UI test against the portal stub in the same process and a headless MainWindow.
 * StartAsync starts the stub on a free port and gives its core inbound a fresh port. It then sets
 * HOME and the two VELRARA_ variables to a new temporary folder and the stub's address. Tests then
 * drive the window by visible text and watermarks, raise click events directly and poll with
 * Until. Environment variables are process-wide, so the assembly attribute turns off parallel
 * tests; otherwise one test's HOME or portal address would overwrite another's.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using VelraRa.Stubs;

[assembly: AvaloniaTestApplication(typeof(VelraRa.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraRa.Tests;

/// <summary>The portal stand-in in-process, HOME in a new folder, and the client pointed at both.</summary>
sealed class Harness : IAsyncDisposable
{
    public const string Account = "demo@velrara.test", Password = "demo-pass";
    public required Portal Portal { get; init; }
    public required string Home { get; init; }
    public MainWindow? Window { get; private set; }
    /// <summary>
    /// The stub writes this port into every config it serves as the inbound listen port, so a
    /// connection here shows whether the core is running.
    /// </summary>
    public int CorePort => Portal.Data.Inbound.ListenPort;

    /// <summary>
    /// Avalonia.Headless looks up this static method on the type named by AvaloniaTestApplication
    /// to build the App on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// With paidSeconds 0 the account stays as the stub's data has it. Otherwise Grant sets the end
    /// to now plus paidSeconds; for example, 3600 gives an hour of subscription, with speedBytes as
    /// the balance.
    /// </summary>
    public static async Task<Harness> StartAsync(long paidSeconds = 0, long speedBytes = 0)
    {
        var portal = await Portal.StartAsync(0);
        // The port is set before any window exists, so every config the stub serves in this test
        // uses a port that was free a moment ago.
        portal.Data.Inbound.ListenPort = FreePort();
        if (paidSeconds != 0) portal.Grant(Account, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + paidSeconds, speedBytes);
        // A new HOME per test makes the .seiranlink folder start empty, with no token, route, mode
        // or speed file left by an earlier test.
        var home = Directory.CreateTempSubdirectory("velrara-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("VELRARA_PORTAL", portal.Address);
        Environment.SetEnvironmentVariable("VELRARA_NOTICES", portal.Address + "/.well-known/service-notices.json");
        return new Harness { Portal = portal, Home = home };
    }

    public static async Task<Harness> SignedInAsync(long paidSeconds = 0, long speedBytes = 0)
    {
        var harness = await StartAsync(paidSeconds, speedBytes);
        await harness.OpenAsync();
        await harness.SignInAsync();
        return harness;
    }

    /// <summary>
    /// The path of a file the client keeps under HOME/.seiranlink, such as session.token or
    /// config.json.
    /// </summary>
    public string File(string name) => Path.Combine(Home, ".seiranlink", name);

    public void StoreToken(string token)
    {
        Directory.CreateDirectory(Path.Combine(Home, ".seiranlink"));
        System.IO.File.WriteAllText(File("session.token"), token);
    }

    /// <summary>
    /// The default wait text is the login card's title. Callers pass other text to wait for a
    /// notice or for the signed-in view.
    /// </summary>
    public async Task OpenAsync(string waitFor = "登录账户")
    {
        Window = new MainWindow();
        Window.Show();
        await Until(() => Has(waitFor));
    }

    public async Task SignInAsync(string password = Password, string waitFor = "退出登录")
    {
        // The fields are found by watermark. Single throws unless exactly one box has each
        // watermark, so a layout change fails loudly here.
        var boxes = Window!.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes.Single(b => b.Watermark == "账户或邮箱").Text = Account;
        boxes.Single(b => b.Watermark == "密码").Text = password;
        Click("登 录");
        await Until(() => Has(waitFor));
    }

    /// <summary>Connects and waits until the connect button has settled.</summary>
    public async Task<string> ConnectAsync()
    {
        Click("连 接");
        // Returns whatever status follows the in-progress text, connected or an error, so callers
        // assert the outcome themselves.
        await Until(() => Status != "● 正在获取配置并启动…");
        return Status;
    }

    /// <summary>
    /// First throws if no status line starting with the bullet is shown.
    /// </summary>
    public string Status => Texts().First(t => t.StartsWith("● "));

    /// <summary>
    /// Gathers TextBlock text and ContentControls whose Content is a plain string. Every other
    /// control maps to null and is dropped by OfType&lt;string&gt;.
    /// </summary>
    public IEnumerable<string> Texts() => Window!.GetLogicalDescendants().Select(c => c switch
    {
        TextBlock t => t.Text,
        ContentControl { Content: string s } => s,
        _ => null,
    }).OfType<string>();

    /// <summary>
    /// Matches substrings, so a partial text such as "剩余 1.50 GiB" is enough.
    /// </summary>
    public bool Has(string text) => Texts().Any(t => t.Contains(text));

    /// <summary>
    /// Matches a button whose string content equals the text, or one that contains a TextBlock with
    /// exactly that text. First throws if none matches.
    /// </summary>
    public Button Button(string text) => Window!.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Raises the Click routed event directly instead of simulating pointer input.
    /// </summary>
    public void Click(string text) => Button(text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked before each 50 ms delay, so a condition that already holds
        // returns at once. Awaiting the delay lets the UI keep working between checks. Past the
        // deadline it throws TimeoutException.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
    }

    /// <summary>
    /// A successful TCP connect means something listens on the port; a refused connection surfaces
    /// as SocketException.
    /// </summary>
    public static bool Listening(int port)
    {
        try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and released for the
    /// caller to use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Closing the window comes first, before the stub stops. Failures while deleting the temporary
    /// HOME are swallowed, so cleanup never fails a test.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Window?.Close();
        await Portal.DisposeAsync();
        try { Directory.Delete(Home, true); } catch { }
    }
}
