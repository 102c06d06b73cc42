// Stand-ins for the MAUI Essentials platform answers, which plain net10.0 leaves unimplemented: AppInfo,
// FileSystem (the working folder, and the app's package files beside the program), a persistent Preferences
// (so VersionTracking counts launches), DeviceInfo, Battery, and plain console answers for Share, FilePicker
// and the settings UI. Installed through Essentials' internal setters before the app is touched; the main
// thread through DispatcherProvider.SetCurrent.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using FENVINIX.ControlApp;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MauiHost;

/// <summary>
/// Installs plain-machine answers for MAUI Essentials: the dispatcher is set first, then AppInfo,
/// FileSystem, Preferences, DeviceInfo, Battery, Share and FilePicker are each replaced through
/// their internal setters by reflection, with preferences kept in a JSON file in the given folder
/// and the share, picker and settings UI answered on the given console streams.
/// </summary>
public static class Essentials
{
    public static void Install(string folder, MainThreadDispatcher mainThread, TextReader input, TextWriter output)
    {
        DispatcherProvider.SetCurrent(mainThread);
        SetInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo(output));
        SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(folder));
        SetInternal(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(folder, "preferences.json")));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetInternal(typeof(Battery), "SetDefault", new HostBattery());
        SetInternal(typeof(Share), "SetDefault", new HostShare(output));
        SetInternal(typeof(FilePicker), "SetDefault", new HostFilePicker(input, output));
    }

    private static void SetInternal(Type type, string method, object value)
    {
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, [value]);
    }

    /// <summary>The app's identity from its assembly; a packaged app (its package files ship beside it).</summary>
    private sealed class HostAppInfo(TextWriter output) : IAppInfo
    {
        private static readonly AssemblyName App = typeof(MauiProgram).Assembly.GetName();

        public string PackageName => App.Name;
        public string Name => App.Name;
        public string VersionString => App.Version.ToString(3);
        public Version Version => App.Version;
        public string BuildString => App.Version.Revision.ToString();
        public AppTheme RequestedTheme => AppTheme.Unspecified;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        /// <summary>
        /// Only writes a line, unlike MAUI, which opens the app's settings page.
        /// </summary>
        public void ShowSettingsUI() => output.WriteLine("MauiHost: settings UI requested (this machine has none)");
    }

    /// <summary>Cache and app data are the working folder; package files are those shipped beside the program.</summary>
    private sealed class HostFileSystem(string folder) : IFileSystem
    {
        public string CacheDirectory => folder;
        public string AppDataDirectory => folder;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>Preferences kept in a JSON file, one object per shared name, written on each change.</summary>
    private sealed class HostPreferences : IPreferences
    {
        private readonly string _file;
        private readonly JsonObject _root;

        public HostPreferences(string file)
        {
            _file = file;
            _root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
        }

        private JsonObject Shared(string sharedName)
        {
            var name = sharedName ?? string.Empty;
            return _root[name] as JsonObject ?? (JsonObject)(_root[name] = new JsonObject());
        }

        public bool ContainsKey(string key, string sharedName = null)
        {
            lock (_root) return Shared(sharedName).ContainsKey(key);
        }

        public void Remove(string key, string sharedName = null)
        {
            lock (_root)
            {
                Shared(sharedName).Remove(key);
                Save();
            }
        }

        public void Clear(string sharedName = null)
        {
            lock (_root)
            {
                Shared(sharedName).Clear();
                Save();
            }
        }

        public void Set<T>(string key, T value, string sharedName = null)
        {
            lock (_root)
            {
                Shared(sharedName)[key] = JsonSerializer.SerializeToNode(value);
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            lock (_root)
            {
                var node = Shared(sharedName)[key];
                return node == null ? defaultValue : node.Deserialize<T>();
            }
        }

        private void Save() => File.WriteAllText(_file, _root.ToJsonString());
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => string.Empty;
        public string Manufacturer => string.Empty;
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create(RuntimeInformation.OSDescription);
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    /// <summary>A machine on mains power without a battery.</summary>
    private sealed class HostBattery : IBattery
    {
        public double ChargeLevel => 1.0;
        public BatteryState State => BatteryState.NotPresent;
        public BatteryPowerSource PowerSource => BatteryPowerSource.AC;
        public EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;

        /// <summary>
        /// Handlers are dropped, so these events never fire, unlike MAUI, which raises them when
        /// the battery or energy-saver state changes.
        /// </summary>
        public event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged { add { } remove { } }
        public event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged { add { } remove { } }
    }

    /// <summary>Shared items are named on the console.</summary>
    private sealed class HostShare(TextWriter output) : IShare
    {
        public Task RequestAsync(ShareTextRequest request)
        {
            output.WriteLine($"MauiHost: share \"{request.Title}\" = {request.Text ?? request.Uri}");
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareFileRequest request)
        {
            output.WriteLine($"MauiHost: share \"{request.Title}\" = {request.File?.FullPath}");
            return Task.CompletedTask;
        }

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            output.WriteLine($"MauiHost: share \"{request.Title}\" = {string.Join(" ", request.Files.Select(elem => elem.FullPath))}");
            return Task.CompletedTask;
        }
    }

    /// <summary>The picked file's path is read as one line of standard input; an empty line or none cancels.</summary>
    private sealed class HostFilePicker(TextReader input, TextWriter output) : IFilePicker
    {
        public async Task<FileResult> PickAsync(PickOptions options = null) => (await PickMultipleAsync(options)).FirstOrDefault();

        /// <summary>
        /// Only PickerTitle of the options is used: no file type filter applies, and at most one
        /// file comes back, unlike MAUI's picker, which filters by FileTypes and lets several files
        /// be chosen.
        /// </summary>
        public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null) => Task.Run(() =>
        {
            output.WriteLine($"MauiHost: pick a file \"{options?.PickerTitle}\": type its path and Enter (empty line cancels)");
            var line = input.ReadLine()?.Trim();
            return string.IsNullOrEmpty(line) ? [] : (IEnumerable<FileResult>)[new FileResult(Path.GetFullPath(line))];
        });
    }
}
