/*
 * Static helpers for reading, loading, merging and editing System.Text.Json data. Two families of
 * accessors mirror each other, one over read-only JsonElement and one over mutable JsonObject.
 * Mandatory getters throw a plain Exception naming the property, while optional getters return
 * null when the property is absent or of the wrong kind; the typed getters build on a single
 * lower-level lookup. Loaders read a file or text, can strip comments with two regex passes, and
 * turn failures into a logged null or undefined element rather than an exception. Merging folds
 * objects left to right into the first non-null one, so earlier sources win, and the path helpers
 * walk slash-separated names through nested objects.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FENVINIX.Foundation
{
    public static partial class JsonExtensions
    {
        #region JsonElement extensions
        /// <summary>
        /// Shared constants. A JsonValue can have only one parent, so ValueTrue, ValueFalse and
        /// ValueZero need DeepClone before being inserted into a tree more than once.
        /// </summary>
        public static readonly JsonElement True = JsonSerializer.SerializeToElement(true);
        public static readonly JsonElement False = JsonSerializer.SerializeToElement(false);
        public static readonly JsonValue ValueTrue = JsonValue.Create(true);
        public static readonly JsonValue ValueFalse = JsonValue.Create(false);
        public static readonly JsonValue ValueZero = JsonValue.Create(0);

        /// <summary>
        /// TryGetProperty works only on an object element. On any other kind, including the
        /// undefined default element, it throws InvalidOperationException before the
        /// missing-property message is reached. A property holding JSON null is returned as found.
        /// </summary>
        public static JsonElement GetMandatoryProperty(this JsonElement json, string property)
        {
            if (!json.TryGetProperty(property, out JsonElement element))
                throw new Exception($"Mandatory property \"{property}\" is missing");
            return element;
        }

        /// <summary>
        /// The kind check rejects numeric text such as "5" and JSON null. The serializer then
        /// converts to T, so a number that T cannot hold, such as 3.5 or 300 for byte, fails there
        /// with a JsonException rather than with the messages here.
        /// </summary>
        public static T GetMandatoryPropertyNumber<T>(this JsonElement json, string property)
            where T : struct
        {
            JsonElement element = GetMandatoryProperty(json, property);
            if (element.ValueKind != JsonValueKind.Number)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {element.ValueKind} expected type number");
            return JsonSerializer.Deserialize<T>(element);
        }

        public static bool GetMandatoryPropertyBool(this JsonElement json, string property)
        {
            JsonElement element = GetMandatoryProperty(json, property);
            // Only the two literal kinds pass; the string "true" and the number 1 are both
            // rejected.
            if (element.ValueKind != JsonValueKind.True &&
                element.ValueKind != JsonValueKind.False)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {element.ValueKind} expected type boolean");
            return element.ValueKind == JsonValueKind.True;
        }

        public static string GetMandatoryPropertyString(this JsonElement json, string property)
        {
            JsonElement element = GetMandatoryProperty(json, property);
            // JSON null has its own value kind and is rejected here, so GetString cannot return
            // null and the null-forgiving operator holds.
            if (element.ValueKind != JsonValueKind.String)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {element.ValueKind} expected type string");
            return element.GetString()!;
        }

        public static string GetMandatoryPropertyStringNonEmpty(this JsonElement json, string property)
        {
            string str = GetMandatoryPropertyString(json, property);
            // Null was already rejected by the string getter, so only the empty string trips this
            // check.
            if (string.IsNullOrEmpty(str))
                throw new Exception($"Mandatory string property \"{property}\" cannot be null or empty");
            return str;
        }

        /// <summary>
        /// The text must be non-empty first. Parsing ignores case, and Enum.TryParse also accepts
        /// numeric text and comma-separated names, so those pass without matching a single declared
        /// name.
        /// </summary>
        public static T GetMandatoryPropertyEnum<T>(this JsonElement json, string property)
            where T : struct, Enum
        {
            string str = GetMandatoryPropertyStringNonEmpty(json, property);
            if (!Enum.TryParse(str, true, out T result))
                throw new Exception($"Mandatory property \"{property}\" has invalid value \"{str}\" for enum {typeof(T).FullName}");
            return result;
        }

        /// <summary>
        /// The undefined kind is what GetOptionalProperty and LoadElementFromFile use for absent
        /// data, and mapping it to null lets callers treat both families alike. Every other kind
        /// goes through the serializer.
        /// </summary>
        public static JsonNode AsNode(this JsonElement json)
        {
            if (json.ValueKind == JsonValueKind.Undefined)
                return null;
            return JsonSerializer.Deserialize<JsonNode>(json);
        }
        #endregion

        #region JsonElement extensions optional
        /// <summary>
        /// Absence is signalled by default(JsonElement), whose ValueKind is Undefined, so each
        /// typed getter below treats it like any other wrong kind and returns null. The receiver
        /// must still be an object, because TryGetProperty throws otherwise.
        /// </summary>
        public static JsonElement GetOptionalProperty(this JsonElement json, string property)
        {
            if (!json.TryGetProperty(property, out JsonElement element))
                return new JsonElement();
            return element;
        }

        public static T? GetOptionalPropertyNumber<T>(this JsonElement json, string property)
            where T : struct
        {
            // Missing, null and non-number values all give null; only an actual number reaches the
            // conversion to T.
            JsonElement element = GetOptionalProperty(json, property);
            if (element.ValueKind != JsonValueKind.Number)
                return null;
            return JsonSerializer.Deserialize<T>(element);
        }

        public static bool? GetOptionalPropertyBool(this JsonElement json, string property)
        {
            // A null result lets callers tell an absent or non-boolean property apart from an
            // explicit false.
            JsonElement element = GetOptionalProperty(json, property);
            if (element.ValueKind != JsonValueKind.True &&
                element.ValueKind != JsonValueKind.False)
                return null;
            return element.ValueKind == JsonValueKind.True;
        }

        public static string GetOptionalPropertyString(this JsonElement json, string property)
        {
            JsonElement element = GetOptionalProperty(json, property);
            // Unlike the mandatory form, JSON null and every other non-string kind map to null
            // without distinction.
            if (element.ValueKind != JsonValueKind.String)
                return null;
            return element.GetString();
        }

        public static T? GetOptionalPropertyEnum<T>(this JsonElement json, string property)
            where T : struct, Enum
        {
            // Empty text and names that fail to parse both collapse to null, which matches the
            // other optional getters; parsing ignores case.
            string str = GetOptionalPropertyString(json, property);
            if (string.IsNullOrEmpty(str))
                return null;
            if (!Enum.TryParse(str, true, out T result))
                return null;
            return result;
        }
        #endregion

        #region JsonElement extensions load & save
        // A string literal is matched first and kept through $1, so comment marks inside string
        // values, such as the slashes of a URL, are left alone.
        [GeneratedRegex(@"(""(?:\\.|[^""\\\n])*"")|//.*?$", RegexOptions.Multiline)]
        private static partial Regex ReplaceCommentsSL();

        [GeneratedRegex(@"(""(?:\\.|[^""\\\n])*"")|/\*.*?\*/", RegexOptions.Singleline)]
        private static partial Regex ReplaceCommentsML();

        /// <summary>
        /// Trace: in {"u":"a//b"} // c the literal "a//b" matches group 1 and is rewritten to
        /// itself, while // c has no group 1 and becomes empty. Line comments go in the first pass
        /// and block comments in the second, each pass over the whole text.
        /// </summary>
        public static string RemoveComments(string json)
        {
            json = ReplaceCommentsSL().Replace(json, "$1");
            json = ReplaceCommentsML().Replace(json, "$1");
            return json;
        }

        /// <summary>
        /// Parses the raw bytes without removing comments. A missing file returns null with no
        /// error logged, and read or parse failures are logged and also return null, so the result
        /// alone cannot tell the two apart. A logging call is skipped when the logger is null or
        /// when Debug() or Error() returns null.
        /// </summary>
        public static JsonNode LoadNodeFromFile(this string file, ILogger logger)
        {
            try
            {
                logger?.Debug()?.Invoke($"file = {file}");
                if (!File.Exists(file))
                    return null;
                Span<byte> bytes = File.ReadAllBytes(file);
                return JsonNode.Parse(bytes);
            }
            catch (Exception ex)
            {
                logger?.Error()?.Invoke($"file = {file} exception = {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Mirrors the node loader but reports every failure as default(JsonElement). Its Undefined
        /// kind works with AsNode and the optional getters, while a mandatory getter on it throws
        /// from TryGetProperty.
        /// </summary>
        public static JsonElement LoadElementFromFile(this string file, ILogger logger)
        {
            JsonElement result;
            try
            {
                logger?.Debug()?.Invoke($"file = {file}");
                if (!File.Exists(file))
                {
                    result = new JsonElement();
                }
                else
                {
                    Span<byte> bytes = File.ReadAllBytes(file);
                    result = JsonElement.Parse(bytes);
                }
            }
            catch (Exception ex)
            {
                logger?.Error()?.Invoke($"file = {file} exception = {ex.Message}");
                result = new JsonElement();
            }
            return result;
        }

        /// <summary>
        /// Called as a plain static method. It reads text rather than bytes so comments can be
        /// stripped before parsing. File errors are logged here, and parse errors are logged inside
        /// LoadNodeFromText.
        /// </summary>
        public static JsonNode LoadNodeFromFile(string file, bool removeComments, ILogger logger)
        {
            try
            {
                logger?.Debug()?.Invoke($"file = {file} removeComments = {removeComments}");
                if (!File.Exists(file))
                    return null;
                string text = File.ReadAllText(file);
                return LoadNodeFromText(text, removeComments, logger);
            }
            catch (Exception ex)
            {
                logger?.Error()?.Invoke($"file = {file} exception = {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// The root must be an object. AsObject throws for an array or scalar root, and the catch
        /// turns that into a logged null. A document that is the literal null gives null through
        /// the ?. operator.
        /// </summary>
        public static JsonNode LoadNodeFromText(this string text, bool removeComments, ILogger logger = null)
        {
            try
            {
                logger?.Debug()?.Invoke($"removeComments = {removeComments}");
                if (removeComments)
                    text = RemoveComments(text);
                return JsonNode.Parse(text)?.AsObject();
            }
            catch (Exception ex)
            {
                logger?.Error()?.Invoke($"exception = {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Writes the compact JSON from ToJsonString and replaces any existing file. Any failure is
        /// logged and gives false, including a null data argument, which raises inside the try.
        /// </summary>
        public static bool SaveToFile(string file, JsonObject data, ILogger logger)
        {
            try
            {
                logger?.Debug()?.Invoke($"file = {file}");
                File.WriteAllText(file, data.ToJsonString());
                return true;
            }
            catch (Exception ex)
            {
                logger?.Error()?.Invoke($"file = {file} exception = {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// A null sequence gives an empty array rather than null, so the result can always be
        /// attached. Each string becomes its own element, in input order.
        /// </summary>
        public static JsonArray StringArrayToJson(IEnumerable<string> data)
        {
            JsonArray jsonArray = [];
            if (data == null)
                return jsonArray;
            foreach (string str in data)
                jsonArray.Add(str);
            return jsonArray;
        }

        /// <summary>
        /// Files merge in the given order, and on a conflict the first file wins. The two-argument
        /// loader is used, so comments are not stripped. Missing, unreadable or non-object files
        /// become null, and the merge passes over them. An empty list, or one where no file loads,
        /// gives null.
        /// </summary>
        public static JsonObject MergeJsonFiles(IEnumerable<string> files)
        {
            JsonObject result = null;
            foreach (string file in files)
                result = MergeJsonObjects(result, LoadNodeFromFile(file, null) as JsonObject);
            return result;
        }

        /// <summary>
        /// Left fold: the first non-null object becomes the accumulator and every later object
        /// modifies it in place. The caller's own instance is therefore changed and returned.
        /// </summary>
        public static JsonObject MergeJsonObjects(IEnumerable<JsonObject> jsonObjects)
        {
            JsonObject result = null;
            foreach (JsonObject jsonObject in jsonObjects)
                result = MergeJsonObjects(result, jsonObject);
            return result;
        }

        /// <summary>
        /// Async form of the same fold; ConfigureAwait(false) keeps continuations off the caller's
        /// synchronization context.
        /// </summary>
        public static async Task<JsonObject> MergeJsonObjects(IAsyncEnumerable<JsonObject> jsonObjects)
        {
            JsonObject result = null;
            await foreach (JsonObject jsonObject in jsonObjects.ConfigureAwait(false))
                result = MergeJsonObjects(result, jsonObject);
            return result;
        }

        /// <summary>
        /// Adds to json1 what json2 brings without overwriting anything json1 already holds, then
        /// returns json1. If one side is null, the other is returned as is, not cloned.
        /// </summary>
        public static JsonObject MergeJsonObjects(
          JsonObject json1,
          JsonObject json2)
        {
            if (json1 == null)
                return json2;
            if (json2 == null)
                return json1;
            // Per key, a nested object in json2 merges recursively into an object in json1, or is
            // copied in when json1 lacks the key or holds null. A value or array is copied only
            // when the key is absent, so arrays are never combined and a null in json1 still
            // blocks it. A null in json2 is skipped. Example: {"a":1,"b":{"x":1}} with
            // {"a":2,"b":{"x":2,"y":3},"c":[1]} gives {"a":1,"b":{"x":1,"y":3},"c":[1]}.
            foreach (KeyValuePair<string, JsonNode> keyValuePair in json2)
            {
                if (keyValuePair.Value is JsonObject)
                {
                    JsonNode node;
                    // Cloning is needed because a node that already has a parent in json2 cannot
                    // also be added to json1. When json1 holds a non-object under this key,
                    // json2's object is dropped.
                    if (!json1.TryGetPropertyValue(keyValuePair.Key, out node) || node == null)
                        json1[keyValuePair.Key] = keyValuePair.Value.DeepClone();
                    else if (node is JsonObject)
                        MergeJsonObjects(node.AsObject(), keyValuePair.Value.AsObject());
                }
                else if ((keyValuePair.Value is JsonValue || keyValuePair.Value is JsonArray) &&
                    !json1.ContainsKey(keyValuePair.Key))
                    json1[keyValuePair.Key] = keyValuePair.Value.DeepClone();
            }
            return json1;
        }
        #endregion

        #region JsonObject extensions
        // If missing - throw
        public static JsonNode GetMandatoryPropertyAsNode(this JsonObject json, string property)
        {
            // A key that holds JSON null is reported separately from a missing key, so every typed
            // getter built on this one rejects both.
            if (!json.TryGetPropertyValue(property, out JsonNode? node))
                throw new Exception($"Mandatory property \"{property}\" is missing");
            if (node == null)
                throw new Exception($"Mandatory property \"{property}\" is null");
            return node;
        }
        public static JsonValue GetMandatoryPropertyAsValue(this JsonObject json, string property)
        {
            // The as-cast sorts by node kind: an object or array property fails here with the "not
            // JsonValue" message rather than with a value-kind message.
            JsonValue? value = GetMandatoryPropertyAsNode(json, property) as JsonValue;
            if (value == null)
                throw new Exception($"Mandatory property \"{property}\" is not JsonValue");
            return value;
        }
        public static JsonObject GetMandatoryPropertyAsObject(this JsonObject json, string property)
        {
            JsonObject? jsonObject = GetMandatoryPropertyAsNode(json, property) as JsonObject;
            if (jsonObject == null)
                throw new Exception($"Mandatory property \"{property}\" is not JsonObject");
            return jsonObject;
        }
        public static JsonArray GetMandatoryPropertyAsArray(this JsonObject json, string property)
        {
            JsonArray? jsonArray = GetMandatoryPropertyAsNode(json, property) as JsonArray;
            if (jsonArray == null)
                throw new Exception($"Mandatory property \"{property}\" is not JsonArray");
            return jsonArray;
        }

        public static T GetMandatoryPropertyNumber<T>(this JsonObject json, string property)
            where T : struct
        {
            // The JSON kind is checked first, so strings holding digits are rejected. TryGetValue
            // is then asked for a T?, and a false or null result raises the generic value error.
            JsonValue value = GetMandatoryPropertyAsValue(json, property);
            if (value.GetValueKind() != JsonValueKind.Number)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {value.GetValueKind()} expected type number");
            if (!value.TryGetValue(out T? result) ||
                result == null)
                throw new Exception($"Mandatory property \"{property}\" value error");
            return result.Value;
        }

        /// <summary>
        /// Adds the source's number to the target's, in place.
        /// </summary>
        public static void SumMandatoryPropertyNumber<T>(JsonObject target, string property, JsonObject source)
            where T : struct, System.Numerics.INumber<T>
        {
            // Both objects must hold a number under the same name; if either lookup fails, it
            // throws before target is touched. The sum replaces the target's node with a new
            // JsonValue, so target {"n":2} with source {"n":3} becomes {"n":5}.
            target[property] = JsonValue.Create(GetMandatoryPropertyNumber<T>(target, property) + GetMandatoryPropertyNumber<T>(source, property));
        }

        public static bool GetMandatoryPropertyBool(this JsonObject json, string property)
        {
            JsonValue value = GetMandatoryPropertyAsValue(json, property);
            if (value.GetValueKind() != JsonValueKind.True &&
                value.GetValueKind() != JsonValueKind.False)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {value.GetValueKind()} expected type boolean");
            return value.GetValueKind() == JsonValueKind.True;
        }

        public static string GetMandatoryPropertyString(this JsonObject json, string property)
        {
            // JSON null was already rejected by GetMandatoryPropertyAsNode, so only a string value
            // reaches TryGetValue.
            JsonValue value = GetMandatoryPropertyAsValue(json, property);
            if (value.GetValueKind() != JsonValueKind.String)
                throw new Exception($"Mandatory property \"{property}\" has incorrect type {value.GetValueKind()} expected type string");
            if (!value.TryGetValue(out string? result))
                throw new Exception($"Mandatory property \"{property}\" value error");
            return result;
        }

        public static string GetMandatoryPropertyStringNonEmpty(this JsonObject json, string property)
        {
            string str = GetMandatoryPropertyString(json, property);
            if (string.IsNullOrEmpty(str))
                throw new Exception($"Mandatory string property \"{property}\" cannot be null or empty");
            return str;
        }

        public static T GetMandatoryPropertyEnum<T>(this JsonObject json, string property)
            where T : struct, Enum
        {
            // This uses the plain string getter, so an empty string reaches Enum.TryParse and
            // fails with the invalid-value message instead of the empty-string message that the
            // JsonElement form gives.
            string str = GetMandatoryPropertyString(json, property);
            if (!Enum.TryParse(str, true, out T result))
                throw new Exception($"Mandatory property \"{property}\" has invalid value \"{str}\" for enum {typeof(T).FullName}");
            return result;
        }
        #endregion

        #region JsonNode extensions
        /// <summary>
        /// Objects, arrays and null nodes give defaultValue, as does a value that TryGetValue
        /// cannot convert to T, such as a string node read as int.
        /// </summary>
        public static T GetVariant<T>(this JsonNode json, T defaultValue)
        {
            if (json is not JsonValue jsonValue)
                return defaultValue;
            if (!jsonValue.TryGetValue(out T result))
                return defaultValue;
            return result;
        }

        public static T GetEnum<T>(this JsonNode json, T defaultValue)
            where T : struct
        {
            if (json is not JsonValue jsonValue)
                return defaultValue;
            // The node is read as text through GetVariant, so a node that is not a string falls
            // back to string.Empty, fails to parse and gives defaultValue. Matching ignores case.
            if (!Enum.TryParse(jsonValue.GetVariant(string.Empty), true, out T result))
                return defaultValue;
            return result;
        }
        #endregion

        #region JsonObject extensions optional
        public static JsonNode GetOptionalPropertyAsNode(this JsonObject json, string property)
        {
            // Missing keys and keys holding JSON null both come back as null, so callers cannot
            // tell them apart.
            if (!json.TryGetPropertyValue(property, out JsonNode? node))
                return null;
            return node;
        }
        /// <summary>
        /// The as-casts in these three turn a node of another kind into null instead of throwing.
        /// </summary>
        public static JsonValue GetOptionalPropertyAsValue(this JsonObject json, string property) => GetOptionalPropertyAsNode(json, property) as JsonValue;
        public static JsonObject GetOptionalPropertyAsObject(this JsonObject json, string property) => GetOptionalPropertyAsNode(json, property) as JsonObject;
        public static JsonArray GetOptionalPropertyAsArray(this JsonObject json, string property) => GetOptionalPropertyAsNode(json, property) as JsonArray;

        public static T? GetOptionalPropertyNumber<T>(this JsonObject json, string property)
            where T : struct
        {
            // Each check in turn returns null: absent or not a value, not a number, then a failed
            // conversion to T.
            JsonValue? value = GetOptionalPropertyAsValue(json, property);
            if (value == null)
                return null;
            if (value.GetValueKind() != JsonValueKind.Number)
                return null;
            if (!value.TryGetValue(out T? result) ||
                result == null)
                return null;
            return result;
        }

        public static bool? GetOptionalPropertyBool(this JsonObject json, string property)
        {
            JsonValue? value = GetOptionalPropertyAsValue(json, property);
            if (value == null)
                return null;
            // Comparing against both kinds keeps the string "true" or a number from being read as
            // a boolean.
            bool isTrue = value.GetValueKind() == JsonValueKind.True;
            bool isFalse = value.GetValueKind() == JsonValueKind.False;
            if (!isTrue && !isFalse)
                return null;
            return isTrue;
        }

        public static string GetOptionalPropertyString(this JsonObject json, string property)
        {
            JsonValue? value = GetOptionalPropertyAsValue(json, property);
            if (value == null)
                return null;
            if (value.GetValueKind() != JsonValueKind.String)
                return null;
            if (!value.TryGetValue(out string? result))
                return null;
            return result;
        }

        public static T? GetOptionalPropertyEnum<T>(this JsonObject json, string property)
            where T : struct, Enum
        {
            string str = GetOptionalPropertyString(json, property);
            // default for T? is null, so empty text and an unparsable name give the same result.
            if (string.IsNullOrEmpty(str))
                return default;
            if (!Enum.TryParse(str, true, out T result))
                return null;
            return result;
        }
        #endregion

        #region JsonNode paths
        /// <summary>
        /// SourceNull means the root was null, and PathEmpty means splitting left no names.
        /// PathDoesNotExist means a step was missing, null or not an object.
        /// </summary>
        public enum GetSetPathResult
        {
            Success,
            SourceNull,
            PathEmpty,
            PathDoesNotExist
        }

        public static GetSetPathResult GetPath(this JsonNode json, string path, out JsonNode value)
        {
            value = null;
            if (json == null)
                return GetSetPathResult.SourceNull;
            // Separators at the ends or doubled are dropped and names are trimmed, so " /A//B/ "
            // yields the two names A and B. A path made only of slashes gives PathEmpty.
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
                return GetSetPathResult.PathEmpty;
            // Navigate from the root
            JsonNode current = json;
            // Only objects are walked, and an array cannot be indexed by name, so "list/0" fails
            // when list is an array. A step holding JSON null counts as missing, so Success always
            // comes with a non-null value.
            foreach (string part in parts)
            {
                JsonObject? jsonObject = current as JsonObject;
                if (jsonObject == null)
                    return GetSetPathResult.PathDoesNotExist;
                if (!jsonObject.TryGetPropertyValue(part, out JsonNode newCurrent))
                    return GetSetPathResult.PathDoesNotExist;
                if (newCurrent == null)
                    return GetSetPathResult.PathDoesNotExist;
                current = newCurrent!;
            }
            value = current;
            return GetSetPathResult.Success;
        }

        // Utility method to get value by path, like "A/B/C/D3"
        public static JsonNode GetOptionalPath(this JsonNode json, string path)
        {
            // Every failure code, including a null root, collapses to null.
            if (GetPath(json, path, out JsonNode value) != GetSetPathResult.Success)
                return null;
            return value;
        }

        /// <summary>
        /// Every level before the last must already exist as an object; only the final name is
        /// added or overwritten, and a null value stores JSON null. On {"A":{}}, "A/B" sets A.B,
        /// while "X/B" returns PathDoesNotExist and changes nothing. The value must not already
        /// have a parent.
        /// </summary>
        public static GetSetPathResult SetPath(this JsonNode json, string path, JsonNode value)
        {
            if (json == null)
                return GetSetPathResult.SourceNull;
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
                return GetSetPathResult.PathEmpty;
            // Navigate from the root
            JsonNode current = json;
            for (int index = 0; index < parts.Length - 1; index++)
            {
                JsonObject? jsonObject = current as JsonObject;
                if (jsonObject == null)
                    return GetSetPathResult.PathDoesNotExist;
                if (!jsonObject.TryGetPropertyValue(parts[index], out JsonNode newCurrent) || newCurrent == null)
                    return GetSetPathResult.PathDoesNotExist;
                current = newCurrent!;
            }
            // Final part is name and we create leafs on demand
            JsonObject? target = current as JsonObject;
            if (target == null)
                return GetSetPathResult.PathDoesNotExist;
            target[parts.Last()] = value;
            return GetSetPathResult.Success;
        }

        public static GetSetPathResult CopyPath(JsonNode jsonSource, string pathSource, JsonNode jsonTarget, string pathTarget, ILogger logger)
        {
            // If the read fails, the target is left untouched and the read's result code is
            // returned.
            GetSetPathResult result = GetPath(jsonSource, pathSource, out JsonNode source);
            logger.Debug()?.Invoke($"Get value at path {pathSource} result = {result}");
            if (result != GetSetPathResult.Success)
                return result;
            // The clone leaves the source tree intact and gives SetPath a node with no parent. The
            // target still needs every level above the last name.
            result = SetPath(jsonTarget, pathTarget, source?.DeepClone());
            logger.Debug()?.Invoke($"Set value at path {pathTarget} result = {result}");
            return result;
        }

        /// <summary>
        /// Shorthand for copying between two trees at the same path.
        /// </summary>
        public static GetSetPathResult CopyPath(this JsonNode jsonSource, JsonNode jsonTarget, string path, ILogger logger) 
            => CopyPath(jsonSource, path, jsonTarget, path, logger);

        // Creates missing levels along the path and sets the value on the last element
        public static GetSetPathResult UpsertPath(this JsonObject json, string path, JsonNode value)
        {
            // Unlike SetPath, this never reports PathDoesNotExist. A missing level, or one holding
            // a value, array or null, is replaced by a new empty object. Example: {"A":5} with
            // path "A/B" and value 1 becomes {"A":{"B":1}}, and the 5 is lost.
            if (json == null)
                return GetSetPathResult.SourceNull;
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
                return GetSetPathResult.PathEmpty;
            // Navigate from the root
            JsonObject current = json;
            for (int index = 0; index < parts.Length - 1; index++)
            {
                if (!current.TryGetPropertyValue(parts[index], out JsonNode? node) ||
                    node is not JsonObject)
                {
                    node = new JsonObject();
                    current[parts[index]] = node;
                }
                current = node!.AsObject();
            }
            // Final part is name and we create leafs on demand
            current[parts.Last()] = value;
            return GetSetPathResult.Success;
        }
        #endregion
    }
}
