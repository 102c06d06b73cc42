/*
 * Validates and unpacks the command requests that arrive as a command name plus optional JSON
 * arguments, and maps preset operation results to a success flag and message. IsValidRawCommand
 * splits a raw "exec {json}" line into path, command and arguments; the checksum, preset and reset
 * validators then each check one command name and the shape of its arguments. Every validator
 * returns false on any mismatch rather than throwing, so callers can try them in turn. Preset
 * recall and update share IsValidPresetArguments.
 */
namespace FENVINIX.Foundation;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

public static class ExecuteExtensions
{
    #region Checksum
    public const string CommandChecksum = "checksum";
    public const string ArgumentChecksumPath = "path";
    public const string ArgumentChecksumAlgorithm = "alg";

    /// <summary>
    /// Succeeds only when the command matches "checksum" ignoring case and the arguments are an
    /// object with both "path" and "alg" holding JSON strings. Callers should use the out values
    /// only when it returns true.
    /// </summary>
    public static bool IsValidChecksumCommand(string command, JsonNode? arguments, out string parametersPath, out string algorithm)
    {
        parametersPath = algorithm = null!;
        // Unlike the preset and reset checks, which compare case-sensitively, this one accepts
        // "Checksum" or "CHECKSUM" too.
        if (!string.Equals(command, CommandChecksum, StringComparison.OrdinalIgnoreCase))
            return false;

        var args = arguments as JsonObject;
        if (args == null)
            return false;

        if (!args.TryGetPropertyValue(ArgumentChecksumPath, out JsonNode? pathNode))
            return false;
        if (pathNode == null)
            return false;
        if (pathNode.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return false;
        if (!pathNode.AsValue().TryGetValue(out parametersPath!))
            return false;

        if (!args.TryGetPropertyValue(ArgumentChecksumAlgorithm, out JsonNode? algNode))
            return false;
        if (algNode == null)
            return false;
        if (algNode.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return false;
        if (!algNode.AsValue().TryGetValue(out algorithm!))
            return false;

        return true;
    }
    #endregion

    #region Raw (Command Arguments)
    /// <summary>
    /// The text must begin with "exec", followed by a JSON object; for example "exec
    /// {\"path\":\"p\",\"command\":\"reset\"}" yields path "p", command "reset" and null arguments.
    /// </summary>
    public static bool IsValidRawCommand(this string raw, out string? path, out string? command, out JsonNode? arguments)
    {
        path = command = null;
        arguments = null;

        if (!raw.StartsWith("exec", StringComparison.Ordinal))
            return false;

        int pos = raw.IndexOf('{', StringComparison.Ordinal);
        // A '{' can never sit at index 0 here because "exec" comes first, so a result of 0 or less
        // means there is no brace at all.
        if (pos <= 0)
            return false;

        // Everything from the first '{' to the end is parsed, so any text after the JSON object
        // becomes part of the parse input.
        string jsonText = raw.Substring(pos, raw.Length - pos);
        JsonObject? json = JsonExtensions.LoadNodeFromText(jsonText, false, null) as JsonObject;
        if (json == null || json.GetValueKind() != System.Text.Json.JsonValueKind.Object)
            return false;

        // This reads the "path" property; the name is shared with the checksum argument constant.
        path = JsonExtensions.GetOptionalPropertyString(json, ArgumentChecksumPath);
        if (path == null)
            return false;

        command = JsonExtensions.GetOptionalPropertyString(json, "command");
        if (command == null)
            return false;

        // Arguments are optional and may be any JSON kind; the per-command validators decide what
        // shape they accept.
        arguments = JsonExtensions.GetOptionalPropertyAsNode(json, "arguments");
        return true;
    }
    #endregion
    #region Presets
    public const string CommandPathCommands = "configuration/commands";
    public const string CommandPathPresets = "presets";
    public const string CommandPresetGet = "get";
    public const string CommandPresetSet = "set";

    // recall and update require parameters
    public const string CommandPresetRecall = "recall";
    public const string CommandPresetUpdate = "update";

    public const string ArgumentPresetDefinition = "definition";
    public const string ArgumentPresetType = "preset type";
    public const string ArgumentPresetGroup = "group name";
    public const string ArgumentPresetName = "preset name";

    /// <summary>
    /// Any arguments at all, even an empty object, make "get" invalid.
    /// </summary>
    public static bool IsValidPresetGetCommand(string command, JsonNode? arguments)
    {
        if (!string.Equals(command, CommandPresetGet, StringComparison.Ordinal))
            return false;

        if (arguments != null)
            return false;

        return true;
    }

    /// <summary>
    /// The "definition" argument must be Base64 of UTF-8 JSON text whose root is an object; for
    /// example "e30=" decodes to "{}" and gives an empty object.
    /// </summary>
    public static bool IsValidPresetSetCommand(string command, JsonNode? arguments, out JsonObject? jsonDefinition)
    {
        jsonDefinition = null;

        if (!string.Equals(command, CommandPresetSet, StringComparison.Ordinal))
            return false;

        JsonObject? args = arguments as JsonObject;
        if (args == null)
            return false;

        string? definition = JsonExtensions.GetOptionalPropertyString(args, ArgumentPresetDefinition);
        if (string.IsNullOrWhiteSpace(definition))
            return false;

        // Bad Base64 or malformed JSON throws, and the empty catch turns that into a false result.
        try
        {
            byte[] presetBytes = Convert.FromBase64String(definition);
            string presetString = System.Text.Encoding.UTF8.GetString(presetBytes);
            jsonDefinition = JsonNode.Parse(presetString) as JsonObject;
            // A root that parses but is not an object, such as an array, gives null here and so
            // false.
            return jsonDefinition != null;
        }
        catch
        {
        }
        return false;
    }

    public static bool IsValidPresetRecallCommand(string command, JsonNode? arguments, 
        out string? type, out string? group, out string? name)
    {
        type = group = name = null;
        if (!string.Equals(command, CommandPresetRecall, StringComparison.Ordinal))
            return false;
        // Recall and update differ only in the command name; both need the same type, group and
        // name arguments.
        return IsValidPresetArguments(arguments, out type, out group, out name);
    }

    public static bool IsValidPresetUpdateCommand(string command, JsonNode? arguments, 
        out string? type, out string? group, out string? name)
    {
        type = group = name = null;
        if (!string.Equals(command, CommandPresetUpdate, StringComparison.Ordinal))
            return false;
        return IsValidPresetArguments(arguments, out type, out group, out name);
    }

    /// <summary>
    /// Type and name must be non-blank strings; group is read but may be missing or blank. On
    /// failure the out values may already hold what was read before the failing check.
    /// </summary>
    public static bool IsValidPresetArguments(JsonNode? arguments, out string? type, out string? group, out string? name)
    {
        type = group = name = null;
        JsonObject? args = arguments as JsonObject;
        if (args == null)
            return false;

        type = JsonExtensions.GetOptionalPropertyString(args, ArgumentPresetType);
        if (string.IsNullOrWhiteSpace(type))
            return false;

        group = JsonExtensions.GetOptionalPropertyString(args, ArgumentPresetGroup);

        name = JsonExtensions.GetOptionalPropertyString(args, ArgumentPresetName);
        if (string.IsNullOrWhiteSpace(name))
            return false;

        return true;
    }

    /// <summary>
    /// Success, NoParameters and NoChanges count as success; InternalError, NoPresets, NoType,
    /// NoGroup and NoPreset count as failure. Any other enum value throws, so a new
    /// PresetExecuteResult member must be added here.
    /// </summary>
    public static (bool success,string result) PresetExecuteResultToExecuteResult(string command, string type, string group, string preset,
        PresetExecuteResult result)
    {
        if (result == PresetExecuteResult.Success)
            return (true, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.InternalError)
            return (false, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoPresets)
            return (false, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoType)
            return (false, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoGroup)
            return (false, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoPreset)
            return (false, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoParameters)
            return (true, PresetExecuteResultToString(command, type, group, preset, result));
        if (result == PresetExecuteResult.NoChanges)
            return (true, PresetExecuteResultToString(command, type, group, preset, result));
        throw new Exception("Unexpected");
    }

    public static string PresetExecuteResultToString(string command, string type, string group, string preset, PresetExecuteResult result)
    {
        return $"Preset execution result = \"{result}\" for command = \"{command}\" type = \"{type}\" group = \"{group}\" preset = \"{preset}\"";
    }
    #endregion
    #region Reset
    public const string CommandReset = "reset";

    /// <summary>
    /// A null level means the default device reset. That is the result when the arguments are null,
    /// when "level" is missing, JSON null or an empty string.
    /// </summary>
    public static bool IsValidResetCommand(string command, JsonNode? arguments, 
        out LocalDeviceHostDefinitions.ResetLevel? level)
    {
        level = null;
        if (!string.Equals(command, CommandReset, StringComparison.Ordinal))
            return false;

        if (arguments == null)
            return true; // no parameters: default device reset

        JsonObject? args = arguments as JsonObject;
        if (args == null)
            return false;

        JsonNode? node = JsonExtensions.GetOptionalPropertyAsNode(args, "level");
        if (node == null || node.GetValueKind() == System.Text.Json.JsonValueKind.Null)
            return true; // no level: default device reset
        // A non-string level such as a number is rejected before any parsing.
        if (node.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return false;

        if (!node.AsValue().TryGetValue(out string? text))
            return false;
        if (String.IsNullOrEmpty(text))
            return true; // no level: default device reset

        // The level name is matched ignoring case, so "Factory" and "factory" give the same member
        // if it exists.
        if (!Enum.TryParse<LocalDeviceHostDefinitions.ResetLevel>(text, true, out var value))
            return false;
        level = value;
        return true;
    }
    #endregion
}
