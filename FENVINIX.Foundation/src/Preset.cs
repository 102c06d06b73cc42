/*
 * Models one preset: a set of storage parameter paths with saved values, kept in storage under the
 * preset's auxiliary path. InitializeData must run first to bind the storage and load the saved
 * values. Before that, and after UninitializeData, ExecuteRecall and ExecuteUpdate return
 * InternalError and IsDirty returns false. ExecuteRecall writes the saved values into storage,
 * ExecuteUpdate copies current storage values into the preset, and IsDirty reports whether the two
 * differ. Each of the five methods holds one lock, so these steps never interleave on one
 * instance.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    public class Preset
    {
        // Private Objects

        private readonly ILoggerFactory _loggerFactory;

        private readonly ILogger? _logger;

        // Private Values

        private readonly object _syncLock = new();

        // Public Objects

        public IStorage? Storage { get; private set; }

        // Public Values

        public string? AuxiliaryPath { get; private set; }

        public string? Name { get; private set; }

        /// <summary>
        /// Read from the auxiliary entry; only a list containing "$" leads to Parameters being
        /// loaded.
        /// </summary>
        public string[]? Assets { get; private set; }

        /// <summary>
        /// Keys are storage parameter paths and values are the saved variant for each. Null when
        /// nothing was loaded or the text was not a JSON object.
        /// </summary>
        public JsonObject? Parameters { get; private set; }

        // Constructors

        public Preset(ILoggerFactory loggerFactory) // loggerFactory can be null
        {
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory?.CreateLogger<Preset>();
            _logger.Debug()?.Invoke("");
        }

        // Methods

        public void InitializeData(IStorage storage, string name, string auxiliaryPath)
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("name = " + name + " auxiliaryPath = " + auxiliaryPath);

                Storage = storage;
                Name = name;
                AuxiliaryPath = auxiliaryPath;

                var assets = Storage.GetString(AuxiliaryPath + "/.$.presets.aux.assets");
                if (string.IsNullOrEmpty(assets))
                    return;

                // Example: " A| $ ||B" splits to ["A", "$", "B"], since entries are trimmed and
                // empty ones dropped.
                Assets = assets.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (!Assets.Contains("$"))
                    return;

                var parameters = Storage.GetString(AuxiliaryPath + "/.$.presets.aux.parameters");
                if (string.IsNullOrEmpty(parameters))
                    return;

                // The as cast turns a parsed node that is not a JsonObject into null, which later
                // reads as NoParameters.
                Parameters = parameters.LoadNodeFromText(false, _logger) as JsonObject;
            }
        }

        public void UninitializeData()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("Name = " + Name + " AuxiliaryPath = " + AuxiliaryPath);

                Storage = null;
                Name = null;
                AuxiliaryPath = null;
                Assets = null;
                Parameters = null;
            }
        }

        public PresetExecuteResult ExecuteRecall()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("Name = " + Name + " AuxiliaryPath = " + AuxiliaryPath);

                if (Storage == null)
                    return PresetExecuteResult.InternalError;
                if (Parameters == null)
                    return PresetExecuteResult.NoParameters;

                var changed = false;
                // Unreadable paths, equal values and failed writes are all skipped. Example: three
                // saved values where one differs and is written give Success; if every path is
                // unreadable or already equal, the result is NoChanges.
                foreach (var kvp in Parameters)
                {
                    if (Storage.GetParameter(kvp.Key, "variant", out var getVariant) != StorageDefinitions.Result.PathOk)
                        continue;

                    var getNode = JsonSerializer.SerializeToNode(getVariant);
                    if (JsonNode.DeepEquals(getNode, kvp.Value))
                        continue;

                    var setVariant = JsonSerializer.SerializeToElement(kvp.Value);
                    if (Storage.SetParameter(kvp.Key, "variant", setVariant, true) != StorageDefinitions.Result.PathOk)
                        continue;

                    changed = true;
                }

                return changed ? PresetExecuteResult.Success : PresetExecuteResult.NoChanges;
            }
        }

        public PresetExecuteResult ExecuteUpdate()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("Name = " + Name + " AuxiliaryPath = " + AuxiliaryPath);

                if (Storage == null)
                    return PresetExecuteResult.InternalError;
                if (Parameters == null)
                    return PresetExecuteResult.NoParameters;

                var parameters = new JsonObject();
                foreach (var kvp in Parameters)
                {
                    // A parameter that cannot be read keeps its stored preset value, as in
                    // ExecuteRecall and IsDirty.
                    if (Storage.GetParameter(kvp.Key, "variant", out var getVariant) != StorageDefinitions.Result.PathOk)
                    {
                        // DeepClone is required because a JsonNode can belong to only one parent,
                        // and the saved value already belongs to Parameters.
                        parameters[kvp.Key] = kvp.Value?.DeepClone();
                        continue;
                    }
                    var getNode = JsonSerializer.SerializeToNode(getVariant);
                    parameters[kvp.Key] = getNode;
                }

                // Compared with the saved object, so when every readable value already matches,
                // nothing is written.
                if (JsonNode.DeepEquals(parameters, Parameters))
                    return PresetExecuteResult.NoChanges;

                // The preset in memory is replaced only once storage holds the new values.
                var node = JsonSerializer.SerializeToElement(parameters.ToJsonString());
                if (Storage.SetParameter(AuxiliaryPath + "/.$.presets.aux.parameters", "variant", node, false) != StorageDefinitions.Result.PathOk)
                    return PresetExecuteResult.InternalError;

                Parameters = parameters;

                return PresetExecuteResult.Success;
            }
        }

        public bool IsDirty()
        {
            lock (_syncLock)
            {
                _logger.Debug()?.Invoke("Name = " + Name + " AuxiliaryPath = " + AuxiliaryPath);

                if (Storage == null)
                    return false;
                if (Parameters == null)
                    return false;

                foreach (var kvp in Parameters)
                {
                    if (Storage.GetParameter(kvp.Key, "variant", out var getVariant) != StorageDefinitions.Result.PathOk)
                        continue;

                    var getNode = JsonSerializer.SerializeToNode(getVariant);
                    // Returns at the first readable path whose value differs; unreadable paths
                    // never make a preset dirty.
                    if (JsonNode.DeepEquals(kvp.Value, getNode))
                        continue;

                    return true;
                }

                return false;
            }
        }
    }
}
