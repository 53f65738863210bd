/*
 * Covers service notices and client updates. One test shows the active notice banner and then the
 * emergency text when the portal cannot be reached, both with and without a stored token. Another
 * sends the update download through a local listener so the button can be checked mid-download.
 * The last confirms that a wrong SHA-256 reports failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace VelraRa.Tests;

public class ServiceTests
{
    [AvaloniaFact]
    public async Task ActiveNoticeShowsBannerAndUnreachablePortalShowsEmergencyText()
    {
        await using var harness = await Harness.StartAsync();
        // Waits for text from the stub's active notice.
        await harness.OpenAsync("【公告】本周六");
        harness.Window!.Close();

        harness.Portal.Data.Notice.Active = false;
        var emergency = "【公告】" + harness.Portal.Data.Notice.EmergencyZh;
        // FreePort returns a port nothing then listens on, so portal requests fail while the
        // notices address still points at the live stub.
        Environment.SetEnvironmentVariable("VELRARA_PORTAL", "https://127.0.0.1:" + Harness.FreePort());
        // A stored token makes the client call the portal as soon as the window opens.
        harness.StoreToken("stored");
        await harness.OpenAsync(emergency);
        harness.Window!.Close();

        // Without a token, only the sign-in attempt reaches for the portal, and that too must
        // bring up the emergency text.
        File.Delete(harness.File("session.token"));
        await harness.OpenAsync();
        await harness.SignInAsync(waitFor: emergency);
    }

    [AvaloniaFact]
    public async Task UpdateIsFoundDownloadedVerifiedAndOpened()
    {
        await using var harness = await Harness.StartAsync();
        // A 503 keeps the client from seeing the update at startup; the real answer is swapped in
        // before the manual check.
        harness.Portal.Faults["/api/v1/client-update"] = (503, "");
        await harness.OpenAsync();
        await harness.SignInAsync();
        // The download goes through a listener that holds it until the button has been checked.
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        var update = harness.Portal.UpdateInfo("linux");
        harness.Portal.Faults["/api/v1/client-update"] = (200, JsonSerializer.Serialize(
            update with { Url = $"https://127.0.0.1:{((IPEndPoint)held.LocalEndpoint).Port}{update.Url}" }));
        harness.Click("检查更新");
        await Harness.Until(() => harness.Has("正在下载…"));
        // The half-second pause lets the client settle the button state before it is checked.
        await Task.Delay(500);
        Assert.False(harness.Button("正在下载…").IsEnabled);
        using var client = await held.AcceptTcpClientAsync();
        using var portal = new TcpClient();
        await portal.ConnectAsync(IPAddress.Loopback, new Uri(harness.Portal.Address).Port);
        _ = client.GetStream().CopyToAsync(portal.GetStream());
        _ = portal.GetStream().CopyToAsync(client.GetStream());
        await Harness.Until(() => harness.Has("已打开安装包"));
        // For the linux platform the package is saved as a .deb named with the update version
        // under HOME/Downloads.
        Assert.True(File.Exists(Path.Combine(harness.Home, "Downloads", "VelraRa-1.4.0.deb")));
    }

    [AvaloniaFact]
    public async Task UpdateWithWrongDigestFails()
    {
        await using var harness = await Harness.StartAsync();
        harness.Portal.Faults["/api/v1/client-update"] =
            (200, JsonSerializer.Serialize(harness.Portal.UpdateInfo("linux") with { Sha256 = new string('0', 64) }));
        await harness.OpenAsync();
        await harness.SignInAsync();
        await Harness.Until(() => harness.Has("更新到 1.4.0"));
        harness.Click("更新到 1.4.0");
        await Harness.Until(() => harness.Has("更新失败：更新文件 SHA-256 校验失败。"));
    }
}
