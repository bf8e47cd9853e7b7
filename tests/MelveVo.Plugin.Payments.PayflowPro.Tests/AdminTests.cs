namespace MelveVo.Plugin.Payments.PayflowPro.Tests;

public class AdminTests
{
    [Fact]
    public async Task Smoke()
    {
        using var store = new StoreHost();
        var page = await store.ConfigureAsync();
        Assert.Contains("The plugin has been saved.", page);
    }
}
