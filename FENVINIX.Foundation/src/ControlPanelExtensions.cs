/*
 * Turns a control-panel JSON layout into a per-page list of unique parameter subscriptions, and
 * provides helpers that edit the layout as mutable JSON nodes. ExtractBindings walks each page's
 * nested "sections" and "controls". It sends each control, by its "className", through a lookup
 * table to a handler that picks one or more value formats, and the handlers gather
 * asset/path/format triples in a dictionary shared across that page. ConvertPage then sorts those
 * triples, marks each with the cache's "poll" flag and emits them under the page name. The other
 * public helpers find elements by name, merge named overrides, expand a repeater section into
 * numbered copies and rewrite binding asset ids across a tree.
 */
#nullable enable

using System;
using System.Text.Json;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace FENVINIX.Foundation;

public static class ControlPanelExtensions
{
	/// <summary>
	/// Always returns an object of the form {"pages": [...]}, with an empty array when the panel is
	/// undefined or has no "pages" array. Each page gets its own bindings dictionary, so duplicates
	/// merge only within one page. Pages without a properties.name are dropped from the result.
	/// </summary>
	public static JsonObject ExtractBindings(
		this JsonElement jsonPanel,
		ParameterInformationCache parameterInformation,
		ILogger logger
		)
	{
		logger.Debug()?.Invoke($"");

		JsonArray jsonPages = new();

		// A default JsonElement has kind Undefined, for example when no panel was loaded, so the
		// method stops before any property lookup on it.
		if (jsonPanel.ValueKind == JsonValueKind.Undefined)
		{
			return new JsonObject()
			{
				["pages"] = jsonPages
			};
		}

		JsonElement jsonPanelPages = jsonPanel.GetOptionalProperty("pages");

		if (jsonPanelPages.ValueKind != JsonValueKind.Array)
		{
			return new JsonObject()
			{
				["pages"] = jsonPages
			};
		}

		foreach (JsonElement jsonPage in jsonPanelPages.EnumerateArray())
		{
			// Keyed by "asset|path|format", so the same parameter in two formats yields two
			// entries, but the same triple from two controls yields one.
			Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings = new();

			// The page's nested sections are gathered before its own controls. The order does not
			// affect the output, because ConvertPage sorts the bindings by key.
			ExtractBindingsSections(jsonPage, parameterInformation, bindings);
			ExtractBindingsComponents(jsonPage, parameterInformation, bindings);

			// Null here means the page had no name, and such a page is skipped rather than
			// emitted.
			JsonObject? jsonPageBindings = ConvertPage(jsonPage, bindings, parameterInformation);

			if (jsonPageBindings == null)
			{
				continue;
			}

			jsonPages.Add(jsonPageBindings);

			// For a page with three bindings of which one polls, this logs non-poll = 2, poll = 1,
			// total = 3.
			logger.Debug()?.Invoke(
				$"page = {jsonPageBindings.GetOptionalPropertyString("name")}   " +
				$"non-poll = {CountBindings(jsonPageBindings.GetOptionalPropertyAsArray("bindings"), false)}   " +
				$"poll = {CountBindings(jsonPageBindings.GetOptionalPropertyAsArray("bindings"), true)}   " +
				$"total = {jsonPageBindings.GetOptionalPropertyAsArray("bindings")?.Count}"
				);
		}

		return new JsonObject()
		{
			["pages"] = jsonPages
		};
	}

	/// <summary>
	/// Recurses depth-first through nested "sections", collecting the controls found at every level
	/// into the same dictionary. The caller handles the page's own top-level "controls".
	/// </summary>
	static void ExtractBindingsSections(JsonElement jsonParent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		foreach (JsonElement element in jsonParent.GetOptionalProperty("sections").EnumerateArray())
		{
			ExtractBindingsSections(element, parameterInformation, bindings);
			ExtractBindingsComponents(element, parameterInformation, bindings);
		}
	}

	/// <summary>
	/// Maps a control className to the handler and formats used for its bindings. Class names
	/// absent here, such as Image, Panel or Group, produce no bindings. Spinner is the only entry
	/// with two formats, so each of its bindings subscribes twice. To support a new control, add an
	/// entry here; the keys are literals matching the ClassName constants.
	/// </summary>
	static Dictionary<string, Action<JsonElement, ParameterInformationCache, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat>>> ExtractBindingsFunc = new()
	{
		{ "Talvitra.Designer.Button", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Calendar", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "string" ]) },
		{ "Talvitra.Designer.Checkbox", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Compressor", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponentGraph(jsonComponent, parameterInformation, bindings) },
		{ "Talvitra.Designer.Crossover", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponentGraph(jsonComponent, parameterInformation, bindings) },
		{ "Talvitra.Designer.Dropdown", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "number" ]) },
		{ "Talvitra.Designer.Fader", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Gauge", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.EQGraph", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponentGraph(jsonComponent, parameterInformation, bindings) },
		{ "Talvitra.Designer.Label", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "string" ]) },
		{ "Talvitra.Designer.LED", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponentLed(jsonComponent, parameterInformation, bindings) },
		{ "Talvitra.Designer.Meter", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Radio", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Region", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Rotary", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Oval", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Rectangle", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
		{ "Talvitra.Designer.Spinner", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm", "string" ]) },
		{ "Talvitra.Designer.InputField", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponentTextField(jsonComponent, parameterInformation, bindings) },
		{ "Talvitra.Designer.Toggle", (JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings) => ExtractBindingsComponent(jsonComponent, parameterInformation, bindings, [ "norm" ]) },
	};

	/// <summary>
	/// Only controls whose non-empty className has a table entry contribute bindings; controls with
	/// an unknown or missing className are silently ignored.
	/// </summary>
	static void ExtractBindingsComponents(JsonElement jsonParent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		foreach (JsonElement jsonComponent in jsonParent.GetOptionalProperty("controls").EnumerateArray())
		{
			string className = jsonComponent.GetOptionalPropertyString("className");

			if (!String.IsNullOrEmpty(className))
			{
				// On a miss TryGetValue leaves action null, which the following check relies on.
				ExtractBindingsFunc.TryGetValue(className, out Action<JsonElement, ParameterInformationCache, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat>>? action);

				if (action != null)
				{
					action(jsonComponent, parameterInformation, bindings);
				}
			}
		}
	}

	/// <summary>
	/// Every binding with both assetId and path set is recorded once per listed format. For
	/// example, a Spinner binding with asset "A" and path "p" adds keys "A|p|norm" and
	/// "A|p|string".
	/// </summary>
	static void ExtractBindingsComponent(JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings, string[] formats)
	{
		foreach (JsonElement jsonBinding in jsonComponent.GetOptionalProperty("parameterBindings").EnumerateArray())
		{
			string asset = jsonBinding.GetOptionalPropertyString("assetId");

			if (String.IsNullOrEmpty(asset))
			{
				continue;
			}

			string path = jsonBinding.GetOptionalPropertyString("path");

			if (String.IsNullOrEmpty(path))
			{
				continue;
			}

			foreach (string format in formats)
			{
				ProcessBinding(asset, path, format, bindings);
			}
		}
	}

	/// <summary>
	/// Graph-style controls choose the format per binding from the suffix of its "controlValue".
	/// Bindings with an empty controlValue, or with a suffix not listed below, add nothing. The
	/// first matching branch wins, so branch order matters when one suffix ends another.
	/// </summary>
	static void ExtractBindingsComponentGraph(JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		foreach (JsonElement jsonBinding in jsonComponent.GetOptionalProperty("parameterBindings").EnumerateArray())
		{
			string asset = jsonBinding.GetOptionalPropertyString("assetId");

			if (String.IsNullOrEmpty(asset))
			{
				continue;
			}

			string path = jsonBinding.GetOptionalPropertyString("path");

			if (String.IsNullOrEmpty(path))
			{
				continue;
			}

			string controlValue = jsonBinding.GetOptionalPropertyString("controlValue");

			if (String.IsNullOrEmpty(controlValue))
			{
				continue;
			}

			// The suffix tests are ordinal and case-sensitive, so "masterEnable" does not match
			// "enable" and reaches its own branch further down. Likewise, "filterType" does not
			// end in "filter" and falls through to the "filterType" branch.
			if (controlValue.EndsWith("enable", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "norm", bindings);
			}
			else if (controlValue.EndsWith("level", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("active", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "norm", bindings);
			}
			else if (controlValue.EndsWith("isModified", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "norm", bindings);
			}
			else if (controlValue.EndsWith("gain", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("frequency", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("slope", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "string", bindings);
			}
			else if (controlValue.EndsWith("factor", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("filter", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "string", bindings);
			}
			else if (controlValue.EndsWith("bandWidth", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("filterType", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "string", bindings);
			}
			else if (controlValue.EndsWith("threshold", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("ratio", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "number", bindings);
			}
			else if (controlValue.EndsWith("masterEnable", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "norm", bindings);
			}
		}
	}

	/// <summary>
	/// LEDs take their format from the parameter metadata rather than the control. A
	/// data.hcontrolInfo._type of exactly "string" gives the string format, and any other _type
	/// value gives norm.
	/// </summary>
	static void ExtractBindingsComponentLed(JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		foreach (JsonElement jsonBinding in jsonComponent.GetOptionalProperty("parameterBindings").EnumerateArray())
		{
			string asset = jsonBinding.GetOptionalPropertyString("assetId");

			if (String.IsNullOrEmpty(asset))
			{
				continue;
			}

			string path = jsonBinding.GetOptionalPropertyString("path");

			if (String.IsNullOrEmpty(path))
			{
				continue;
			}

			if (String.Equals(parameterInformation.GetParameterInformation(asset, path).GetOptionalProperty("data").GetOptionalProperty("hcontrolInfo").GetOptionalPropertyString("_type"), "string", StringComparison.Ordinal))
			{
				ProcessBinding(asset, path, "string", bindings);
			}
			else
			{
				ProcessBinding(asset, path, "norm", bindings);
			}
		}
	}

	/// <summary>
	/// The format is fixed for the whole component from its "type" property. Only an exact,
	/// case-sensitive "number" gives number, and every other value gives string, which is then
	/// applied to each valid binding.
	/// </summary>
	static void ExtractBindingsComponentTextField(JsonElement jsonComponent, ParameterInformationCache parameterInformation, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		string format = String.Equals(jsonComponent.GetOptionalPropertyString("type"), "number", StringComparison.Ordinal) ? "number" : "string";

		foreach (JsonElement jsonBinding in jsonComponent.GetOptionalProperty("parameterBindings").EnumerateArray())
		{
			string asset = jsonBinding.GetOptionalPropertyString("assetId");

			if (String.IsNullOrEmpty(asset))
			{
				continue;
			}

			string path = jsonBinding.GetOptionalPropertyString("path");

			if (String.IsNullOrEmpty(path))
			{
				continue;
			}

			ProcessBinding(asset, path, format, bindings);
		}
	}

	/// <summary>
	/// The first occurrence of a triple is kept and later duplicates are ignored. The composite key
	/// is also stored in the record so that ConvertPage can sort by it.
	/// </summary>
	static void ProcessBinding(string asset, string path, string format, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings)
	{
		string key = $"{asset}|{path}|{format}";

		if (!bindings.ContainsKey(key))
		{
			bindings.Add(key, new SubscriptionCacheTypes.AssetPathFormat(key, asset, path, format));
		}
	}

	/// <summary>
	/// Counts bindings whose "poll" flag equals the requested value, treating a missing or null
	/// flag as false. A null array counts as empty, giving zero.
	/// </summary>
	static int CountBindings(JsonArray? jsonBindings, bool poll)
	{
		int count = 0;

		foreach (JsonObject? jsonNode in jsonBindings ?? new())
		{
			if ((jsonNode?.GetOptionalPropertyBool("poll") ?? false) == poll)
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// Reads the page name from properties.name and returns null when it is empty, which tells the
	/// caller to skip the page.
	/// </summary>
	static JsonObject? ConvertPage(JsonElement jsonPage, Dictionary<string, SubscriptionCacheTypes.AssetPathFormat> bindings, ParameterInformationCache parameterInformation)
	{
		string pageName = jsonPage.GetOptionalProperty("properties").GetOptionalPropertyString("name");

		if (String.IsNullOrEmpty(pageName))
		{
			return null;
		}

		JsonArray jsonBindings = new();

		// Sorting by the composite key makes the output order independent of the order in which
		// controls were found. "poll" is taken from the parameter cache's flag for each asset and
		// path.
		foreach (SubscriptionCacheTypes.AssetPathFormat elem in bindings.Values.OrderBy(elem => elem.Key))
		{
			jsonBindings.Add(new JsonObject()
			{
				["asset"] = elem.Asset,
				["path"] = elem.Path,
				["format"] = elem.Format,
				["poll"] = parameterInformation.HasFlag(elem.Asset, elem.Path, "poll")
			});
		}

		return new JsonObject()
		{
			["name"] = pageName,
			["bindings"] = jsonBindings
		};
	}

	/// <summary>
	/// Compares the value found under "properties" case-insensitively. It returns false when json
	/// is null, has no properties object or lacks the property.
	/// </summary>
	public static bool HasPropertyString(JsonObject? json, string property, string value)
	{
		if (GetPropertyString(json, property) is not string valueFromProperty)
		{
			return false;
		}

		return String.Equals(value, valueFromProperty, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Only looks inside the "properties" child object, never at top-level keys. It returns null
	/// when json or that object is missing.
	/// </summary>
	public static string? GetPropertyString(JsonObject? json, string property)
	{
		JsonObject? jsonProperties = json?.GetOptionalPropertyAsObject("properties");

		if (jsonProperties == null)
		{
			return null;
		}

		return jsonProperties.GetOptionalPropertyString(property);
	}

	/// <summary>
	/// Does nothing when there is no properties object; it never creates one, so a value set on
	/// such a node is dropped.
	/// </summary>
	public static void SetPropertyString(JsonObject? json, string property, string value)
	{
		JsonObject? jsonProperties = json?.GetOptionalPropertyAsObject("properties");

		if (jsonProperties == null)
		{
			return;
		}

		jsonProperties[property] = value;
	}

	/// <summary>
	/// Searches in this order: the node itself, then its direct controls (not recursed into), then
	/// each section, checked by name and then searched recursively. The first match in that
	/// depth-first order is returned as the live node, so edits to the result change the original
	/// tree.
	/// </summary>
	public static JsonObject? FindByName(JsonObject json, string name)
	{
		if (HasPropertyString(json, "name", name))
		{
			return json;
		}

		JsonArray? controls = json.GetOptionalPropertyAsArray("controls");

		if (controls != null && controls.Count > 0)
		{
			foreach (JsonNode? control in controls)
			{
				if (control != null && control.GetValueKind() == JsonValueKind.Object && HasPropertyString(control.AsObject(), "name", name))
				{
					return control.AsObject();
				}
			}
		}

		JsonArray? sections = json.GetOptionalPropertyAsArray("sections");

		if (sections != null && sections.Count > 0)
		{
			foreach (JsonNode? section in sections)
			{
				if (section != null && section.GetValueKind() == JsonValueKind.Object)
				{
					if (HasPropertyString(section.AsObject(), "name", name))
					{
						return section.AsObject();
					}

					JsonObject? found = FindByName(section.AsObject(), name);

					if (found != null)
					{
						return found;
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// The override object is keyed by element name. This node, each of its direct controls and,
	/// recursively, every section and its controls are merged with the entry matching their name,
	/// if one exists.
	/// </summary>
	public static void ApplyOverride(JsonObject json, JsonObject jsonOverride)
	{
		ApplyNamedOverride(json, jsonOverride);

		JsonArray? controls = json.GetOptionalPropertyAsArray("controls");

		if (controls != null && controls.Count > 0)
		{
			foreach (JsonNode? control in controls)
			{
				if (control != null && control.GetValueKind() == JsonValueKind.Object)
				{
					ApplyNamedOverride(control.AsObject(), jsonOverride);
				}
			}
		}

		JsonArray? sections = json.GetOptionalPropertyAsArray("sections");

		if (sections != null && sections.Count > 0)
		{
			foreach (JsonNode? section in sections)
			{
				if (section != null && section.GetValueKind() == JsonValueKind.Object)
				{
					ApplyOverride(section.AsObject(), jsonOverride);
				}
			}
		}
	}

	/// <summary>
	/// Elements whose properties.name is blank are never overridden, and names are matched exactly
	/// against the override's keys.
	/// </summary>
	internal static void ApplyNamedOverride(JsonObject json, JsonObject jsonOverride)
	{
		string? name = GetPropertyString(json, "name");

		if (String.IsNullOrWhiteSpace(name))
		{
			return;
		}

		JsonObject? jsonNamedOverride = jsonOverride?.GetOptionalPropertyAsObject(name);

		if (jsonNamedOverride == null)
		{
			return;
		}

		MergeOverride(json, jsonNamedOverride);
	}

	/// <summary>
	/// Nested objects are merged recursively, while values and arrays replace the existing property
	/// wholesale, so arrays are never merged element by element. Values are deep-cloned because a
	/// JsonNode can belong to only one parent. A null override value matches neither branch, so an
	/// override cannot remove a property. For example, merging {"properties":{"color":"blue"}} into
	/// {"properties":{"name":"x","color":"red"}} changes color and keeps name.
	/// </summary>
	internal static void MergeOverride(JsonObject json, JsonObject jsonOverride)
	{
		foreach (KeyValuePair<string, JsonNode?> jsonOverrideNode in jsonOverride)
		{
			if (jsonOverrideNode.Value is JsonObject)
			{
				if (!json.TryGetPropertyValue(jsonOverrideNode.Key, out JsonNode? jsonNode) || jsonNode == null)
				{
					json[jsonOverrideNode.Key] = jsonOverrideNode.Value.DeepClone();
				}
				else
				{
					// AsObject throws if the existing node is an array or a value, so the two
					// trees must have the same shape wherever the override holds an object.
					MergeOverride(jsonNode.AsObject(), jsonOverrideNode.Value.AsObject());
				}
			}
			else if (jsonOverrideNode.Value is JsonValue || jsonOverrideNode.Value is JsonArray)
			{
				json[jsonOverrideNode.Key] = jsonOverrideNode.Value.DeepClone();
			}
		}
	}

	/// <summary>
	/// Replaces the sections of the named element with count copies of its first section, and
	/// discards any other sections. With indexer "ch" and count 3, every "ch#" in the template
	/// becomes "ch1", "ch2" and "ch3" in the respective copies, and a template named "row" yields
	/// names "row-1", "row-2" and "row-3". A count of zero or less leaves the sections empty.
	/// </summary>
	public static void ApplyRepeater(JsonObject json, string name, string indexer, int count)
	{
		JsonObject? target = FindByName(json, name);

		if (target == null)
		{
			return;
		}

		JsonArray? jsonSections = target.GetOptionalPropertyAsArray("sections");

		if (jsonSections == null)
		{
			return;
		}

		JsonObject? jsonSection = jsonSections.FirstOrDefault() as JsonObject;

		if (jsonSection == null)
		{
			return;
		}

		string? id = GetPropertyString(jsonSection, "name");

		if (string.IsNullOrWhiteSpace(id))
		{
			return;
		}

		// The template is serialized before the array is cleared. This keeps the template text
		// available and lets the textual replacement reach every string in it, including names and
		// binding paths; each copy is parsed into an independent tree.
		string card = jsonSection.ToJsonString();

		jsonSections.Clear();

		// Indices run from 1 to count inclusive.
		for (int i = 1; i < count + 1; i++)
		{
			string cardImpl = card.Replace(indexer + "#", $"{indexer}{i}");

			// The parsed copy is cast to JsonObject, so jsonCopy is null if the text does not
			// parse to an object.
			JsonObject? jsonCopy = JsonExtensions.LoadNodeFromText(cardImpl, false) as JsonObject;

			SetPropertyString(jsonCopy, "name", $"{id}-{i}");

			jsonSections.Add(jsonCopy);
		}
	}

	/// <summary>
	/// Walks the whole tree and sets "assetId" on every object item of any "parameterBindings"
	/// array, so one layout can be retargeted to another asset. Items inside a parameterBindings
	/// array are not searched further. The walk recurses into every other object and into the
	/// object items of other arrays.
	/// </summary>
	public static void ApplyParameterBindingAssetOverride(JsonObject json, string asset)
	{
		foreach (KeyValuePair<string, JsonNode?> jsonNode in json)
		{
			if (String.Equals(jsonNode.Key, "parameterBindings"))
			{
				if (jsonNode.Value is JsonArray value)
				{
					foreach (JsonNode? jsonItem in value)
					{
						if (jsonItem != null && jsonItem.GetValueKind() == JsonValueKind.Object)
						{
							// Only a property of the child item is assigned, so the dictionary of
							// the object being enumerated is not modified during the loop.
							jsonItem.AsObject()["assetId"] = asset;
						}
					}
				}
			}
			else if (jsonNode.Value is JsonObject jsonObject)
			{
				ApplyParameterBindingAssetOverride(jsonObject, asset);
			}
			else if (jsonNode.Value is JsonArray jsonArray)
			{
				foreach (JsonNode? jsonItem in jsonArray)
				{
					if (jsonItem != null && jsonItem.GetValueKind() == JsonValueKind.Object)
					{
						ApplyParameterBindingAssetOverride(jsonItem.AsObject(), asset);
					}
				}
			}
		}
	}

	/// <summary>
	/// Designer class names used in panel JSON. Panel, Page, Group, FixedSection, FluidSection and
	/// Image have no entry in the binding table, so controls of these classes yield no bindings.
	/// </summary>
	public static class ClassName
	{
		public const string Panel = "Talvitra.Designer.Panel";
		public const string Page = "Talvitra.Designer.Page";
		public const string Group = "Talvitra.Designer.Group";
		public const string FixedSection = "Talvitra.Designer.Section";
		public const string FluidSection = "Talvitra.Designer.FluidSection";
		public const string Button = "Talvitra.Designer.Button";
		public const string Calendar = "Talvitra.Designer.Calendar";
		public const string CheckBox = "Talvitra.Designer.Checkbox";
		public const string Compressor = "Talvitra.Designer.Compressor";
		public const string Crossover = "Talvitra.Designer.Crossover";
		public const string Dropdown = "Talvitra.Designer.Dropdown";
		public const string Fader = "Talvitra.Designer.Fader";
		public const string Gauge = "Talvitra.Designer.Gauge";
		public const string EqGraph = "Talvitra.Designer.EQGraph";
		public const string Image = "Talvitra.Designer.Image";
		public const string Label = "Talvitra.Designer.Label";
		public const string Led = "Talvitra.Designer.LED";
		public const string Meter = "Talvitra.Designer.Meter";
		public const string Radio = "Talvitra.Designer.Radio";
		public const string Region = "Talvitra.Designer.Region";
		public const string Rotary = "Talvitra.Designer.Rotary";
		public const string Oval = "Talvitra.Designer.Oval";
		public const string Rectangle = "Talvitra.Designer.Rectangle";
		public const string Spinner = "Talvitra.Designer.Spinner";
		public const string TextField = "Talvitra.Designer.InputField";
		public const string Toggle = "Talvitra.Designer.Toggle";
	}
}
