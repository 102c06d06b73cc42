/*
 * Static helpers for a MAUI app's startup and file setup. They build a version string, write a
 * long list of runtime, device, version-tracking and battery values to a logger, pick and set the
 * process working directory, and copy packaged assets to disk. Asset copying splits by platform:
 * on Windows an asset is a plain file under AppContext.BaseDirectory copied with File.Copy, and on
 * other platforms it is read from the app package through FileSystem. CopyWindowsAssetsDirectory
 * walks a folder tree and hands each file to CopyWindowsAsset. The methods keep no state between
 * calls.
 */
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FENVINIX.Maui
{
    /// <summary>
    /// Provides utility functions for working with MAUI applications and platform-specific resources.
    /// </summary>
    /// <remarks>The MauiExtensions class offers a collection of static helper methods to simplify common
    /// operations in MAUI projects, such as logging application information, copying packaged assets and
    /// accessing platform-specific utilities.</remarks>
    public static class MauiExtensions
    {
        public static string GetVersionString()
        {
            var result = AppInfo.Current.VersionString;
            if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
            {
                result += $".{AppInfo.Current.BuildString}";
            }
            return result;
        }

        /// <summary>
        /// Writes one Debug line per value, each prefixed with the API it came from. When
        /// logger.Debug() gives null, the ?. skips the call and its interpolated argument is never
        /// evaluated, so none of these property reads happen while debug output is off.
        /// </summary>
        public static void LogAppInfo(this ILogger logger)
        {
            logger.Debug()?.Invoke($"TimeZoneInfo >> Id = {TimeZoneInfo.Local.Id} DisplayName = {TimeZoneInfo.Local.DisplayName}");
            logger.Debug()?.Invoke($"AppDomain >> FriendlyName = {AppDomain.CurrentDomain.FriendlyName}");
            logger.Debug()?.Invoke($"AppDomain >> BaseDirectory = {AppDomain.CurrentDomain.BaseDirectory}");
            logger.Debug()?.Invoke($"AppDomain >> DynamicDirectory = {AppDomain.CurrentDomain.DynamicDirectory}");
            logger.Debug()?.Invoke($"AppDomain >> IsFullyTrusted = {AppDomain.CurrentDomain.IsFullyTrusted}");
            logger.Debug()?.Invoke($"AppDomain >> IsHomogenous = {AppDomain.CurrentDomain.IsHomogenous}");
            logger.Debug()?.Invoke($"AppDomain >> SetupInformation.ApplicationBase = {AppDomain.CurrentDomain.SetupInformation.ApplicationBase}");
            logger.Debug()?.Invoke($"AppDomain >> SetupInformation.TargetFrameworkName = {AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName}");
            logger.Debug()?.Invoke($"AppContext >> BaseDirectory = {AppContext.BaseDirectory}");
            logger.Debug()?.Invoke($"AppContext >> TargetFramework = {AppContext.TargetFrameworkName}");
            logger.Debug()?.Invoke($"Environment >> OS = {Environment.OSVersion.VersionString}");
            logger.Debug()?.Invoke($"Environment >> Is64BitOperatingSystem = {Environment.Is64BitOperatingSystem}");
            logger.Debug()?.Invoke($"Environment >> UserName = {Environment.UserName}");
            logger.Debug()?.Invoke($"Environment >> UserDomainName = {Environment.UserDomainName}");
            logger.Debug()?.Invoke($"Environment >> MachineName = {Environment.MachineName}");
            logger.Debug()?.Invoke($"Environment >> ProcessorCount = {Environment.ProcessorCount}");
            logger.Debug()?.Invoke($"Environment >> CommandLine = {Environment.CommandLine}");
            logger.Debug()?.Invoke($"Environment >> ProcessPath = {Environment.ProcessPath}");
            logger.Debug()?.Invoke($"Environment >> Is64BitProcess = {Environment.Is64BitProcess}");
            logger.Debug()?.Invoke($"Environment >> SystemDirectory = {Environment.SystemDirectory}");
            logger.Debug()?.Invoke($"Environment >> CurrentDirectory = {Environment.CurrentDirectory}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsWindows = {OperatingSystem.IsWindows()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsAndroid = {OperatingSystem.IsAndroid()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsIOS = {OperatingSystem.IsIOS()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsMacCatalyst = {OperatingSystem.IsMacCatalyst()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsMacOS = {OperatingSystem.IsMacOS()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsTvOS = {OperatingSystem.IsTvOS()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsWatchOS = {OperatingSystem.IsWatchOS()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsLinux = {OperatingSystem.IsLinux()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsFreeBSD = {OperatingSystem.IsFreeBSD()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsBrowser = {OperatingSystem.IsBrowser()}");
            logger.Debug()?.Invoke($"OperatingSystem >> IsWasi = {OperatingSystem.IsWasi()}");
            logger.Debug()?.Invoke($"AppInfo >> Name = {AppInfo.Current.Name}");
            logger.Debug()?.Invoke($"AppInfo >> PackageName = {AppInfo.Current.PackageName}");
            logger.Debug()?.Invoke($"AppInfo >> Version = {AppInfo.Current.Version}");
            logger.Debug()?.Invoke($"AppInfo >> VersionString = {AppInfo.Current.VersionString}");
            logger.Debug()?.Invoke($"AppInfo >> BuildString = {AppInfo.Current.BuildString}");
            logger.Debug()?.Invoke($"AppInfo >> RequestedTheme = {AppInfo.Current.RequestedTheme}");
            logger.Debug()?.Invoke($"AppInfo >> PackagingModel = {AppInfo.Current.PackagingModel}");
            logger.Debug()?.Invoke($"AppInfo >> RequestedLayoutDirection = {AppInfo.Current.RequestedLayoutDirection}");
            logger.Debug()?.Invoke($"VersionTracking >> IsFirstLaunchEver = {VersionTracking.Default.IsFirstLaunchEver}");
            logger.Debug()?.Invoke($"VersionTracking >> CurrentVersion = {VersionTracking.Default.CurrentVersion}");
            logger.Debug()?.Invoke($"VersionTracking >> IsFirstLaunchForCurrentVersion = {VersionTracking.Default.IsFirstLaunchForCurrentVersion}");
            logger.Debug()?.Invoke($"VersionTracking >> PreviousVersion = {VersionTracking.Default.PreviousVersion}");
            logger.Debug()?.Invoke($"VersionTracking >> FirstInstalledVersion = {VersionTracking.Default.FirstInstalledVersion}");
            // The version and build histories are joined with commas so each fits on one line; an
            // empty history logs an empty value.
            logger.Debug()?.Invoke($"VersionTracking >> VersionHistory = {string.Join(',', VersionTracking.Default.VersionHistory)}");
            logger.Debug()?.Invoke($"VersionTracking >> CurrentBuild = {VersionTracking.Default.CurrentBuild}");
            logger.Debug()?.Invoke($"VersionTracking >> IsFirstLaunchForCurrentBuild = {VersionTracking.Default.IsFirstLaunchForCurrentBuild}");
            logger.Debug()?.Invoke($"VersionTracking >> PreviousBuild = {VersionTracking.Default.PreviousBuild}");
            logger.Debug()?.Invoke($"VersionTracking >> FirstInstalledBuild = {VersionTracking.Default.FirstInstalledBuild}");
            logger.Debug()?.Invoke($"VersionTracking >> BuildHistory = {string.Join(',', VersionTracking.Default.BuildHistory)}");
            logger.Debug()?.Invoke($"FileSystem >> AppData = {FileSystem.Current.AppDataDirectory}");
            logger.Debug()?.Invoke($"FileSystem >> Cache = {FileSystem.Current.CacheDirectory}");
            logger.Debug()?.Invoke($"DeviceInfo >> DeviceType = {DeviceInfo.Current.DeviceType}");
            logger.Debug()?.Invoke($"DeviceInfo >> Idiom = {DeviceInfo.Current.Idiom}");
            logger.Debug()?.Invoke($"DeviceInfo >> Manufacturer = {DeviceInfo.Current.Manufacturer}");
            logger.Debug()?.Invoke($"DeviceInfo >> Model = {DeviceInfo.Current.Model}");
            logger.Debug()?.Invoke($"DeviceInfo >> Name = {DeviceInfo.Current.Name}");
            logger.Debug()?.Invoke($"DeviceInfo >> Platform = {DeviceInfo.Current.Platform}");
            logger.Debug()?.Invoke($"DeviceInfo >> Version = {DeviceInfo.Current.Version}");
            logger.Debug()?.Invoke($"DeviceInfo >> VersionString = {DeviceInfo.Current.VersionString}");
            // Battery values are read once, at the moment of the call, so the log shows a single
            // snapshot.
            logger.Debug()?.Invoke($"Battery >> ChargeLevel = {Battery.Default.ChargeLevel}");
            logger.Debug()?.Invoke($"Battery >> EnergySaverStatus = {Battery.Default.EnergySaverStatus}");
            logger.Debug()?.Invoke($"Battery >> PowerSource = {Battery.Default.PowerSource}");
            logger.Debug()?.Invoke($"Battery >> State = {Battery.Default.State}");
        }

        /// <summary>
        /// Returns null, so SetCurrentDirectory moves on to the cache directory whenever no usable
        /// directory is passed in.
        /// </summary>
        public static string? GetUserDataDirectory()
        {
            return null;
        }

        /// <summary>
        /// Picks the working directory in this order: the given directory if it is non-blank and
        /// can be created, then GetUserDataDirectory, then FileSystem.Current.CacheDirectory. For
        /// example, passing "logs" creates that folder relative to the current directory and
        /// switches to it. If creating it throws, the value is cleared and the fallback chain runs
        /// instead.
        /// </summary>
        public static void SetCurrentDirectory(string? directory = null)
        {
            if (!string.IsNullOrWhiteSpace(directory))
            {
                try
                {
                    // CreateDirectory does nothing for a folder that already exists, so an
                    // existing directory passes this step unchanged.
                    Directory.CreateDirectory(directory);
                }
                catch
                {
                    // Any exception is swallowed here and replaced by an empty value, so the blank
                    // checks below choose a fallback instead of failing.
                    directory = string.Empty;
                }
            }
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = GetUserDataDirectory();
            }
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = FileSystem.Current.CacheDirectory;
            }
            // Only the caller's own directory is created above; the fallback values are used
            // exactly as returned.
            Directory.SetCurrentDirectory(directory);
        }

        /// <summary>
        /// Returns true only when a copy happened. It returns false if the target exists and
        /// overwrite is off, or if the asset cannot be found. The Windows branch repeats the steps
        /// of CopyWindowsAsset, and other platforms read the asset from the app package.
        /// </summary>
        public static async Task<bool> CopyAssetAsync(string asset, string file, bool overwrite, ILogger logger)
        {
            logger.Debug()?.Invoke($"asset = {asset} file = {file} overwrite = {overwrite}");
            if (File.Exists(file) && !overwrite)
            {
                return false;
            }
            if (OperatingSystem.IsWindows())
            {
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, asset)))
                {
                    return false;
                }
                // overwrite is passed on, so File.Copy replaces an existing target only in the
                // case the early check already allowed.
                File.Copy(Path.Combine(AppContext.BaseDirectory, asset), file, overwrite);
                return true;
            }
            else
            {
                // On non-Windows platforms the asset name is looked up inside the app package
                // rather than on disk.
                if (!await FileSystem.Current.AppPackageFileExistsAsync(asset).ConfigureAwait(false))
                {
                    return false;
                }
                // FileMode.Create truncates an existing target, which is how overwrite takes
                // effect on this path. Both streams are disposed when the block ends, also when
                // the copy throws.
                using (Stream stream = await FileSystem.Current.OpenAppPackageFileAsync(asset).ConfigureAwait(false))
                using (Stream writer = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // The byte copy itself runs synchronously; only the package lookup and open
                    // are awaited.
                    stream.CopyTo(writer);
                    return true;
                }
            }
        }

        /// <summary>
        /// Synchronous counterpart of the Windows branch of CopyAssetAsync, with overwrite
        /// defaulting to false. A rooted asset path makes Path.Combine return it unchanged, which
        /// is how CopyWindowsAssetsDirectory can pass full source paths.
        /// </summary>
        public static bool CopyWindowsAsset(string asset, string file, bool overwrite = false)
        {
            if (File.Exists(file) && !overwrite)
            {
                return false;
            }
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, asset)))
            {
                return false;
            }
            File.Copy(Path.Combine(AppContext.BaseDirectory, asset), file, overwrite);
            return true;
        }

        /// <summary>
        /// Recursively mirrors the source tree into the destination, creating folders as needed. A
        /// missing source does nothing, and files that already exist are left untouched because
        /// overwrite defaults to false. A relative source is resolved against
        /// AppContext.BaseDirectory, as CopyWindowsAsset resolves its asset.
        /// </summary>
        public static void CopyWindowsAssetsDirectory(string source, string destination)
        {
            // AppContext.BaseDirectory is an absolute path, so source is rooted after this line.
            // In recursive calls the child path is already rooted, and Path.Combine returns it
            // unchanged.
            source = Path.Combine(AppContext.BaseDirectory, source);
            if (!Directory.Exists(source))
            {
                return;
            }
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                // GetRelativePath yields only the child folder's name. For example, source
                // C:\app\assets with child C:\app\assets\img gives img, so the destination tree
                // mirrors the source tree level by level.
                CopyWindowsAssetsDirectory(directory, Path.Combine(destination, Path.GetRelativePath(source, directory)));
            }
            foreach (var file in Directory.GetFiles(source))
            {
                // Files come from Directory.GetFiles, so they keep the source's rooted form and
                // Path.Combine uses them as-is.
                CopyWindowsAsset(file, Path.Combine(destination, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Compares DeviceInfo.Manufacturer with two fixed names, ignoring case. Any other
        /// manufacturer, including an empty one, gives false.
        /// </summary>
        public static bool IsVaria()
        {
            return string.Equals(DeviceInfo.Manufacturer, "CALLABEX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(DeviceInfo.Manufacturer, "RALRAREX", StringComparison.OrdinalIgnoreCase);
        }
    }
}
