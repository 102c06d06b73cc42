/*
 * Converts parameter definitions between the hcontrol JSON form, whose attribute names start with
 * '.', and a control API envelope of data, idInfo (assetId and path) and hcontrolInfo, whose
 * attribute names start with '_'. Definitions can come from a node read from IStorage or from an
 * existing hcontrol object, and go back through DefinitionControlApiToHControl.
 * ParameterDescriptorToHControlDescriptor merges many envelopes into one tree keyed by asset and
 * path segments. The two attribute renamers are shared by these conversions, and the last two
 * methods turn a key/value argument array into an object and normalise the bump command's mult
 * argument.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

namespace FENVINIX.Foundation
{
    public static class ControlApiExtensions
    {
        /// <summary>
        /// Reads the node at path from storage and returns null when nothing is stored there.
        /// </summary>
        public static JsonObject? DefinitionControlApiFromHControl(string asset, string path, IStorage storage)
        {
            var storageNode                     = storage.GetJson(path);

            if (storageNode is null)
            {
                return null;
            }

            // Objects count as parameters only when their .kind is param, ignoring case; any other
            // object, such as a container, yields null.
            if (storageNode is JsonObject storageObject)
            {
                var kind                        = storageObject.GetOptionalPropertyString(".kind");

                if (!string.Equals(kind, "param", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return DefinitionControlApiFromHControl(asset, path, storageObject);
            }

            // Scalars get an envelope chosen by JSON kind: every number goes to the integer
            // factory, and nulls, arrays or any other kind fall through to null.
            if (storageNode is JsonValue storageValue)
            {
                if (storageValue.GetValueKind() == JsonValueKind.String)
                {
                    return DefinitionControlApiForStringValue(asset, path);
                }
                else if (storageValue.GetValueKind() == JsonValueKind.Number)
                {
                    return DefinitionControlApiForIntegerValue(asset, path);
                }
                else if ((storageValue.GetValueKind() == JsonValueKind.True) ||
                         (storageValue.GetValueKind() == JsonValueKind.False))
                {
                    return DefinitionControlApiForBooleanValue(asset, path);
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the parameter in the data/idInfo/hcontrolInfo envelope with each attribute
        /// renamed, so {".kind":"param",".min":0} becomes hcontrolInfo {"_kind":"param","_min":0}.
        /// </summary>
        public static JsonObject? DefinitionControlApiFromHControl(string asset, string path, JsonObject? jsonParameter)
        {
            if (jsonParameter is null)
            {
                return null;
            }

            var jsonInfo                = new JsonObject();
            
            foreach (var (key, node) in jsonParameter)
            {
                // Values are deep-cloned because a JsonNode can belong to only one parent, and the
                // source object stays attached to its own tree.
                jsonInfo[AttributeControlApiFromHControl(key)] = node?.DeepClone();
            }

            var jsonData =
                new JsonObject()
                {
                    ["data"] =
                        new JsonObject()
                        {
                            ["idInfo"] =
                                new JsonObject()
                                {
                                    ["assetId"]     = asset,
                                    ["path"]        = path
                                },
                                
                            ["hcontrolInfo"]        = jsonInfo
                        }
                };

            return jsonData;
        }

        /// <summary>
        /// Reverse of the envelope builder: reads data.hcontrolInfo and returns null if either
        /// level is missing or is not an object.
        /// </summary>
        public static JsonObject? DefinitionControlApiToHControl(JsonElement jsonParameter)
        {
            var jsonData                        = jsonParameter.GetOptionalProperty("data");

            if (jsonData.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var jsonInfo                        = jsonData.GetOptionalProperty("hcontrolInfo");

            if (jsonInfo.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var jsonDefinition                  = new JsonObject();

            foreach (var prop in jsonInfo.EnumerateObject())
            {
                // These six bookkeeping attributes, matched case-insensitively, never reach the
                // hcontrol definition; every other attribute is renamed with '_' turned into '.'.
                if (string.Equals(prop.Name, "_deviceId",     StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prop.Name, "_ignored",      StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prop.Name, "_enabled",      StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prop.Name, "_disconnected", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prop.Name, "_meta",         StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(prop.Name, "_metadata",     StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                jsonDefinition[AttributeControlApiToHControl(prop.Name)] = prop.Value.AsNode();
            }

            return jsonDefinition;
        }

        /// <summary>
        /// Builds one nested tree from the envelopes in the parameters array: each assetId becomes
        /// a top-level object and each path segment a child, all created with .kind obj, and the
        /// leaf receives the renamed attributes. For example assetId "A" with path "/x/y" fills
        /// descriptor["A"]["x"]["y"]. Returns null when parameters is missing.
        /// </summary>
        public static JsonObject? ParameterDescriptorToHControlDescriptor(JsonObject? jsonRoot, ILogger? logger)
        {
            // Copies only when the source has the property; a property holding JSON null is still
            // written, as null.
            static void                         Copy(JsonObject inJson, string inProperty, JsonObject outJson, string outProperty)
            {
                if (inJson.TryGetPropertyValue(inProperty, out var value))
                {
                    outJson[outProperty]        = value?.DeepClone();
                }
            }

            logger.Debug()?.Invoke($"");

            var jsonParameters                  = jsonRoot?.GetOptionalPropertyAsArray("parameters");

            if (jsonParameters is null)
            {
                return null;
            }
            
            var jsonDescriptor                  = new JsonObject();

            foreach (var jsonParameter in jsonParameters)
            {
                var jsonData                    = jsonParameter?.AsObject()?.GetOptionalPropertyAsObject("data");

                // Entries lacking data, idInfo, a non-empty assetId or a non-empty path are
                // skipped before the tree is touched.
                if (jsonData is not { })
                {
                    continue;
                }

                var jsonIdInfo                  = jsonData.GetOptionalPropertyAsObject("idInfo");

                if (jsonIdInfo is not { })
                {
                    continue;
                }

                var assetId                     = jsonIdInfo.GetOptionalPropertyString("assetId");

                if (string.IsNullOrEmpty(assetId))
                {
                    continue;
                }

                var path                        = jsonIdInfo.GetOptionalPropertyString("path");

                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                if (!jsonDescriptor.TryGetPropertyValue(assetId, out var jsonAsset))
                {
                    jsonAsset   = (jsonDescriptor[assetId] = new JsonObject() {
                        [".kind"] = "obj"
                    });
                }

                var jsonParent                  = jsonAsset.AsObject();
                // Empty segments are dropped, so "/x//y/" and "x/y" reach the same node, and a
                // path of "/" leaves the asset node itself as the leaf.
                var pathComponents              = path.Split("/", StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var component in pathComponents)
                {
                    if (!jsonParent.TryGetPropertyValue(component, out var jsonChild))
                    {
                        jsonChild   = (jsonParent[component] = new JsonObject() {
                            [".kind"] = "obj"
                        });
                    }

                    jsonParent = jsonChild.AsObject();
                }

                // The path nodes already exist at this point, so an entry without hcontrolInfo
                // still leaves its branch in the tree as plain obj nodes.
                if (!jsonData.AsObject().TryGetPropertyValue("hcontrolInfo", out var jsonInfo))
                {
                    continue;
                }

                var controlInfo                 = jsonInfo.AsObject();

                // A copied _kind replaces the obj placeholder; only these nine attributes are
                // carried over, and a later entry with the same asset and path overwrites
                // whichever of them it has.
                Copy(controlInfo, "_kind",   jsonParent, ".kind");
                Copy(controlInfo, "_name",   jsonParent, ".name");
                Copy(controlInfo, "_type",   jsonParent, ".type");
                Copy(controlInfo, "_class",  jsonParent, ".class");
                Copy(controlInfo, "_access", jsonParent, ".access");
                Copy(controlInfo, "_enums",  jsonParent, ".enums");
                Copy(controlInfo, "_default",jsonParent, ".default");
                Copy(controlInfo, "_min",    jsonParent, ".min");
                Copy(controlInfo, "_max",    jsonParent, ".max");
            }

            return jsonDescriptor;
        }

        /// <summary>
        /// Only names starting with '.' change, and then every dot is replaced: ".kind" gives
        /// "_kind", ".a.b" gives "_a_b", and "a.b" stays as it is.
        /// </summary>
        public static string                        AttributeControlApiFromHControl(string attribute)
        {
            if (attribute.StartsWith('.'))
            {
                return attribute.Replace('.', '_');
            }

            return attribute;
        }

        /// <summary>
        /// Mirror of the renamer above for '_', so "_kind" gives ".kind" and "_a_b" gives ".a.b",
        /// while "a_b" is left alone.
        /// </summary>
        public static string                        AttributeControlApiToHControl(string attribute)
        {
            if (attribute.StartsWith('_'))
            {
                return attribute.Replace('_', '.');
            }

            return attribute;
        }

        /// <summary>
        /// The four scalar factories build the same envelope with an empty hcontrolInfo; the
        /// value's type is not written into it.
        /// </summary>
        public static JsonObject                    DefinitionControlApiForStringValue(string asset, string path)
        {
            var jsonInfo =
                new JsonObject();

            var jsonData =
                new JsonObject()
                {
                    ["data"] =
                        new JsonObject()
                        {
                            ["idInfo"] =
                                new JsonObject()
                                {
                                    ["assetId"]     = asset,
                                    ["path"]        = path
                                },
                                
                            ["hcontrolInfo"]        = jsonInfo
                        }
                };

            return jsonData;
        }

        public static JsonObject                    DefinitionControlApiForIntegerValue(string asset, string path)
        {
            var jsonInfo =
                new JsonObject();

            var jsonData =
                new JsonObject()
                {
                    ["data"] =
                        new JsonObject()
                        {
                            ["idInfo"] =
                                new JsonObject()
                                {
                                    ["assetId"]     = asset,
                                    ["path"]        = path
                                },
                                
                            ["hcontrolInfo"]        = jsonInfo
                        }
                };

            return jsonData;
        }

        public static JsonObject                    DefinitionControlApiForFloatValue(string asset, string path)
        {
            var jsonInfo =
                new JsonObject();

            var jsonData =
                new JsonObject()
                {
                    ["data"] =
                        new JsonObject()
                        {
                            ["idInfo"] =
                                new JsonObject()
                                {
                                    ["assetId"]     = asset,
                                    ["path"]        = path
                                },
                                
                            ["hcontrolInfo"]        = jsonInfo
                        }
                };

            return jsonData;
        }

        public static JsonObject                    DefinitionControlApiForBooleanValue(string asset, string path)
        {
            var jsonInfo =
                new JsonObject();

            var jsonData =
                new JsonObject()
                {
                    ["data"] =
                        new JsonObject()
                        {
                            ["idInfo"] =
                                new JsonObject()
                                {
                                    ["assetId"]     = asset,
                                    ["path"]        = path
                                },
                                
                            ["hcontrolInfo"]        = jsonInfo
                        }
                };

            return jsonData;
        }
        
        /// <summary>
        /// Turns an array of {key, value} items into one object keyed by key; a non-array gives
        /// null, blank keys are skipped, and a repeated key makes JsonObject.Add throw.
        /// </summary>
        public static JsonObject?                   ExtractCommandArguments(this JsonElement jsonArguments)
        {
            if (jsonArguments.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var jsonData                        = new JsonObject();

            foreach (var jsonArgument in jsonArguments.EnumerateArray())
            {
                var key                         = jsonArgument.GetOptionalPropertyString("key");

                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                var jsonValue                   = jsonArgument.GetOptionalProperty("value");

                jsonData.Add(key, jsonValue.AsNode());
            }

            return jsonData;
        }

        /// <summary>
        /// Only the bump command is touched: a string mult such as "1.5" is replaced with the
        /// number 1.5 in the same object that was passed in, which is also the one returned. A
        /// missing, empty or unparsable mult leaves the arguments unchanged.
        /// </summary>
        public static JsonObject?                   SanitizeCommandArguments(string command, JsonObject? jsonArguments)
        {
            if (jsonArguments is null)
            {
                return null;
            }

            if (!string.Equals(command, "bump", StringComparison.OrdinalIgnoreCase))
            {
                return jsonArguments;
            }

            var mult                            = jsonArguments.GetOptionalPropertyString("mult");

            if (string.IsNullOrEmpty(mult))
            {
                return jsonArguments;
            }

            // Parsing uses the invariant culture, so "1.5" is read the same under any system
            // settings.
            if (!float.TryParse(mult, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var floatMult))
            {
                return jsonArguments;
            }

            jsonArguments["mult"] = floatMult;

            return jsonArguments;
        }
    }
}
