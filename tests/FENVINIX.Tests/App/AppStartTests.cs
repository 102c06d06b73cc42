using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;

namespace FENVINIX.Tests.App;

/// <summary>
/// The program started the way the README starts it: the MauiHost in a temporary working folder, stopped with
/// SIGTERM (the host treats it as Ctrl+C).
/// </summary>
public sealed class AppStartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("fenvinix-app-").FullName;
    private readonly List<Process> _started = [];

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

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
        var port = FreePort();
        var config = JsonNode.Parse(ConfigurationExtensions.DefaultsRelease).AsObject();
        config["Application"]["Eula"]["Accepted"] = true;
        config["ControlApi"] = new JsonObject { ["Port"] = port };
        File.WriteAllText(Path.Combine(_folder, ConfigurationExtensions.FileConfigApplication), config.ToJsonString());

        var host = StartHost(_folder);
        Assert.Equal($"MauiHost: state = Initialized control api = ws://127.0.0.1:{port}/", await ReadLine(host, "MauiHost: state"));
        Assert.All(["MyTemplate.json", "MyStorage.json", "MyDescriptor.json"], file => Assert.True(File.Exists(Path.Combine(_folder, file)), file));

        using (var client = new ClientWebSocket())
        {
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), Timeout());
            Assert.True((await Receive(client)).TryGetProperty("connectionId", out _));
            foreach (var command in new[] { "GetLifecycleState", "GetStorageLifecycleState", "GetDeviceLifecycleState", "GetServicesLifecycleState" })
            {
                var request = $$$"""{"connectionId":"c","topic":"LOCAL_DEVICE_HOST","commandId":"{{{command}}}","data":{"command":"{{{command}}}"}}""";
                await client.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, Timeout());
                var reply = await Receive(client);
                Assert.Equal(200, reply.GetProperty("status").GetInt32());
                Assert.Equal("Initialized", reply.GetProperty("data").GetProperty("value").GetString());
            }
        }

        // A second start while the program runs exits at once, before it touches its working folder.
        var second = StartHost(Path.Combine(_folder, "second"));
        await second.WaitForExitAsync(Timeout());
        Assert.Equal(0, second.ExitCode);
        Assert.False(File.Exists(Path.Combine(_folder, "second", ConfigurationExtensions.FileConfigApplication)));

        Assert.Equal(0, kill(host.Id, 15));
        Assert.Equal("MauiHost: state = Uninitialized", await ReadLine(host, "MauiHost: state"));
        await host.WaitForExitAsync(Timeout());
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

    private Process StartHost(string folder)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MauiHost.dll"));
        info.ArgumentList.Add(folder);
        var process = Process.Start(info);
        _started.Add(process);
        return process;
    }

    private static async Task<string> ReadLine(Process process, string prefix)
    {
        string line;
        while ((line = await process.StandardOutput.ReadLineAsync(Timeout())) != null && !line.StartsWith(prefix)) { }
        return line;
    }

    private static async Task<JsonElement> Receive(ClientWebSocket client)
    {
        var buffer = new byte[65536];
        var result = await client.ReceiveAsync(buffer, Timeout());
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
}
