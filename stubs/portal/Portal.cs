// Stand-in for the VelraRa portal (sign-in, account, lines, configs, client updates) and for the
// notices host, with the data of portal.json. It is a sign-in and billing stand-in, so it answers
// unpaid: no account in its data has an active subscription or a high-speed balance, and only a
// test's own in-process call to Grant gives one.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelraRa.Stubs;

public sealed class Portal : IAsyncDisposable
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static readonly string Folder = AppContext.BaseDirectory;

    readonly ConcurrentDictionary<string, AccountData> _sessions = new();
    WebApplication? _app;

    public PortalData Data { get; } = JsonSerializer.Deserialize<PortalData>(File.ReadAllText(Path.Combine(Folder, "portal.json")), Json)!;

    /// <summary>Responses that replace the real one for a path: a simulated outage or a broken payload.</summary>
    public ConcurrentDictionary<string, (int Status, string Body)> Faults { get; } = new();

    public string Address { get; private set; } = "";

    public static async Task Main()
    {
        await using var portal = await StartAsync(8443);
        Console.WriteLine($"Portal stand-in listening on https://localhost:8443 ({portal.Address})");
        await portal._app!.WaitForShutdownAsync();
    }

    /// <summary>Starts the stand-in on a loopback port; 0 takes a free one.</summary>
    public static async Task<Portal> StartAsync(int port)
    {
        var portal = new Portal();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(Folder, "localhost.crt"), Path.Combine(Folder, "localhost.key"));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        portal._app = builder.Build();
        portal.Map(portal._app);
        await portal._app.StartAsync();
        portal.Address = portal._app.Urls.First();
        return portal;
    }

    /// <summary>Sets an account's subscription end (unix seconds) and high-speed balance. Tests only.</summary>
    public void Grant(string account, long endsAt, long speedRemainingBytes)
    {
        var data = Data.Accounts.Single(a => a.Account == account);
        data.EndsAt = endsAt;
        data.SpeedRemainingBytes = speedRemainingBytes;
    }

    public UpdateInfo UpdateInfo(string platform)
    {
        var package = Package(platform);
        return new(Data.Update.Version, Data.Update.Notes, $"/downloads/{platform}/VelraRa-{Data.Update.Version}",
            Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), package.Length);
    }

    byte[] Package(string platform) => Encoding.UTF8.GetBytes($"{Data.Update.Package}\nplatform: {platform}\n");

    static bool Active(AccountData account) => account.EndsAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    AccountData? Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _sessions.TryGetValue(header["Bearer ".Length..], out var account) ? account : null;
    }

    void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (!Faults.TryGetValue(context.Request.Path.Value ?? "", out var fault)) { await next(); return; }
            context.Response.StatusCode = fault.Status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(fault.Body);
        });

        app.MapPost("/api/v1/login", (LoginRequest request) =>
        {
            var account = Data.Accounts.FirstOrDefault(a => a.Account == request.Account);
            if (account == null || account.Password != request.Password) return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _sessions[token] = account;
            return Results.Ok(new { token });
        });

        app.MapGet("/api/v1/account", (HttpContext context) => Caller(context) is { } account
            ? Results.Ok(new { active = Active(account), account.PlanName, account.EndsAt, account.SpeedRemainingBytes })
            : Results.Unauthorized());

        app.MapGet("/api/v1/nodes", (HttpContext context) => Caller(context) == null
            ? Results.Unauthorized()
            : Results.Ok(new { nodes = Data.Lines.Select(l => new { l.Code, l.Name, l.Description, l.Unmetered }) }));

        app.MapGet("/api/v1/config", (HttpContext context, string mode, string region) =>
        {
            if (Caller(context) is not { } account) return Results.Unauthorized();
            if (!Active(account) || (region == "speed" && account.SpeedRemainingBytes <= 0)) return Results.StatusCode(403);
            if (mode is not ("smart" or "global")) return Results.BadRequest();
            var line = Data.Lines.FirstOrDefault(l => l.Code == region);
            return line == null ? Results.NotFound() : Results.Text(Config(line, mode).ToJsonString(), "application/json");
        });

        app.MapGet("/api/v1/client-update", (string platform) => Results.Ok(UpdateInfo(platform)));

        app.MapGet("/downloads/{platform}/{file}", (string platform, string file) =>
            file == $"VelraRa-{Data.Update.Version}" ? Results.File(Package(platform), "application/octet-stream") : Results.NotFound());

        app.MapGet("/.well-known/service-notices.json", () => Results.Ok(new { welvetix = Data.Notice }));
    }

    /// <summary>A sing-box config: smart mode sends private and domestic traffic direct, global mode nothing.</summary>
    JsonObject Config(LineData line, string mode)
    {
        var rules = new JsonArray();
        if (mode == "smart")
        {
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });
            rules.Add(new JsonObject { ["domain_suffix"] = new JsonArray("cn"), ["outbound"] = "direct" });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info" },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = Data.Inbound.Listen, ["listen_port"] = Data.Inbound.ListenPort,
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["type"] = "trojan", ["tag"] = "proxy", ["server"] = line.Server, ["server_port"] = line.ServerPort },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "proxy" },
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}

public record LoginRequest(string Account, string Password, bool Remember);

public record UpdateInfo(string Version, string Notes, string Url, string Sha256, long Size);

public sealed class PortalData
{
    public List<AccountData> Accounts { get; set; } = new();
    public List<LineData> Lines { get; set; } = new();
    public InboundData Inbound { get; set; } = new();
    public NoticeData Notice { get; set; } = new();
    public UpdateData Update { get; set; } = new();
}

public sealed class AccountData
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string PlanName { get; set; } = "";
    public long EndsAt { get; set; }
    public long SpeedRemainingBytes { get; set; }
}

public record LineData(string Code, string Name, string Description, bool Unmetered, string Server, int ServerPort);

public sealed class InboundData
{
    public string Listen { get; set; } = "127.0.0.1";
    public int ListenPort { get; set; }
}

public sealed class NoticeData
{
    public bool Active { get; set; }
    public string MessageZh { get; set; } = "";
    public string EmergencyZh { get; set; } = "";
}

public sealed class UpdateData
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Package { get; set; } = "";
}
