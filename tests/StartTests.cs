namespace VelraRa.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task NewWindowWithoutStoredSessionShowsLoginCard()
    {
        await using var harness = await Harness.StartAsync();
        await harness.OpenAsync("登录账户");
    }
}
