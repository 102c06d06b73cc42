/*
 * Builds a fresh service provider per test holding a SubscriptionCache and its
 * parameter-subscription support. Action-group rules are then configured from JSON and driven
 * through their ISupportSubscribeParameters methods. Values enter through _cache.Publish under the
 * device assets $.a and $.b and leave through the callbacks given to Subscribe. The cache's asset
 * list shows whether a rule still holds device subscriptions. Rule calls InitializeDependencies
 * before InitializeData.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static FENVINIX.Tests.Devices.DiscoveryCacheDevicesTests;

namespace FENVINIX.Tests.Devices;

/// <summary>
/// The aggregate and exec rules of an action group over the subscription cache that carries device
/// parameters ("$.a", "$.b"), joined as ControlApp joins them (sources go to the cache's support).
/// </summary>
public class ActionGroupTests
{
    readonly SubscriptionCache _cache;
    readonly ServiceProvider _services;

    /// <summary>
    /// The support is given the built provider, so its InitializeDependencies can only run after
    /// BuildServiceProvider.
    /// </summary>
    public ActionGroupTests()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton<SubscriptionCache>();
        services.AddSingleton<SupportSubscribeParametersOnSubscriptionCache>();
        // The interface resolves to the same singleton as the concrete registration, not to a
        // second instance.
        services.AddSingleton<ISupportSubscribeParameters>(provider => provider.GetService<SupportSubscribeParametersOnSubscriptionCache>());
        _services = services.BuildServiceProvider();
        _services.GetService<SupportSubscribeParametersOnSubscriptionCache>().InitializeDependencies(_services);
        _cache = _services.GetService<SubscriptionCache>();
    }

    /// <summary>
    /// For example, Maximum() returns a rule on /Group whose data1 names two sources, already given
    /// the provider and its data.
    /// </summary>
    T Rule<T>(T rule, string json) where T : IActionGroupRule
    {
        rule.InitializeDependencies(_services);
        rule.InitializeData(JsonDocument.Parse(json).RootElement);
        return rule;
    }

    /// <summary>
    /// data1 joins two sources with "|", /Gain on $.a and /Gain on $.b. The test below publishes 1
    /// and 5 and waits for 5 to reach the number subscriber.
    /// </summary>
    ActionGroupRuleAggregate Maximum() =>
        Rule(new ActionGroupRuleAggregate(NullLoggerFactory.Instance), """{ "path": "/Group", "inputRule": "maximum", "data1": "$.a/Gain|$.b/Gain" }""");

    /// <summary>
    /// data1 names the whole devices $.a and $.b, and data2 carries the exec command with its JSON
    /// body escaped inside the string.
    /// </summary>
    ActionGroupRuleExec Exec() =>
        Rule(new ActionGroupRuleExec(NullLoggerFactory.Instance), """{ "path": "/Group", "outputRule": "exec", "data1": "$.a|$.b", "data2": "exec {\"path\": \"/x\", \"command\": \"go\"}" }""");

    /// <summary>
    /// Subscribes under asset $ on path /Group. A missing callback becomes a no-op, so the rule
    /// always has something to call.
    /// </summary>
    static void Subscribe(ISupportSubscribeParameters rule, string subscriber, string format, Action<JsonElement> values = null, Action<string, JsonElement> attributes = null) =>
        rule.SubscribeParameterNonPoll(subscriber, "$", "/Group", format, values ?? (_ => { }), attributes ?? ((_, _) => { }));

    void TheLastOfTwoSubscribersToLeaveReleasesTheDeviceSubscriptions(ISupportSubscribeParameters rule)
    {
        Subscribe(rule, "first", "number");
        Subscribe(rule, "second", "number");

        rule.UnsubscribeParameterNonPoll("first", "$", "/Group", "number");
        rule.UnsubscribeParameterNonPoll("second", "$", "/Group", "number");

        // The check is made only after both subscribers have left, and at that point the cache
        // must list no assets.
        Assert.Empty(_cache.GetAssetsNoLock());
    }

    [Fact]
    public void The_last_of_two_aggregate_subscribers_to_leave_releases_the_device_subscriptions() =>
        TheLastOfTwoSubscribersToLeaveReleasesTheDeviceSubscriptions(Maximum());

    [Fact]
    public void Removing_the_last_subscriber_of_one_format_keeps_the_other_formats_aggregate_whole()
    {
        var rule = Maximum();
        var numbers = new ConcurrentQueue<JsonElement>();
        Subscribe(rule, "numbers", "number", numbers.Enqueue);
        Subscribe(rule, "strings", "string");
        _cache.Publish("$.a", "/Gain", "number", J(1));
        _cache.Publish("$.b", "/Gain", "number", J(5));
        // Seeing 5 after 1 and 5 were published shows the number aggregate is live before the
        // string subscriber is removed.
        WaitFor(() => numbers.Any(value => value.GetDouble() == 5));

        rule.RemoveSubscriberNonPoll("strings");
        _cache.Publish("$.a", "/Gain", "number", J(2));

        // $.b is still 5, so the maximum stays 5. A 2 would mean the number aggregate lost $.b's
        // value when the string subscriber left. The fixed 300 ms pause gives such a value time to
        // appear, since its absence cannot be polled for.
        Thread.Sleep(300);
        Assert.DoesNotContain(numbers, value => value.GetDouble() == 2);
    }

    [Fact]
    public void The_last_of_two_exec_subscribers_to_leave_releases_the_device_subscriptions() =>
        TheLastOfTwoSubscribersToLeaveReleasesTheDeviceSubscriptions(Exec());

    [Fact]
    public void The_first_exec_subscriber_is_told_when_no_device_is_connected()
    {
        var rule = Exec();
        var attributes = new ConcurrentQueue<(string, JsonElement)>();

        Subscribe(rule, "first", "number", attributes: (attribute, value) => attributes.Enqueue((attribute, value)));

        // No device $.a or $.b exists in this cache, so the first subscriber must receive
        // Disconnected with the value true within WaitFor's ten seconds.
        WaitFor(() => attributes.Any(elem => elem.Item1 == "Disconnected" && elem.Item2.ValueKind == JsonValueKind.True));
    }
}
