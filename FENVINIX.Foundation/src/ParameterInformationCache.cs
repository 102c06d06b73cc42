/*
 * Holds parameter descriptions loaded from a JSON file and answers which description and flags
 * belong to an asset and path. InitializeData clears both tables and refills them from the file's
 * "parameters" array through LoadParameters; a file of the wrong shape leaves them empty.
 * Descriptions are keyed by "asset|path", or by path alone when an entry has no asset. Lookups try
 * the asset key first and fall back to the path-only key. All public access goes through one lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    public class ParameterInformationCache : ISupportParameterInformation
    {
        // Private Objects

        private readonly ILogger? _logger;

        // Private Values

        private readonly object _syncLock = new();

        /// <summary>
        /// Keys are "asset|path" or a bare path. Each value is the whole parameter entry, not just
        /// its data part.
        /// </summary>
        private readonly Dictionary<string, JsonElement> _parameterInformation = [];

        /// <summary>
        /// Each element is "asset|path|flag" for one flag, and membership in the set is the whole
        /// query.
        /// </summary>
        private readonly HashSet<string> _parameterFlags = [];

        // Constructors

        public ParameterInformationCache(ILogger logger)
        {
            _logger = logger;
            _logger.Debug()?.Invoke("");
        }

        public ParameterInformationCache(ILoggerFactory loggerFactory) : this(loggerFactory?.CreateLogger<ParameterInformationCache>())
        {
            _logger.Debug()?.Invoke("");
        }

        // Methods

        public void InitializeData(string file)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");

                // Clearing comes before loading, so a file that fails to load or has the wrong
                // shape leaves an empty cache, not the previous one.
                _parameterInformation.Clear();
                _parameterFlags.Clear();

                var root = file.LoadElementFromFile(_logger);
                if (root.ValueKind != JsonValueKind.Object)
                    return;

                var parameters = root.GetOptionalProperty("parameters");
                if (parameters.ValueKind != JsonValueKind.Array)
                    return;

                LoadParameters(parameters);
            }
        }

        public void UninitializeData()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("");

                _parameterInformation.Clear();
                _parameterFlags.Clear();
            }
        }

        public JsonElement GetParameterInformation(string asset, string path)
        {
            _logger.Debug()?.Invoke(asset + " | " + path);

            lock (_syncLock)
            {
                // Example: with entries "A|/x" and "/x", asset A gets the first and asset B falls
                // back to the second. With neither entry present, default is returned, whose
                // ValueKind is Undefined.
                if (_parameterInformation.TryGetValue(asset + "|" + path, out var parameterInformation))
                    return parameterInformation;
                if (_parameterInformation.TryGetValue(path, out parameterInformation))
                    return parameterInformation;
            }

            return default;
        }

        public bool HasFlag(string asset, string path, string flag)
        {
            lock (_syncLock)
            {
                // Flags exist only under the full key, so there is no path-only fallback. An entry
                // loaded without an asset stored its flags as "|path|flag", since a null string
                // concatenates as empty.
                return _parameterFlags.Contains(asset + "|" + path + "|" + flag);
            }
        }

        // Internal Methods

        internal void LoadParameters(JsonElement parameters)
        {
            // Takes no lock itself; InitializeData calls it inside _syncLock. Entries lacking
            // data, idInfo or a non-blank path are skipped.
            _logger.Debug()?.Invoke("");

            foreach (var parameter in parameters.EnumerateArray())
            {
                var dataProperty = parameter.GetOptionalProperty("data");
                if (dataProperty.ValueKind != JsonValueKind.Object)
                    continue;

                var idInfoProperty = dataProperty.GetOptionalProperty("idInfo");
                if (idInfoProperty.ValueKind != JsonValueKind.Object)
                    continue;

                var asset = idInfoProperty.GetOptionalPropertyString("assetId");
                if (string.IsNullOrWhiteSpace(asset))
                    asset = null;

                var path = idInfoProperty.GetOptionalPropertyString("path");
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                // TryAdd keeps the first entry for a key, so a later duplicate asset and path is
                // ignored, though the flags below are still added for it.
                _parameterInformation.TryAdd(asset == null ? path : asset + "|" + path, parameter);

                var hcontrolInfoProperty = dataProperty.GetOptionalProperty("hcontrolInfo");
                if (hcontrolInfoProperty.ValueKind != JsonValueKind.Object)
                    continue;

                var flagsProperty = hcontrolInfoProperty.GetOptionalProperty("_flags");
                if (flagsProperty.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var flagProperty in flagsProperty.EnumerateArray())
                {
                    // Non-string flags are skipped, and duplicate flags collapse in the set.
                    if (flagProperty.ValueKind != JsonValueKind.String)
                        continue;

                    _parameterFlags.Add(asset + "|" + path + "|" + flagProperty.GetString());
                }
            }
        }
    }
}
