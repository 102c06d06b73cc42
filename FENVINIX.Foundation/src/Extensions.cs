/*
 * Sets up network listeners on a local device's driver, provides logging helpers and log-level
 * configuration, and keeps a loopback TCP connection for probing. Listener setup runs from
 * AddListenersRedundant or AddListenersNonRedundant down through layered TryAddListener overloads.
 * Those try a list of preferred ports first, then up to five ports chosen by the system through
 * NetworkExtensions, and check the driver's Listeners list before and after each add.
 * LoggingExtensions supplies nullable log delegates used everywhere here, plus a wrapper logger
 * and factory whose minimum level per category comes from the configuration's Logging section via
 * Select and IsBetter. It also holds default configuration texts and reads and writes levels in
 * JSON files. NetworkProbe must be initialized before Test reports anything other than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FENVINIX.Foundation;

/// <summary>
/// Every TryAddListener overload reports success as the port that is now listening, or null when no
/// port could be used.
/// </summary>
public static class LocalDeviceExtensions
{
    /// <summary>
    /// For each of primary and secondary, looks up the interface whose Ip4 exactly equals it, then
    /// tries the two DeviceDefinitions ports and then a system-chosen port on that address. The
    /// driver is given whichever networks got a port. A network that failed is passed as
    /// string.Empty with port 0, and if both failed all listeners are removed. Example: primary
    /// matched and got the second listed port, but no interface matched secondary, so the call is
    /// UseNetworks(primary, that port, string.Empty, 0).
    /// </summary>
    public static void AddListenersRedundant(this ILocalDevice localDevice, string primary, string secondary,
        InterfaceInfo[] interfaces, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"Start : primary = {primary} secondary = {secondary} interfaces = {interfaces.Length} listeners = {string.Join(", ", localDevice.Driver.Listeners)}");

        // string.Equals here is ordinal and case-sensitive. With no match, primaryInterface is
        // null, TryParse gets null and fails, and portPrimary stays null.
        var primaryInterface = interfaces.FirstOrDefault(elem => string.Equals(elem.Ip4, primary));

        int? portPrimary = null;
        if (IPAddress.TryParse(primaryInterface?.Ip4, out IPAddress? ip))
        {
            // Passing true lets the call fall back to a system-chosen port when both listed ports
            // are unavailable.
            portPrimary = localDevice.TryAddListener(ip, [ DeviceDefinitions.HControlPort, DeviceDefinitions.HControlPortAlt ], true, logger);
        }

        logger.Debug()?.Invoke($"Primary : primary = {primary} interface = {primaryInterface?.Ip4} port = {portPrimary} listeners = {string.Join(", ", localDevice.Driver.Listeners)}");

        var secondaryInterface = interfaces.FirstOrDefault(elem => string.Equals(elem.Ip4, secondary));

        int? portSecondary = null;
        // Reuses the ip variable from the primary step; TryParse overwrites it.
        if (IPAddress.TryParse(secondaryInterface?.Ip4, out ip))
        {
            portSecondary = localDevice.TryAddListener(ip, [ DeviceDefinitions.HControlPort, DeviceDefinitions.HControlPortAlt ], true, logger);
        }

        logger.Debug()?.Invoke($"Secondary : secondary = {secondary} interface = {secondaryInterface?.Ip4} port = {portSecondary} listeners = {string.Join(", ", localDevice.Driver.Listeners)}");

        if (portPrimary.HasValue && portSecondary.HasValue)
        {
            localDevice.Driver.UseNetworks(primary, portPrimary.Value, secondary, portSecondary.Value);
        }
        else if (portPrimary.HasValue && !portSecondary.HasValue)
        {
            localDevice.Driver.UseNetworks(primary, portPrimary.Value, string.Empty, 0);
        }
        else if (!portPrimary.HasValue && portSecondary.HasValue)
        {
            localDevice.Driver.UseNetworks(string.Empty, 0, secondary, portSecondary.Value);
        }
        else
        {
            // Reached only when neither network ended up with a port.
            localDevice.Driver.RemoveAllListeners();
        }

        logger.Debug()?.Invoke($"Finish : listeners = {string.Join(", ", localDevice.Driver.Listeners)}");
    }

    /// <summary>
    /// Listens on every address (a null ip), trying the two DeviceDefinitions ports and then a
    /// system-chosen port. The port is handed to the discovery service as its reply port only when
    /// it differs from the first listed port. On failure, or when the first listed port was
    /// obtained, ReplyPort keeps its existing value.
    /// </summary>
    public static void AddListenersNonRedundant(this ILocalDevice localDevice, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"Start");

        var port = localDevice.TryAddListener(null, [ DeviceDefinitions.HControlPort, DeviceDefinitions.HControlPortAlt ], true, logger);

        if (port.HasValue)
        {
            logger.Debug()?.Invoke($"Successfully added listener on port = {port}");
        }
        else
        {
            logger.Debug()?.Invoke($"Error adding listener");
        }

        if (port.HasValue && port != DeviceDefinitions.HControlPort)
        {
            localDevice.DiscoveryService.ReplyPort = (ushort) port.Value;
        }

        logger.Debug()?.Invoke($"Finish : listeners = {string.Join(", ", localDevice.Driver.Listeners)}");
    }

    /// <summary>
    /// Tries the given ports in order. If none works and useSystemPort is true, it then tries up to
    /// five system-chosen ports. With ports null or empty and useSystemPort false, it returns null
    /// without adding anything.
    /// </summary>
    public static int? TryAddListener(this ILocalDevice localDevice, IPAddress? ip = null, int[]? ports = null,
        bool useSystemPort = true, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"ip = {ip} ports = {(ports is null ? string.Empty : string.Join(", ", ports))} useSystemPort = {useSystemPort}");

        int? port = localDevice.Driver.TryAddListener(ip, ports, logger);

        if (port == null && useSystemPort)
        {
            port = localDevice.Driver.TryAddListener(ip, logger);
        }

        return port;
    }

    /// <summary>
    /// Returns the first port in the array that ends up listening. Later ports are not tried once
    /// one succeeds. A null or empty array gives null at once.
    /// </summary>
    public static int? TryAddListener(this IDriver driver, IPAddress? ip, int[]? ports, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"ip = {ip} ports = {(ports is null ? string.Empty : string.Join(", ", ports))}");

        if (ports is null || ports.Length is 0)
        {
            return null;
        }

        foreach (var port in ports)
        {
            var portAdded = driver.TryAddListener(ip, port, logger);
            if (portAdded.HasValue)
            {
                return portAdded;
            }
        }

        return null;
    }

    /// <summary>
    /// Each attempt asks the OS for a fresh free port and then tries to add a listener on it, for
    /// at most five attempts.
    /// </summary>
    public static int? TryAddListener(this IDriver driver, IPAddress? ip, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"ip = {ip}");

        for (int attempt = 0; attempt < 5; attempt++)
        {
            // For a null ip the free-port search binds loopback, while the listener is later added
            // on all addresses.
            int? port = NetworkExtensions.FindAvailablePort(ip ?? IPAddress.Loopback, logger);
            logger.Debug()?.Invoke($"attempt = {attempt} ip = {ip} port = {port}");
            // A failure to get any free port ends the loop immediately instead of using up the
            // remaining attempts.
            if (port is null)
            {
                return null;
            }

            // Because this overload checks the driver's list first, a port that is already
            // listening counts as success.
            port = driver.TryAddListener(ip, port.Value, logger);
            if (port is not null)
            {
                return port;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds a listener on one port and returns that port, or null. A port that is already listening
    /// on this ip (on any address for a null ip) counts as success, so calling this again for the
    /// same ip and port has no further effect.
    /// </summary>
    public static int? TryAddListener(this IDriver driver, IPAddress? ip, int port, ILogger? logger = null)
    {
        logger.Debug()?.Invoke($"ip = {ip} port = {port}");

        if (driver.Listeners.Any(elem => elem.Port == port && (ip is null || ip.Equals(elem.Address))))
        {
            // Note. Available.
            return port;
        }

        // For a null ip the availability check binds loopback.
        if (!NetworkExtensions.IsPortAvailable(ip ?? IPAddress.Loopback, port, logger))
        {
            // Note. Not available.
            return null;
        }

        if (ip is null)
        {
            // A null ip means all addresses, so the driver's all-addresses call is used instead of
            // AddListener.
            driver.AddAllListeners(port);
        }
        else
        {
            driver.AddListener(ip, port);
        }

        // The driver calls return nothing, so success is judged only by whether a listener with
        // this ip and port now appears in the list.
        if (driver.Listeners.Any(elem => elem.Port == port && (ip is null || ip.Equals(elem.Address))))
        {
            // Note. Available.
            return port;
        }

        // Undoes the add for this port before reporting failure, using the call that matches how
        // it was added.
        if (ip is null)
        {
            driver.RemoveAllListeners(port);
        }
        else
        {
            driver.RemoveListener(ip, port);
        }

        return null;
    }
}

public static partial class LoggingExtensions
{
    /// <summary>
    /// Matches the shape of the ILogger LogDebug-style extension methods (message plus args), so
    /// those method groups can be returned as this delegate. Callers write
    /// logger.Debug()?.Invoke(...), which skips building the message when the result is null.
    /// </summary>
    public delegate void LogFunc(string message = "", params object[] args);

    /// <summary>
    /// Null for a null logger or a disabled level, so the message is not even built. The delegate
    /// is the logging call itself, so the log's call site is the caller's.
    /// </summary>
    public static LogFunc? Debug(this ILogger? logger) => logger?.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug) == true ? logger.LogDebug : null;
    /// <summary>
    /// Same pattern as Debug for the higher levels; there is no helper for Trace.
    /// </summary>
    public static LogFunc? Information(this ILogger? logger) => logger?.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information) == true ? logger.LogInformation : null;
    public static LogFunc? Warning(this ILogger? logger) => logger?.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning) == true ? logger.LogWarning : null;
    public static LogFunc? Error(this ILogger? logger) => logger?.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error) == true ? logger.LogError : null;
    public static LogFunc? Critical(this ILogger? logger) => logger?.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Critical) == true ? logger.LogCritical : null;

    /// <summary>
    /// Applies a fixed minimum level chosen when the wrapper is created and forwards enabled
    /// entries and all scopes to the sink logger. The sink can still apply its own filtering, so an
    /// entry is written only if both allow it.
    /// </summary>
    public class LoggerWrap : ILogger
    {
        private readonly Microsoft.Extensions.Logging.LogLevel _logLevel;
        private readonly ILogger _loggerSink;

        public LoggerWrap(Microsoft.Extensions.Logging.LogLevel logLevel, ILogger loggerSink)
        {
            _logLevel = logLevel;
            _loggerSink = loggerSink;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // LogLevel runs Trace < Debug < Information < Warning < Error < Critical < None. A
            // minimum of Warning therefore enables Warning, Error and Critical, and a minimum of
            // None disables everything.
            return logLevel >= _logLevel;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return _loggerSink.BeginScope(state);
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Checked again here because callers can call Log without asking IsEnabled first.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            _loggerSink.Log(logLevel, eventId, state, exception, formatter);
        }
    }

    /// <summary>
    /// Creates LoggerWrap instances whose minimum level for each category is read from the
    /// configuration's Logging section. Output goes to the sink factory's logger for the same
    /// category.
    /// </summary>
    public class LoggerFactoryWrap : ILoggerFactory
    {
        private LoggerFilterOptions? _filterOptions;
        private readonly ILoggerFactory _loggerFactorySink;

        public LoggerFactoryWrap(IConfiguration configuration, ILoggerFactory loggerFactorySink)
        {
            _loggerFactorySink = loggerFactorySink;

            // A separate service provider is built only so that the standard logging configuration
            // binding turns the Logging section into LoggerFilterOptions.
            var serviceProvider = new ServiceCollection()
                .AddLogging(builder => { builder.AddConfiguration(configuration.GetSection("Logging")); })
                .BuildServiceProvider();

            var optionsMonitor = serviceProvider.GetService<IOptionsMonitor<LoggerFilterOptions>>();
            // On a configuration reload the field is replaced. Loggers created earlier keep the
            // level picked when they were created, because LoggerWrap copies it.
            optionsMonitor?.OnChange(options => { _filterOptions = optionsMonitor?.CurrentValue; });

            _filterOptions = optionsMonitor?.CurrentValue;
        }

        public ILogger CreateLogger(string category)
        {
            // The level is chosen once per created logger; with no options Select gives Debug.
            return new LoggerWrap(LoggingExtensions.Select(_filterOptions, category),
                _loggerFactorySink.CreateLogger(category));
        }

        public void Dispose()
        {
        }

        public void AddProvider(ILoggerProvider provider)
        {
        }
    }

    /// <summary>
    /// File name for the logging configuration, whose layout GetLogLevel and SetLogLevel read and
    /// write.
    /// </summary>
    public static string FileConfigLogging = "config.log.json";

    /// <summary>
    /// Default logging configuration text: LogLevel entries under Logging are keyed by category
    /// name or prefix, and a separate section holds a traffic-dump flag.
    /// </summary>
    public static string DefaultsDebug = "{\r\n    \"Logging\": {\r\n        \"LogLevel\": {\r\n            \"Default\": \"Debug\",\r\n            \"Microsoft\": \"Warning\",\r\n            \"Application\": \"Debug\",\r\n            \"FENVINIX\": \"Debug\",\r\n            \"FrontEnd\": \"Debug\",\r\n            \"HControl\": \"Debug\",\r\n            \"HControl.Wrapper\": \"Debug\",\r\n            \"HControl.Wrapper.Storage\": \"Debug\"\r\n        }\r\n    },\r\n\r\n    \"HControl.Flags\": {\r\n        \"DumpTraffic\": true\r\n    }\r\n}";

    public static string DefaultsRelease = "{\r\n    \"Logging\": {\r\n        \"LogLevel\": {\r\n            \"Default\": \"Debug\",\r\n            \"Microsoft\": \"Warning\",\r\n            \"Application\": \"Debug\",\r\n            \"FENVINIX\": \"Debug\",\r\n            \"FrontEnd\": \"Debug\",\r\n            \"HControl\": \"Debug\",\r\n            \"HControl.Wrapper\": \"Debug\",\r\n            \"HControl.Wrapper.Storage\": \"Debug\"\r\n        }\r\n    },\r\n\r\n    \"HControl.Flags\": {\r\n        \"DumpTraffic\": true\r\n    }\r\n}";

    /// <summary>
    /// File name for the NLog configuration.
    /// </summary>
    public static string FileConfigNLog = "config.nlog.json";

    /// <summary>
    /// NLog configuration text: one rule sends every logger at Debug and above to a single file
    /// target behind an async wrapper that discards entries past its queue limit. The layout picks
    /// a message template by exact logger name and falls back to the call-site template.
    /// </summary>
    public static string NLogDebug = "{\r\n    \"nlog\": {\r\n        \"autoReload\": true,\r\n        \"throwExceptions\": true,\r\n\r\n        \"variables\": {\r\n            \"template_no\": \"${message}\",\r\n            \"template_hcon\": \"HCONLOG  ${message}\",\r\n            \"template_full\": \"${callsite:includeNamespace=false:className=true:methodName=true:includeSourcePath=false}  ${message}\"\r\n        },\r\n\r\n        \"targets\": {\r\n            \"debugFile\": {\r\n                \"type\": \"AsyncWrapper\",\r\n                \"queueLimit\": 10000,\r\n                \"overflowAction\": \"Discard\",\r\n\r\n                \"target\": {\r\n                    \"type\": \"File\",\r\n                    \"fileName\": \"${CurrentDir}/Logs/${date:format=yyyy-MM-dd:universalTime=true}-full.log\",\r\n                    \"keepFileOpen\": true,\r\n\r\n                    \"layout\": \"${longdate:universalTime=true}  Th:${threadid:padding=2}  ${when:when='${logger}'=='Application':inner=${var:template_no}:else=${when:when='${logger}'=='HControl':inner=${var:template_hcon}:else=${when:when='${logger}'=='HControl.Wrapper':inner=${var:template_no}:else=${when:when='${logger}'=='HControl.Wrapper.Storage':inner=${var:template_no}:else=${when:when='${logger}'=='FrontEnd':inner=${var:template_no}:else=${var:template_full}}}}}}\",\r\n\r\n                    \"archiveOldFileOnStartup\": true,\r\n                    \"archiveAboveSize\": 209715200,\r\n                    \"maxArchiveFiles\": 1\r\n                }\r\n            }\r\n        },\r\n\r\n        \"rules\": [\r\n            {\r\n                \"logger\": \"*\",\r\n                \"minLevel\": \"Debug\",\r\n                \"writeTo\": \"debugFile\"\r\n            }\r\n        ]\r\n    }\r\n}";

    /// <summary>
    /// Release variant: writes gzip-compressed files through the extension assembly listed at the
    /// end, keeps up to 15 archives, and turns off auto-reload and exception throwing.
    /// </summary>
    public static string NLogRelease = "{\r\n    \"nlog\": {\r\n        \"autoReload\": false,\r\n        \"throwExceptions\": false,\r\n\r\n        \"variables\": {\r\n            \"template_no\": \"${message}\",\r\n            \"template_hcon\": \"HCONLOG  ${message}\",\r\n            \"template_full\": \"${callsite:includeNamespace=false:className=true:methodName=true:includeSourcePath=false}  ${message}\"\r\n        },\r\n\r\n        \"targets\": {\r\n            \"fullFile\": {\r\n                \"type\": \"AsyncWrapper\",\r\n                \"queueLimit\": 10000,\r\n                \"overflowAction\": \"Discard\",\r\n\r\n                \"target\": {\r\n                    \"type\": \"GZipFile\",\r\n                    \"fileName\": \"${CurrentDir}/Logs/${date:format=yyyy-MM-dd:universalTime=true}-full.log.gz\",\r\n                    \"keepFileOpen\": true,\r\n\r\n                    \"layout\": \"${longdate:universalTime=true}  Th:${threadid:padding=2}  ${when:when='${logger}'=='Application':inner=${var:template_no}:else=${when:when='${logger}'=='HControl':inner=${var:template_hcon}:else=${when:when='${logger}'=='HControl.Wrapper':inner=${var:template_no}:else=${when:when='${logger}'=='HControl.Wrapper.Storage':inner=${var:template_no}:else=${when:when='${logger}'=='FrontEnd':inner=${var:template_no}:else=${var:template_full}}}}}}\",\r\n\r\n                    \"archiveOldFileOnStartup\": true,\r\n                    \"archiveAboveSize\": 209715200,\r\n                    \"maxArchiveFiles\": 15,\r\n                    \"maxArchiveDays\": 7\r\n                }\r\n            }\r\n        },\r\n\r\n        \"rules\": [\r\n            {\r\n                \"logger\": \"*\",\r\n                \"minLevel\": \"Debug\",\r\n                \"writeTo\": \"fullFile\"\r\n            }\r\n        ],\r\n\r\n        \"extensions\": [\r\n            { \"assembly\": \"NLog.Targets.GZipFile\" }\r\n        ]\r\n    }\r\n}";

    /// <summary>
    /// Reads the string at path in the JSON file and parses it as a LogLevel name, ignoring case; a
    /// numeric string such as "3" is also accepted by Enum.TryParse. A GetPath result other than
    /// Success returns None without logging. A load failure, a non-string value or an unparsable
    /// name throws inside the try, is logged as an error, and also returns None. Example: "warning"
    /// at the path gives Warning.
    /// </summary>
    public static Microsoft.Extensions.Logging.LogLevel GetLogLevel(string file, string path, ILogger logger)
    {
        try
        {
            logger.Debug()?.Invoke($"file = {file} path = {path}");

            var config = JsonExtensions.LoadNodeFromFile(file, logger)?.AsObject() ??
                         throw new Exception($"Error loading logging configuration >> file = {file}");

            var result = JsonExtensions.GetPath(config, path, out var level);
            if (result is not JsonExtensions.GetSetPathResult.Success)
            {
                return Microsoft.Extensions.Logging.LogLevel.None;
            }

            if (level is null || level.GetValueKind() is not JsonValueKind.String)
            {
                throw new Exception($"Unexpected log level >> file = {file} path = {path} value = {level?.ToJsonString()}");
            }

            if (!Enum.TryParse(level.GetValue<string>(), true, out Microsoft.Extensions.Logging.LogLevel logLevel))
            {
                throw new Exception($"Error parsing log level >> file = {file} path = {path} value = {level?.ToJsonString()}");
            }

            return logLevel;
        }
        catch (Exception e)
        {
            logger?.Error()?.Invoke($"Error getting log level >> file = {file} path = {path} exception = {e.Message}");
        }

        return Microsoft.Extensions.Logging.LogLevel.None;
    }

    /// <summary>
    /// Loads the file, or starts from an empty object when loading gives null, then upserts each
    /// level at its path. It saves once after all paths succeed. The first failing path throws, so
    /// nothing is saved and the error is only logged.
    /// </summary>
    public static void SetLogLevel(string file, IEnumerable<(string Path, Microsoft.Extensions.Logging.LogLevel Level)> level, ILogger logger)
    {
        try
        {
            logger.Debug()?.Invoke($"file = {file} level = {string.Join(", ", level.Select(elem => $"({elem.Path}, {elem.Level})"))}");

            var config = JsonExtensions.LoadNodeFromFile(file, logger)?.AsObject() ?? new JsonObject();

            foreach (var item in level)
            {
                // Stored as the enum name, such as "Warning", which GetLogLevel parses back.
                var result = JsonExtensions.UpsertPath(config, item.Path, JsonValue.Create(item.Level.ToString()));
                if (result is not JsonExtensions.GetSetPathResult.Success)
                {
                    throw new Exception($"Error setting log level >> file = {file} path = {item.Path} level = {item.Level}");
                }
            }

            JsonExtensions.SaveToFile(file, config, logger);
        }
        catch (Exception e)
        {
            logger?.Error()?.Invoke($"Error setting log level >> file = {file} level = {string.Join(", ", level.Select(elem => $"({elem.Path}, {elem.Level})"))} exception = {e.Message}");
        }
    }

    /// <summary>
    /// Scans every rule and keeps the best so far according to IsBetter. A later rule replaces an
    /// equally good earlier one, because IsBetter returns true on a tie. Returns Debug when there
    /// are no options, no rule matches, or the chosen rule has no level.
    /// </summary>
    public static Microsoft.Extensions.Logging.LogLevel Select(LoggerFilterOptions? options, string category)
    {
        if (options is null)
        {
            return Microsoft.Extensions.Logging.LogLevel.Debug;
        }

        LoggerFilterRule? current = null;
        foreach (var rule in options.Rules)
        {
            if (IsBetter(rule, current, category))
            {
                current = rule;
            }
        }

        return current?.LogLevel ?? Microsoft.Extensions.Logging.LogLevel.Debug;
    }

    /// <summary>
    /// Decides whether rule replaces current. The rule must first match the category. Then a rule
    /// with a provider name beats one without, a rule with a category beats the default rule, and a
    /// longer category name beats a shorter one. Example for category "App.Net", rules
    /// Default=Information then "App"=Warning: the default rule is taken first, then "App" matches
    /// as a prefix and wins by having a category, giving Warning.
    /// </summary>
    private static bool IsBetter(LoggerFilterRule rule, LoggerFilterRule? current, string category)
    {
        // Skip rule if category does not match
        if (rule.CategoryName != null)
        {
            // At most one '*' is allowed, and a second one throws. The part before it must be a
            // case-insensitive prefix of category and the part after a suffix. For example,
            // "App.*.Db" matches "App.Net.Db" via prefix "App." and suffix ".Db".
            int wildcardIndex = rule.CategoryName.IndexOf('*');
            if (wildcardIndex != -1 && rule.CategoryName.IndexOf('*', wildcardIndex + 1) != -1)
            {
                throw new InvalidOperationException();
            }

            var prefix = wildcardIndex == -1 ? rule.CategoryName.AsSpan() : rule.CategoryName.AsSpan(0, wildcardIndex);
            // The default span is empty and every string ends with it. Without a wildcard the
            // match is therefore prefix-only, so a rule "App" also matches "Application".
            var suffix = wildcardIndex == -1 ? default : rule.CategoryName.AsSpan(wildcardIndex + 1);
            if (!category.AsSpan().StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !category.AsSpan().EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Select rule if it's the default or none was seleted before
        if (current?.ProviderName != null)
        {
            // Once a provider-specific rule is held, only another provider-specific rule can
            // replace it.
            if (rule.ProviderName == null)
            {
                return false;
            }
        }
        else
        {
            if (rule.ProviderName != null)
            {
                // A provider-specific rule replaces a rule without a provider at once, even one
                // with a longer category.
                return true;
            }
        }

        // Among rules at the same provider level, a category rule never yields to the default
        // rule, and a shorter category never replaces a longer one.
        if (current?.CategoryName != null)
        {
            if (rule.CategoryName == null)
            {
                return false;
            }

            if (current.CategoryName.Length > rule.CategoryName.Length)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Checks ports by briefly starting a TcpListener; each check stops it before returning.
/// </summary>
public static class NetworkExtensions
{
    /// <summary>
    /// Returns the first listed port that binds on address, or else a system-chosen one. A null
    /// list goes straight to the system choice.
    /// </summary>
    public static int? FindAvailablePort(IPAddress address, int[]? ports, ILogger? logger)
    {
        logger.Debug()?.Invoke($"address = {address} ports = {(ports is null ? string.Empty : string.Join(", ", ports))}");

        if (ports is not null)
        {
            foreach (var port in ports)
            {
                if (NetworkExtensions.IsPortAvailable(address, port, logger))
                {
                    return port;
                }
            }
        }

        return NetworkExtensions.FindAvailablePort(address, logger);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read from LocalEndpoint and released
    /// again. The result is null if binding fails. The port is only known to have been free at the
    /// moment of the check.
    /// </summary>
    public static int? FindAvailablePort(this IPAddress address, ILogger? logger)
    {
        logger.Debug()?.Invoke("");

        try
        {
            var listener = new System.Net.Sockets.TcpListener(address, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            logger.Debug()?.Invoke($"port = {port}");
            return port;
        }
        catch (Exception e)
        {
            logger.Debug()?.Invoke($"exception = {e.Message} stack = {e.StackTrace}");
        }

        return null;
    }

    /// <summary>
    /// True if a listener can start on address and port. Any exception, such as the port being in
    /// use, gives false.
    /// </summary>
    public static bool IsPortAvailable(IPAddress address, int port, ILogger? logger)
    {
        logger.Debug()?.Invoke($"address = {address} port = {port}");

        try
        {
            var listener = new System.Net.Sockets.TcpListener(address, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (Exception e)
        {
            logger.Debug()?.Invoke($"port = {port} exception = {e.Message}");
            return false;
        }
    }
}

/// <summary>
/// Holds a TCP connection to itself over loopback so that Test can check whether socket writes
/// still succeed. Initialize creates the listener, a client connected to it and the accepted server
/// side, and keeps the client's stream. IsInitialized is true only after all of that succeeded.
/// </summary>
public class NetworkProbe
{
    private readonly ILogger? _logger;

    private System.Net.Sockets.TcpListener? _listener;
    private System.Net.Sockets.TcpClient? _client;
    private System.Net.Sockets.TcpClient? _serverClient;
    private System.Net.Sockets.NetworkStream? _stream;

    public NetworkProbe(ILogger? logger)
    {
        _logger = logger;

        _logger.Debug()?.Invoke("");
    }

    public bool IsInitialized => _stream is not null;

    public void Initialize()
    {
        _logger.Debug()?.Invoke("");

        // Drops any earlier connection first, so Initialize can be called again to reconnect.
        this.Uninitialize();

        try
        {
            _listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            var port = ((IPEndPoint) _listener.LocalEndpoint).Port;

            _logger.Debug()?.Invoke($"port = {port}");

            _client = new System.Net.Sockets.TcpClient();
            // Connect completes against the listener's backlog before Accept is called, so this
            // single thread does not block waiting for itself.
            _client.Connect(IPAddress.Loopback, port);

            _serverClient = _listener.AcceptTcpClient();

            _stream = _client.GetStream();
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"exception = {e.Message}");

            // A failure partway through resets every field to null, leaving IsInitialized false.
            this.Uninitialize();
        }
    }

    /// <summary>
    /// Disposes the stream, the server side, the client and the listener in that order. Each is in
    /// its own try so that one failure does not stop the rest, and each field is set to null in
    /// every case.
    /// </summary>
    public void Uninitialize()
    {
        _logger.Debug()?.Invoke("");

        try
        {
            _stream?.Dispose();
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"exception = {e.Message}");
        }
        finally
        {
            _stream = null;
        }

        try
        {
            _serverClient?.Dispose();
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"exception = {e.Message}");
        }
        finally
        {
            _serverClient = null;
        }

        try
        {
            _client?.Dispose();
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"exception = {e.Message}");
        }
        finally
        {
            _client = null;
        }

        try
        {
            _listener?.Dispose();
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"exception = {e.Message}");
        }
        finally
        {
            _listener = null;
        }
    }

    /// <summary>
    /// Returns null when not initialized, true when a zero-length write on the client stream
    /// succeeds, and false when it throws.
    /// </summary>
    public bool? Test()
    {
        _logger.Debug()?.Invoke("");

        if (_stream is null)
        {
            return null;
        }

        try
        {
            // A zero-length write sends no bytes, so the accepted server side, which nothing here
            // reads, never fills up.
            _stream.Write([ ], 0, 0);

            _logger.Debug()?.Invoke("network alive");

            return true;
        }
        catch (Exception e)
        {
            _logger.Error()?.Invoke($"network error = {e.Message}");

            return false;
        }
    }
}
