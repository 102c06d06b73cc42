using FENVINIX.Tests.App;

namespace FENVINIX.Tests.ControlApi;

/// <summary>
/// DEVICE_DISCOVERY subscriptions on the started program across a Device reset, which builds a new discovery cache.
/// </summary>
[Collection("Program")]
public sealed class ControlApiHandlerDiscoveryTests(ProgramFixture fixture)
{
    private static async Task ResetDevice(ApiClient client)
    {
        await client.Send("LOCAL_DEVICE_HOST", new { command = "Reset", level = "Device" });
        await client.Push("AT_SubscribeResetChanged", d => d.GetProperty("level").GetString() == "Device" && d.GetProperty("phase").GetString() == "Complete");
    }

    [Fact]
    public async Task DiscoverySubscription_GoesOnWithTheNewCache_AfterDeviceReset()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("LOCAL_DEVICE_HOST", new { command = "SubscribeResetChanged" });
        // The first reset stops the device IO, so nothing is discovered before the subscription's reset.
        await ResetDevice(client);
        await client.Send("DEVICE_DISCOVERY", new { command = "SUBSCRIBE_DISCOVERY" });
        await ResetDevice(client);
        await client.Push("publish", d => d.GetProperty("publishType").GetString() == "DISCOVERY" && d.GetProperty("change").GetString() == "stopped");

        await client.Send("LOCAL_DEVICE_HOST", new { command = "StartDeviceIo" });
        await client.Push("publish", d => d.GetProperty("publishType").GetString() == "DISCOVERY" && d.GetProperty("change").GetString() == "added" &&
            d.GetProperty("guid").GetString() == "amp-1");
    }
}
