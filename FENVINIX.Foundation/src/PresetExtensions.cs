/*
 * Turns an auxiliary presets JSON tree into three outputs: a view tree of types, groups, presets
 * and assets; a flat list of parameter definitions; and a flat list of action groups. CreateView
 * walks the nested name lists one level at a time and adds a view node for each listed name that
 * has a matching object. Local helpers then attach parameter and action-group paths to those nodes
 * and append the matching definitions to the shared arrays. Parameters are deduplicated by asset
 * and path through one dictionary per call. Action-group paths come from a static prefix and
 * counter shared by all calls, so each call continues the previous call's numbering.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public static class PresetExtensions
{
    /// <summary>
    /// All three out objects are assigned before the input is checked. A rejected input therefore
    /// still yields {"parameters": []}, {"actionGroups": []} and a view root that holds only its
    /// kind marker.
    /// </summary>
    public static void CreateView(JsonObject jsonAuxiliaryRoot, out JsonObject jsonData, out JsonObject jsonParameters, out JsonObject jsonActionGroups)
    {
        jsonData = CreateViewRootNode();
        jsonParameters = new JsonObject();
        var jsonParametersArray = new JsonArray();
        jsonParameters["parameters"] = jsonParametersArray;
        jsonActionGroups = new JsonObject();
        var jsonActionGroupsArray = new JsonArray();
        jsonActionGroups["actionGroups"] = jsonActionGroupsArray;
        // Maps "asset|path" to path for this call only. A key that is already present means its
        // definition was already emitted, so an asset shared by several presets gets each
        // parameter definition once.
        var keyPathResolver = new Dictionary<string, string>();

        // Returns before "Types" is added, so a rejected input gets no Types array and no root
        // Version entry.
        if (!jsonAuxiliaryRoot.IsAuxiliaryPresetsRoot())
        {
            return;
        }

        // Each level lists its child names under a ".$.presets.aux.*" key read through GetDString.
        // A name is used only when a property of the same name holds a JsonObject.
        string[] presetTypes = jsonAuxiliaryRoot.GetDString(".$.presets.aux.types");
        var jsonTypesArray = new JsonArray();
        jsonData["Types"] = jsonTypesArray;

        foreach (string type in presetTypes)
        {
            // A listed type whose property is missing or is not an object is skipped and gets no
            // view node; groups and presets below are handled the same way.
            if (jsonAuxiliaryRoot.GetOptionalPropertyAsObject(type) is JsonObject jsonTypeObject)
            {
                var jsonType = CreateViewTypeNode(type);
                jsonTypesArray.Add(jsonType);
                string[] presetGroups = jsonTypeObject.GetDString(".$.presets.aux.groups");
                var jsonGroupsArray = new JsonArray();
                jsonType["Groups"] = jsonGroupsArray;
                
                foreach (string group in presetGroups)
                {
                    if (jsonTypeObject.GetOptionalPropertyAsObject(group) is JsonObject jsonGroupObject)
                    {
                        var jsonGroup = CreateViewGroupNode(group);
                        jsonGroupsArray.Add(jsonGroup);
                        string[] presets = jsonGroupObject.GetDString(".$.presets.aux.presets");
                        var jsonPresetsArray = new JsonArray();
                        jsonGroup["Presets"] = jsonPresetsArray;
                        // Collects the assets of every preset in this group, duplicates included.
                        // Distinct later keeps first-seen order, so presets [A, B] and [B, C] give
                        // A, B, C.
                        var assetList = new List<string>();

                        foreach (string preset in presets)
                        {
                            if (jsonGroupObject.GetOptionalPropertyAsObject(preset) is JsonObject jsonPresetObject)
                            {
                                var jsonPreset = CreateViewPresetNode(preset);
                                jsonPresetsArray.Add(jsonPreset);
                                string[] assets = jsonPresetObject.GetDString(".$.presets.aux.assets");
                                var jsonAssetsArray = new JsonArray();
                                jsonPreset["Assets"] = jsonAssetsArray;
                                assetList.AddRange(assets);
                                
                                foreach (string asset in assets)
                                {
                                    var jsonAsset = CreateViewAssetNode(asset);
                                    jsonAssetsArray.Add(jsonAsset);
                                    // The same asset under another preset gets new Update and
                                    // Recall action groups, but it reuses its parameter
                                    // definitions through keyPathResolver.
                                    SetupAssetObject(jsonAsset, type, group, preset, asset);
                                }
                                // Preset-level action groups cover all of this preset's assets
                                // together. With no assets, the joined asset strings are empty.
                                SetupPresetObject(jsonPreset, type, group, preset, assets);
                            }
                        }
                        // Runs after every preset of the group has been walked, so the collected
                        // asset list is complete.
                        SetupGroupObject(jsonGroup, type, group, assetList.Distinct());
                    }
                }
            }
        }
        
        // The root's Version uses asset "$", so its key "$|/Presets/Version" never collides with
        // an asset's own Version entry. It is appended after all asset entries.
        SetupParameter(jsonData, "$", "Version", "/Presets/Version", () => CreateViewParameterVersion("$"));
        
        // Always records the path under the given name on the node. The definition factory runs,
        // and its result is appended, only the first time the "asset|path" key is seen.
        void SetupParameter(JsonObject jsonObject, string asset, string name, string path, Func<JsonObject> parameterDefinition)
        {
            string key = $"{asset}|{path}";
            
            if (keyPathResolver.TryAdd(key, path))
            {
                jsonParametersArray.Add(parameterDefinition());
            }
            jsonObject[name] = path;
        }        
            
        // Nothing is deduplicated here: each call takes a fresh path and appends both an action
        // group and a parameter for that path.
        void SetupActionGroup(JsonObject jsonObject, string name, string key, Func<string, JsonObject> actionGroupDefinition, Func<string, JsonObject> parameterDefinition)
        {
            // Produces paths like "/<prefix>/1", then "/<prefix>/2"; the post-increment hands out
            // the current value and then advances the shared static counter.
            string path = $"/{_actionGroupPrefix}/{_actionGroupSequence++}";
            jsonActionGroupsArray.Add(actionGroupDefinition(path));
            jsonParametersArray.Add(parameterDefinition(path));
            jsonObject[name] = path;
        }        
        
        // Each asset gets four parameter entries (State, Last recalled, Dirty, Version) plus
        // Update and Recall exec action groups aimed at that asset alone.
        void SetupAssetObject(JsonObject jsonAsset, string type, string group, string preset, string asset)
        {
            SetupParameter(jsonAsset, asset, "State", "/configuration/device/devicestate", () => CreateViewParameterState(asset));
            
            // Last recalled and Dirty are scoped by type and group, so asset A in group G of type
            // T maps to "/Presets/T/G/Last recalled". The same asset under another group gets a
            // second definition.
            string pathLastRecalled = $"/Presets/{type}/{group}/Last recalled";
            SetupParameter(jsonAsset, asset, "Last recalled", pathLastRecalled, () => CreateViewParameterLastRecalled(asset, pathLastRecalled));
            
            string pathDirty = $"/Presets/{type}/{group}/Dirty";
            SetupParameter(jsonAsset, asset, "Dirty", pathDirty, () => CreateViewParameterDirty(asset, pathDirty));
            
            // Keyed by the asset name rather than "$", so each asset gets its own Version
            // definition.
            SetupParameter(jsonAsset, asset, "Version", "/Presets/Version", () => CreateViewParameterVersion(asset));
            
            string updateKey = $"{type}|{group}|{preset}|{asset}|Update";
            SetupActionGroup(jsonAsset, "Update", updateKey, (string path) => CreateViewActionGroupUpdate(path, asset, type, group, preset), (string path) => CreateViewParameterExec(asset, path));
            
            string recallKey = $"{type}|{group}|{preset}|{asset}|Recall";
            SetupActionGroup(jsonAsset, "Recall", recallKey, (string path) => CreateViewActionGroupRecall(path, asset, type, group, preset), (string path) => CreateViewParameterExec(asset, path));
        }
        
        // The preset node gets majority action groups that read the per-asset Last recalled and
        // Dirty values. It also gets exec action groups that update or recall the preset on all
        // its assets at once. Their parameters use asset "$".
        void SetupPresetObject(JsonObject jsonPreset, string type, string group, string preset, IEnumerable<string> assets)
        {
            string lastRecalledKey = $"{type}|{group}|{preset}|{string.Join("|", assets)}|Last recalled";
            SetupActionGroup(jsonPreset, "Last recalled", lastRecalledKey, (string path) => CreateViewActionGroupLastRecalled(path, type, group, assets), (string path) => CreateViewParameterLastRecalled("$", path));

            string dirtyKey = $"{type}|{group}|{preset}|{string.Join("|", assets)}|Dirty";
            SetupActionGroup(jsonPreset, "Dirty", dirtyKey, (string path) => CreateViewActionGroupDirty(path, type, group, assets), (string path) => CreateViewParameterDirty("$", path));

            string updateKey = $"{type}|{group}|{preset}|{string.Join("|", assets)}|Update";
            SetupActionGroup(jsonPreset, "Update", updateKey, (string path) => CreateViewActionGroupUpdate(path, assets, type, group, preset), (string path) => CreateViewParameterExec("$", path));

            string recallKey = $"{type}|{group}|{preset}|{string.Join("|", assets)}|Recall";
            SetupActionGroup(jsonPreset, "Recall", recallKey, (string path) => CreateViewActionGroupRecall(path, assets, type, group, preset), (string path) => CreateViewParameterExec("$", path));
        }
        
        // Group nodes get only the two majority status action groups, built over the group's
        // distinct assets; Update and Recall exist only at preset and asset level.
        void SetupGroupObject(JsonObject jsonGroup, string type, string group, IEnumerable<string> assets)
        {
            string lastRecalledKey = $"{type}|{group}|{string.Join("|", assets)}|Last recalled";
            SetupActionGroup(jsonGroup, "Last recalled", lastRecalledKey, (string path) => CreateViewActionGroupLastRecalled(path, type, group, assets), (string path) => CreateViewParameterLastRecalled("$", path));

            string dirtyKey = $"{type}|{group}|{string.Join("|", assets)}|Dirty";
            SetupActionGroup(jsonGroup, "Dirty", dirtyKey, (string path) => CreateViewActionGroupDirty(path, type, group, assets), (string path) => CreateViewParameterDirty("$", path));
        }
    }

    /// <summary>
    /// Set once for the type, so action-group paths from separate CreateView calls share one
    /// prefix.
    /// </summary>
    static string _actionGroupPrefix = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Never reset in this code, so path numbers keep rising across CreateView calls.
    /// </summary>
    static long _actionGroupSequence = 1;
    
    /// <summary>
    /// Every view node carries ".$.presets.aux" naming its kind: root, type, group, preset or
    /// asset.
    /// </summary>
    static JsonObject CreateViewRootNode()
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.root" }
        };
    }    
    
    static JsonObject CreateViewTypeNode(string name)
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.type" },
            { "Name", name }
        };
    }    
    
    static JsonObject CreateViewGroupNode(string name)
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.group" },
            { "Name", name }
        };
    }

    static JsonObject CreateViewPresetNode(string name)
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.preset" },
            { "Name", name }
        };                
    }

    static JsonObject CreateViewAssetNode(string name)
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.asset" },
            { "Name", name }
        };                
    }
    
    static JsonObject CreateViewParameterNode(string path)
    {
        return new JsonObject
        {
            { ".$.presets.aux", ".$.presets.aux.parameter" },
            { "Name", path }
        };
    }

    static JsonObject CreateViewParameterGeneric(string asset, string path)
    {
        return new JsonObject
        {
            {"data", new JsonObject
                {{ "idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", path}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", path},
                    {"_type", "string"},
                    {"_access", "ro"},
                    {"_default", ""}
                }}}
            }            
        };
    }

    /// <summary>
    /// State always points at the fixed device-state path, whatever the type, group or preset.
    /// </summary>
    static JsonObject CreateViewParameterState(string asset)
    {
        return new JsonObject
        {
            {"data", new JsonObject
                {{ "idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", "/configuration/device/devicestate"}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", "State"},
                    {"_type", "string"},
                    {"_access", "ro"},
                    {"_default", ""}
                }}}
            }            
        };
    }

    static JsonObject CreateViewParameterLastRecalled(string asset, string path)
    {
        return new JsonObject
        {
            {"data", new JsonObject {
                {"idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", path}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", "Last recalled"},
                    {"_type", "string"},
                    {"_access", "ro"},
                    {"_default", ""}
                }}}
            }            
        };
    }

    /// <summary>
    /// Dirty is typed boolean with default false; the other status parameters here are strings
    /// defaulting to "".
    /// </summary>
    static JsonObject CreateViewParameterDirty(string asset, string path)
    {
        return new JsonObject
        {
            {"data", new JsonObject {
                {"idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", path}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", "Dirty"},
                    {"_type", "boolean"},
                    {"_access", "ro"},
                    {"_default", false}
                }}}
            }            
        };
    }

    static JsonObject CreateViewParameterVersion(string asset)
    {
        return new JsonObject
        {
            {"data", new JsonObject {
                {"idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", "/Presets/Version"}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", "Version"},
                    {"_type", "string"},
                    {"_access", "ro"},
                    {"_default", ""}
                }}}
            }            
        };
    }

    /// <summary>
    /// A writable float from 0 to 1 with default 1. It is paired with each Update and Recall
    /// action-group path.
    /// </summary>
    static JsonObject CreateViewParameterExec(string asset, string path)
    {
        return new JsonObject
        {
            {"data", new JsonObject {
                {"idInfo", new JsonObject {
                    {"assetId", asset},
                    {"path", path}
                }},
                {"hcontrolInfo", new JsonObject {
                    {"_kind", "param"},
                    {"_name", "Exec Action Group"},
                    {"_type", "float"},
                    {"_access", "rw"},
                    {"_max", 1d},
                    {"_min", 0d},
                    {"_default", 1d}
                }}}
            }            
        };
    }
    
    /// <summary>
    /// data1 holds the target asset name, or several names joined by "|", and data2 holds the
    /// command text.
    /// </summary>
    static JsonObject CreateViewActionGroupExec(string path, string data1, string data2)
    {
        return new JsonObject
        {
            { "path", path },
            { "outputRule", "exec" },
            { "data1", data1 },
            { "data2", data2 }
        };
    }

    /// <summary>
    /// For type T, group G and preset P, data2 reads exec {"path" : "/Presets", "command" :
    /// "update","arguments" : {"preset type" : "T", "group name" : "G", "preset name" : "P"}}.
    /// </summary>
    static JsonObject CreateViewActionGroupUpdate(string path, string asset, string type, string group, string preset)
    {
        // Values are escaped as JSON string content, so a quote or backslash in a type, group or
        // preset name stays part of that name.
        return CreateViewActionGroupExec(path, asset,
            $"exec {{\"path\" : \"/Presets\", \"command\" : \"update\"," +
            $"\"arguments\" : {{\"preset type\" : \"{JsonEncodedText.Encode(type)}\", \"group name\" : \"{JsonEncodedText.Encode(group)}\", \"preset name\" : \"{JsonEncodedText.Encode(preset)}\"}}}}"
        );
    }

    /// <summary>
    /// Targets several assets by joining their names with "|". For example, [A, B] gives data1
    /// "A|B", and an empty list gives "".
    /// </summary>
    static JsonObject CreateViewActionGroupUpdate(string path, IEnumerable<string> assets, string type, string group, string preset)
    {
        return CreateViewActionGroupUpdate(path, string.Join("|", assets), type, group, preset);
    }

    /// <summary>
    /// Builds the same command text as the update variant, with command "recall".
    /// </summary>
    static JsonObject CreateViewActionGroupRecall(string path, string asset, string type, string group, string preset)
    {
        return CreateViewActionGroupExec(path, asset,
            $"exec {{\"path\" : \"/Presets\", \"command\" : \"recall\"," +
            $"\"arguments\" : {{\"preset type\" : \"{JsonEncodedText.Encode(type)}\", \"group name\" : \"{JsonEncodedText.Encode(group)}\", \"preset name\" : \"{JsonEncodedText.Encode(preset)}\"}}}}"
        );
    }

    static JsonObject CreateViewActionGroupRecall(string path, IEnumerable<string> assets, string type, string group, string preset) 
    {
        return CreateViewActionGroupRecall(path, string.Join("|", assets), type, group, preset);
    }
    
    /// <summary>
    /// Unlike exec groups, these carry an inputRule and no data2; data1 lists the source paths
    /// joined by "|".
    /// </summary>
    static JsonObject CreateViewActionGroupMajority(string path, string data1)
    {
        return new JsonObject
        {
            { "path", path },
            { "inputRule", "majority" },
            { "data1", data1 }
        };
    }
    
    static JsonObject CreateViewActionGroupLastRecalled(string path, string type, string group, IEnumerable<string> assets)
    {
        // Prefixes each asset name onto its status path. Assets A and B in type T, group G give
        // "A/Presets/T/G/Last recalled|B/Presets/T/G/Last recalled".
        return CreateViewActionGroupMajority(path, string.Join("|", assets.Select(elem => $"{elem}/Presets/{type}/{group}/Last recalled")));
    }    
    
    /// <summary>
    /// Built the same way as Last recalled, using the Dirty path.
    /// </summary>
    static JsonObject CreateViewActionGroupDirty(string path, string type, string group, IEnumerable<string> assets)
    {
        return CreateViewActionGroupMajority(path, string.Join("|", assets.Select(elem => $"{elem}/Presets/{type}/{group}/Dirty")));
    }
}
