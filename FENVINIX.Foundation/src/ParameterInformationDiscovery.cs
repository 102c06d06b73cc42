/*
 * Supplies one fixed parameter description for discovery assets. Any asset whose id starts with
 * "#." is described as a read-write string parameter with an empty default, and every other asset
 * gets default. The description is built once in the constructor, the same element is returned on
 * each call, and no flags are ever reported.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    public class ParameterInformationDiscovery : ISupportParameterInformation
    {
        // Private Objects

        private readonly ILogger? _logger;

        // Private Values

        private JsonElement _parameterInfo;

        // Constructors

        public ParameterInformationDiscovery(ILoggerFactory loggerFactory) // loggerFactory can be null
        {
            _logger = loggerFactory?.CreateLogger<ParameterInformationDiscovery>();
            _logger.Debug()?.Invoke("");

            var jsonObject = new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["hcontrolInfo"] = new JsonObject
                    {
                        ["_kind"] = "param",
                        ["_type"] = "string",
                        ["_access"] = "rw",
                        ["_default"] = ""
                    }
                }
            };
            _parameterInfo = JsonSerializer.SerializeToElement(jsonObject);
        }

        // Methods

        public JsonElement GetParameterInformation(string asset, string path)
        {
            _logger.Debug()?.Invoke(asset + " | " + path);

            // Assets without the "#." prefix get default, whose ValueKind is Undefined.
            if (!asset.StartsWith("#."))
                return default;

            return _parameterInfo;
        }

        public bool HasFlag(string asset, string path, string flag)
        {
            return false;
        }
    }
}
