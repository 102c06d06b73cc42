/*
 * Static helpers that connect the native library's diagnostics to .NET logging and configuration.
 * SetLogger chooses a native log level and a sink that forwards native output to an ILogger.
 * IsDumpTraffic reads a boolean flag from configuration. Version asks native code for its version
 * record as JSON, and LogVersion writes its fields at Debug level.
 */
using FENVINIX.Foundation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LogLevel = FENVINIX.Foundation.LogLevel;

namespace FENVINIX.HControl;

public static class HControlExtensions
{
    /// <summary>
    /// Picks the most verbose level the logger has enabled. For example, with only Warning enabled,
    /// native output goes at Warning to logger.Warning(). With no level enabled, forwarding
    /// is off and the sink is null.
    /// </summary>
    public static void SetLogger(ILogger logger)
    {
        if (logger.Debug() != null)
        {
            Logger.Level = LogLevel.Debug;
            // Each sink decodes the raw native bytes as UTF-8 and checks the level again at write
            // time, so output is dropped if that level is later disabled on the logger.
            Logger.WriteToExternal = data => logger.Debug()?.Invoke(Encoding.UTF8.GetString(data));
        }
        else if (logger.Information() != null)
        {
            Logger.Level = LogLevel.Info;
            Logger.WriteToExternal = data => logger.Information()?.Invoke(Encoding.UTF8.GetString(data));
        }
        else if (logger.Warning() != null)
        {
            Logger.Level = LogLevel.Warning;
            Logger.WriteToExternal = data => logger.Warning()?.Invoke(Encoding.UTF8.GetString(data));
        }
        else if (logger.Error() != null)
        {
            Logger.Level = LogLevel.Error;
            Logger.WriteToExternal = data => logger.Error()?.Invoke(Encoding.UTF8.GetString(data));
        }
        else
        {
            Logger.Level = LogLevel.Silent;
            Logger.WriteToExternal = null;
        }
    }
    /// <summary>
    /// A null configuration, a missing key or text that bool.TryParse rejects (for example "yes" or
    /// "1") all yield false; "true" or "FALSE" parse in any letter case.
    /// </summary>
    public static bool IsDumpTraffic(this IConfiguration configuration)
    {
        if (configuration == null) return false;
        if (bool.TryParse(configuration["HControl.Flags:DumpTraffic"], out bool value)) return value;
        return false;
    }
    /// <summary>
    /// Version is called before any level check, so the native query runs even when Debug is
    /// disabled and every line below is skipped.
    /// </summary>
    public static void LogVersion(ILogger logger)
    {
        VersionInfo? info = Version();
        logger.Debug()?.Invoke($"HControl >> Version String = {info.VersionString}");
        logger.Debug()?.Invoke($"HControl >> Major = {info.Major} Minor = {info.Minor} Patch = {info.Patch} Build = {info.Build}");
        logger.Debug()?.Invoke($"HControl >> Build Date = {info.BuildDate} Time = {info.BuildTime}");
        logger.Debug()?.Invoke($"HControl >> Build User = {info.BuildUser}");
        logger.Debug()?.Invoke($"HControl >> Git Branch = {info.GitBranch} Git Revision = {info.GitRevision}");
    }
    /// <summary>
    /// The native call hands its result to a callback as a UTF-8 JSON buffer; the lambda parses it
    /// as an object, converts it and stores it in the captured local, which is returned only after
    /// a zero code. No logging callback is passed.
    /// </summary>
    public static unsafe VersionInfo Version()
    {
        VersionInfo? info = default;
        int code = Interop.utils_version_info(
            (data, length) => info = VersionInfoJson.FromJson(JsonNode.Parse(new ReadOnlySpan<byte>(data, (int)length))!.AsObject()),
            null);
        if (code != 0)
        {
            throw new Exception($"HControl interoperability error : {code}");
        }
        return info;
    }
}
