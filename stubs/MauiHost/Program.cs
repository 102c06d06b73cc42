// Stand-in for the MAUI platform start (the platform head that MAUI's own platforms provide), which this
// machine has no workload for. It does the platform's part and no more: gives MAUI Essentials their platform
// answers (Essentials.cs), calls MauiProgram.CreateMauiApp(), creates the first window from the app, raises
// Created and Activated, runs the main thread, opens and closes further windows when the app asks
// (HeadlessApplicationHandler.cs), and raises Deactivated and Destroying on Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using FENVINIX.ControlApp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MauiHost;

public static class Program
{
    /// <summary>
    /// Usage: MauiHost [working folder]; the folder defaults to the current one and is created if missing.
    /// </summary>
    public static int Main(string[] args)
    {
        var folder = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        Directory.CreateDirectory(folder);

        var mainThread = new MainThreadDispatcher();
        using var stop = new CancellationTokenSource();
        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        // Everything the app asks the platform for must be in place before MauiProgram is touched.
        Essentials.Install(folder, mainThread, Console.In, Console.Out);
        Console.WriteLine($"MauiHost: working folder = {folder}");

        var mauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(mauiApp.Services);
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        var handler = new HeadlessApplicationHandler();
        handler.SetMauiContext(context);
        application.Handler = handler;

        handler.Open(application.CreateWindow(new ActivationState(context)));

        var controlApp = mauiApp.Services.GetService<ControlApp>();
        Console.WriteLine($"MauiHost: state = {controlApp?.LifecycleState} control api = ws://127.0.0.1:{controlApp?.ControlApiPort}/");
        Console.WriteLine("MauiHost: running, Ctrl+C stops");

        mainThread.Run(stop.Token);

        Console.WriteLine("MauiHost: stopping");
        // The windows close newest first, so the app's first window is the last to go.
        foreach (var elem in application.Windows.Reverse().ToList())
        {
            handler.Close(elem);
        }
        Console.WriteLine($"MauiHost: state = {controlApp?.LifecycleState}");
        return 0;
    }
}
