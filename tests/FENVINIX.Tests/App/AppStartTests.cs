using System.Diagnostics;
using System.IO.Compression;

namespace FENVINIX.Tests.App;

/// <summary>
/// The program started the way the README starts it: the MauiHost in a temporary working folder, stopped with
/// SIGTERM (the host treats it as Ctrl+C).
/// </summary>
[Collection("Program")]
public sealed class AppStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-app-").FullName;
    private readonly List<Process> _started = [];

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Start_ReachesReadyWithControlApi_AndStopSavesConfiguration()
    {
        var port = ProgramFixture.FreePort();
        var config = JsonNode.Parse(ConfigurationExtensions.DefaultsRelease).AsObject();
        config["Application"]["Eula"]["Accepted"] = true;
        config["ControlApi"] = new JsonObject { ["Port"] = port };
        File.WriteAllText(Path.Combine(_folder, ConfigurationExtensions.FileConfigApplication), config.ToJsonString());

        var host = Started(ProgramFixture.StartHost(_folder));
        Assert.Equal($"MauiHost: state = Initialized control api = ws://127.0.0.1:{port}/", await ProgramFixture.ReadLine(host, "MauiHost: state"));
        Assert.All(["MyTemplate.json", "MyStorage.json", "MyDescriptor.json"], file => Assert.True(File.Exists(Path.Combine(_folder, file)), file));

        await using (var client = await ApiClient.Connect(port))
        {
            foreach (var command in new[] { "GetLifecycleState", "GetStorageLifecycleState", "GetDeviceLifecycleState", "GetServicesLifecycleState" })
            {
                var reply = await client.Request("LOCAL_DEVICE_HOST", new { command });
                Assert.Equal(200, reply.GetProperty("status").GetInt32());
                Assert.Equal("Initialized", reply.GetProperty("data").GetProperty("value").GetString());
            }
        }

        // A second start while the program runs exits at once, before it touches its working folder.
        var second = Started(ProgramFixture.StartHost(Path.Combine(_folder, "second")));
        await second.WaitForExitAsync(ProgramFixture.Timeout());
        Assert.Equal(0, second.ExitCode);
        Assert.False(File.Exists(Path.Combine(_folder, "second", ConfigurationExtensions.FileConfigApplication)));

        Assert.Equal("MauiHost: state = Uninitialized", await ProgramFixture.Stop(host));
        Assert.Equal(0, host.ExitCode);

        // Saved at Destroying: a first launch of a packaged app withdraws the licence acceptance.
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(_folder, ConfigurationExtensions.FileConfigApplication)));
        Assert.False((bool)saved["Application"]["Eula"]["Accepted"]);
        Assert.Equal(port, (int)saved["ControlApi"]["Port"]);

        // The release logging settings write gzip log files.
        var log = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Logs"), "*-full.log.gz"));
        using var reader = new StreamReader(new GZipStream(File.OpenRead(log), CompressionMode.Decompress));
        Assert.Contains($"Control API : address = 127.0.0.1 port = {port}", reader.ReadToEnd());
    }

    private Process Started(Process process)
    {
        _started.Add(process);
        return process;
    }
}
