// Stand-in for the vendor's licence check of the plugin. No licence server can be had here: the check always refuses,
// it never registers the plugin, and nothing passes it.
namespace MelveVo.Plugin.Payments.PayflowPro;

public class TestDataPlugin
{
    public bool IsRegisted { get; private set; }

    public bool IsExpired { get; private set; }

    public string StoreUrl { get; private set; } = string.Empty;

    /// <summary>Asks the licence server again: there is none, so the licence is refused</summary>
    public Task RefreshRegisterAsync()
    {
        IsRegisted = false;
        IsExpired = true;
        return Task.CompletedTask;
    }
}
