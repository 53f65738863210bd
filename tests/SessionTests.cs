/*
 * Covers the session lifecycle. A window with no token shows the login card. Sign-in validates
 * empty fields and a wrong password, then saves the token. A stored token is used if the portal
 * accepts it and deleted if not. Logging out or closing the window stops a running core.
 */
using System.Net.Http.Json;

namespace VelraRa.Tests;

public class SessionTests
{
    [AvaloniaFact]
    public async Task NewWindowWithoutStoredSessionShowsLoginCard()
    {
        await using var harness = await Harness.StartAsync();
        await harness.OpenAsync("登录账户");
    }

    [AvaloniaFact]
    public async Task SignInChecksFieldsAndPasswordAndRemembersToken()
    {
        await using var harness = await Harness.StartAsync();
        await harness.OpenAsync();
        harness.Click("登 录");
        Assert.True(harness.Has("请输入账户和密码。"));
        await harness.SignInAsync("wrong", waitFor: "账户或密码不正确。");
        await harness.SignInAsync();
        Assert.True(harness.Has("标准月付套餐"));
        // The stub's token is 32 random bytes as lowercase hex, hence 64 characters.
        Assert.Equal(64, File.ReadAllText(harness.File("session.token")).Length);
    }

    [AvaloniaFact]
    public async Task StoredTokenIsUsedWhenAcceptedAndDeletedWhenRejected()
    {
        await using var harness = await Harness.StartAsync();
        using var http = new HttpClient();
        // Signing in over plain HTTP yields a token the stub accepts, without going through the
        // window.
        var login = await http.PostAsJsonAsync(harness.Portal.Address + "/api/v1/login",
            new { account = Harness.Account, password = Harness.Password, remember = true });
        harness.StoreToken((await login.Content.ReadFromJsonAsync<Auth>())!.token);
        await harness.OpenAsync("退出登录");
        Assert.False(harness.Has("登录账户"));
        harness.Window!.Close();

        // The stub has no session for this token and answers 401; the client must then delete the
        // file and show the login card.
        harness.StoreToken("rejected");
        await harness.OpenAsync("登录账户");
        Assert.False(File.Exists(harness.File("session.token")));
    }

    [AvaloniaFact]
    public async Task LogOutStopsCoreAndForgetsSession()
    {
        await using var harness = await Harness.SignedInAsync(paidSeconds: 3600);
        Assert.StartsWith("● 已连接", await harness.ConnectAsync());
        harness.Click("退出登录");
        Assert.True(harness.Has("登录账户"));
        // Logging out removes the stored token as well as showing the login card. The port check
        // covers the core stopping afterwards.
        Assert.False(File.Exists(harness.File("session.token")));
        await Harness.Until(() => !Harness.Listening(harness.CorePort));
    }

    [AvaloniaFact]
    public async Task ClosingWindowStopsCore()
    {
        await using var harness = await Harness.SignedInAsync(paidSeconds: 3600);
        Assert.StartsWith("● 已连接", await harness.ConnectAsync());
        // Closing the window alone must stop the core, with no disconnect click.
        harness.Window!.Close();
        await Harness.Until(() => !Harness.Listening(harness.CorePort));
    }
}
