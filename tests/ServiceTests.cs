using System.Text.Json;

namespace VelraRa.Tests;

public class ServiceTests
{
    [AvaloniaFact]
    public async Task ActiveNoticeShowsBannerAndUnreachablePortalShowsEmergencyText()
    {
        await using var harness = await Harness.StartAsync();
        await harness.OpenAsync("【公告】本周六");
        harness.Window!.Close();

        harness.Portal.Data.Notice.Active = false;
        var emergency = "【公告】" + harness.Portal.Data.Notice.EmergencyZh;
        Environment.SetEnvironmentVariable("VELRARA_PORTAL", "https://127.0.0.1:" + Harness.FreePort());
        harness.StoreToken("stored");
        await harness.OpenAsync(emergency);
        harness.Window!.Close();

        File.Delete(harness.File("session.token"));
        await harness.OpenAsync();
        await harness.SignInAsync(waitFor: emergency);
    }

    [AvaloniaFact]
    public async Task UpdateIsFoundDownloadedVerifiedAndOpened()
    {
        await using var harness = await Harness.StartAsync();
        harness.Portal.Faults["/api/v1/client-update"] = (503, "");
        await harness.OpenAsync();
        await harness.SignInAsync();
        harness.Portal.Faults.Clear();
        harness.Click("检查更新");
        await Harness.Until(() => harness.Has("已打开安装包"));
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
