/*
 * Wires the subscription cache, its support behind a SupportSubscribeParametersQueue, and
 * SubscribeParametersNotify, then starts the active page on two files. The storage file's Active
 * Page parameter names Main, and the bindings file binds Main to Amp /Gain. A second client
 * subscribes the same parameter before the page is torn down and unsubscribes afterwards. The
 * cache therefore stays non-empty until a later pass releases the page's subscription. Each test
 * instance gets its own temporary folder, which Dispose deletes.
 */
using FENVINIX.HControl;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FENVINIX.Tests.Devices;

/// <summary>
/// The active page's feeds over the subscription caches and a local storage, joined as ControlApp
/// joins them (subscriptions go through the queue to the cache's support).
/// </summary>
public class ActivePageTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-page-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void A_page_still_in_use_at_teardown_is_released_by_the_retry_once_it_is_free()
    {
        File.WriteAllText(Path.Combine(_folder, "MyStorage.json"), """
            { "Control": { ".kind": "obj", "Panel": { ".kind": "obj",
                "Active Page": { ".kind": "param", ".type": "string", ".access": "rw", ".default": "Main" } } } }
            """);
        File.WriteAllText(Path.Combine(_folder, "panel_bindings.json"), """
            { "pages": [ { "name": "Main", "bindings": [ { "asset": "Amp", "path": "/Gain", "format": "number" } ] } ] }
            """);
        // ISupportSubscribeParameters resolves to the queue, so subscriptions reach the cache's
        // support only through the handler set below.
        var services = new ServiceCollection().AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance)
            .AddSingleton<SubscriptionCache>().AddSingleton<SubscriptionCachePoll>()
            .AddSingleton<SubscribeParametersNotifyActivePage>().AddSingleton<SupportSubscribeParametersOnSubscriptionCache>()
            .AddSingleton<SupportSubscribeParametersQueue>().AddSingleton<SubscribeParametersNotify>()
            .AddSingleton<ISupportSubscribeParameters>(provider => provider.GetService<SupportSubscribeParametersQueue>())
            .BuildServiceProvider();
        services.GetService<SupportSubscribeParametersOnSubscriptionCache>().InitializeDependencies(services);
        services.GetService<SubscribeParametersNotify>().InitializeDependencies(services);
        // The queue has a single handler, the cache support, which must be set before the page
        // starts subscribing.
        services.GetService<SupportSubscribeParametersQueue>().SetHandlers([services.GetService<SupportSubscribeParametersOnSubscriptionCache>()]);
        var page = services.GetService<SubscribeParametersNotifyActivePage>();
        page.InitializeDependencies(services);
        // The storage is disposed at the end of the test, after the page has been torn down.
        using var storage = new JsonModel(Path.Combine(_folder, "MyStorage.json"), null);
        // The page reads the current page name from this storage path and its bindings from the
        // file; page Main maps to asset Amp, path /Gain, format number.
        page.InitializeData(storage, "/Control/Panel/Active Page", Path.Combine(_folder, "panel_bindings.json"));
        page.Start();

        // Another client shares the page's parameter, so the teardown pass is refused for the page.
        var notify = services.GetService<SubscribeParametersNotify>();
        // The same asset, path and format as the page's binding, so this client and the page share
        // one parameter.
        notify.SubscribeParameterNonPoll(new SubscribeInfo("client", "Amp", "/Gain", "number", _ => { }, (_, _) => { }));
        page.UninitializeData();
        notify.UnsubscribeParameterNonPoll(new UnsubscribeInfo("client", "Amp", "/Gain", "number"));

        var cache = services.GetService<SubscriptionCache>();
        // Checked right after the client leaves, when the page's subscription must still be in the
        // cache.
        Assert.False(cache.IsEmpty());
        // The retry pass, 3 s later, releases the page's subscription.
        DiscoveryCacheDevicesTests.WaitFor(cache.IsEmpty);
    }
}
