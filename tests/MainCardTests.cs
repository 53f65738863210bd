/*
 * Checks the main card after sign-in: subscription gating of the connect button, line and mode
 * choices saved under .seiranlink, the high-speed switch and its balance, and connect and
 * disconnect. The tests use Harness.Grant to set the account state and Portal.Faults to replace
 * portal responses. Core liveness is judged by whether its inbound port accepts connections.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace VelraRa.Tests;

public class MainCardTests
{
    [AvaloniaFact]
    public async Task UnpaidAndExpiredAccountsCannotConnect()
    {
        // No paid seconds, so the account keeps the unpaid state from the stub's data.
        await using var harness = await Harness.SignedInAsync();
        Assert.Equal("● 当前没有有效订阅，请联系客服开通或续费。", harness.Status);
        Assert.False(harness.Button("请联系客服开通或续费").IsEnabled);
        harness.Click("退出登录");

        // An end 60 seconds in the past makes the stub answer active false with a positive end
        // time. The expected button text differs from the never-paid case above.
        harness.Portal.Grant(Harness.Account, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, 0);
        await harness.SignInAsync();
        Assert.False(harness.Button("订阅已到期 / 请联系续费").IsEnabled);
    }

    [AvaloniaFact]
    public async Task LinesAndModeAreChosenAndBuiltInLinesStandInForFailedDirectory()
    {
        await using var harness = await Harness.SignedInAsync();
        // The item count comes from the stub's line directory.
        var lines = harness.Window!.GetLogicalDescendants().OfType<ComboBox>().Single();
        Assert.Equal(4, lines.ItemCount);
        // Changing the selection writes the line code to route.txt at once; the file is read with
        // no wait.
        lines.SelectedIndex = 2;
        Assert.Equal("jp", File.ReadAllText(harness.File("route.txt")));
        harness.Click("全局代理");
        Assert.Equal("global", File.ReadAllText(harness.File("mode.txt")));
        harness.Click("退出登录");

        // A 503 on the directory makes the client fall back to its built-in lines, which number 5
        // and are labelled as a backup.
        harness.Portal.Faults["/api/v1/nodes"] = (503, "");
        await harness.SignInAsync();
        Assert.True(harness.Has("线路（后台暂不可达，显示备用线路）"));
        Assert.Equal(5, harness.Window.GetLogicalDescendants().OfType<ComboBox>().Single().ItemCount);
    }

    [AvaloniaFact]
    public async Task SpeedSwitchShowsBalanceAndNeedsOne()
    {
        // 1610612736 bytes is 1.5 × 1073741824, so the balance shows as 1.50 GiB.
        await using var harness = await Harness.SignedInAsync(paidSeconds: 3600, speedBytes: 1610612736);
        Assert.True(harness.Has("剩余 1.50 GiB"));
        var speed = harness.Window!.GetLogicalDescendants().OfType<ToggleSwitch>().Single();
        speed.IsChecked = true;
        Assert.Equal("on", File.ReadAllText(harness.File("speed.txt")));
        harness.Click("退出登录");

        // An active subscription with a zero balance: the switch is disabled, a forced IsChecked
        // is reverted, and speed.txt records off.
        harness.Portal.Grant(Harness.Account, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600, 0);
        await harness.SignInAsync();
        speed = harness.Window.GetLogicalDescendants().OfType<ToggleSwitch>().Single();
        Assert.False(speed.IsEnabled);
        speed.IsChecked = true;
        Assert.False(speed.IsChecked);
        Assert.Equal("off", File.ReadAllText(harness.File("speed.txt")));
    }

    [AvaloniaFact]
    public async Task ConnectRunsCoreWithChosenConfigAndDisconnectStopsIt()
    {
        await using var harness = await Harness.SignedInAsync(paidSeconds: 3600);
        // Index 2 with global mode gives the Tokyo line in the status. Its server is written into
        // config.json, and the route rules are empty because the stub adds rules only in smart
        // mode.
        harness.Window!.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2;
        harness.Click("全局代理");
        Assert.Equal("● 已连接 · 东京 01", await harness.ConnectAsync());
        using var config = JsonDocument.Parse(File.ReadAllText(harness.File("config.json")));
        Assert.Equal("jp1.lines.velrara.test", config.RootElement.GetProperty("outbounds")[0].GetProperty("server").GetString());
        Assert.Equal(0, config.RootElement.GetProperty("route").GetProperty("rules").GetArrayLength());
        Assert.True(Harness.Listening(harness.CorePort));

        harness.Click("断 开");
        // The status changes as soon as the button is clicked, while the port closes later, hence
        // the Until.
        Assert.Equal("● 未连接", harness.Status);
        await Harness.Until(() => !Harness.Listening(harness.CorePort));
    }

    [AvaloniaFact]
    public async Task ConnectReportsCheckPayloadStartAndSubscriptionFailures()
    {
        await using var harness = await Harness.SignedInAsync(paidSeconds: 3600);
        // Each fault replaces the config body or status: an outbound list the core rejects, an
        // empty object, and a 403. Each gives its own status text.
        harness.Portal.Faults["/api/v1/config"] = (200, """{"outbounds":[{"type":"direct"}]}""");
        Assert.StartsWith("● 配置校验失败：FATAL", await harness.ConnectAsync());
        harness.Portal.Faults["/api/v1/config"] = (200, "{}");
        Assert.Equal("● 服务器返回的配置不完整，请稍后重试。", await harness.ConnectAsync());
        harness.Portal.Faults["/api/v1/config"] = (403, "");
        Assert.Equal("● 当前没有有效订阅，请联系客服开通或续费。", await harness.ConnectAsync());

        harness.Portal.Faults.Clear();
        // Holding the inbound port makes the core fail at start, and its fatal message is shown.
        using var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, harness.CorePort);
        taken.Start();
        Assert.StartsWith("● 核心启动失败：FATAL", await harness.ConnectAsync());
    }

    [AvaloniaFact]
    public async Task AccountMeterDisconnectsWhenSubscriptionEnds()
    {
        // The subscription ends 15 seconds after the grant. The 45-second wait leaves the client
        // time to notice, show the expired button and stop the core.
        await using var harness = await Harness.SignedInAsync(paidSeconds: 15);
        Assert.StartsWith("● 已连接", await harness.ConnectAsync());
        await Harness.Until(() => harness.Has("订阅已到期 / 请联系续费"), seconds: 45);
        await Harness.Until(() => !Harness.Listening(harness.CorePort));
    }
}
