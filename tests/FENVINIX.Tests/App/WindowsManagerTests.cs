namespace FENVINIX.Tests.App;

/// <summary>
/// WINDOWS_MANAGER on the started program, beside the cases in Jobs/HostTests.cs.
/// </summary>
[Collection("Program")]
public sealed class WindowsManagerTests(ProgramFixture fixture)
{
    [Fact]
    public async Task Create_ForAViewThatHasAWindow_KeepsTheOneWindow_AndTheProgramRunning()
    {
        await using var client = await ApiClient.Connect(fixture.Port);
        await client.Send("WINDOWS_MANAGER", new { command = "Subscribe" });

        bool Is(JsonElement d, string type) => d.GetProperty("view").GetString() == "windows-twice" && d.GetProperty("type").GetString() == type;
        await client.Send("WINDOWS_MANAGER", new { command = "Create", view = "windows-twice" });
        await client.Push("AT_Subscribe", d => Is(d, "created"));
        // A second click on open: the main thread runs the requests in order, so the close comes after it.
        await client.Send("WINDOWS_MANAGER", new { command = "Create", view = "windows-twice" });
        await client.Send("WINDOWS_MANAGER", new { command = "Close", view = "windows-twice" });
        await client.Push("AT_Subscribe", d => Is(d, "closed"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.Push("AT_Subscribe", d => Is(d, "created"), seconds: 1));
    }
}
