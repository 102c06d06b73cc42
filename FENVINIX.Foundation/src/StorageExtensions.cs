/*
 * Static helpers that read, reshape and build the JSON tree held by an IStorage, where a node is
 * an object whose dot-prefixed keys (.kind, .value, .default, .size and so on) describe it and
 * whose other keys are its children. The array helpers treat an array node as numbered children
 * "1" to "n" plus a .size counter, and the factories for network interfaces and static routes
 * build that same layout, which GetStaticRoutes reads back. Descriptor export copies the tree
 * through two filters. The presets code turns a flat list loaded from a file into a type, group
 * and preset tree whose child names are kept in '|'-separated strings, prunes it, and flattens it
 * back for deployment. The typed getters and setters at the end go through IStorage.GetParameter
 * and SetParameter, and the device Get/Set pairs use them with fixed paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FENVINIX.Foundation
{
    /// <summary>
    /// A static class holding only constants and static methods, so the tree inside the storage is
    /// the only state these helpers share between calls.
    /// </summary>
    public static class StorageExtensions
    {
        #region ArrayOperations

        /// <summary>
        /// Deletes the numbered children from the highest index down to 1, then writes .size as 0.
        /// The tuple is the new size and the indexes that changed. A .size that is missing or not a
        /// number gives (-1, []), and an already empty array gives (0, []) without any write.
        /// Example: with .size 3 it removes "3", "2" and "1" and returns (0, [1, 2, 3]).
        /// </summary>
        public static (int size, int[] positions) ArrayClear(this IStorage storage, string arrayPath)
        {
            // The element count comes only from .size. Child keys are never enumerated, so
            // numbered children above .size are left untouched.
            if (storage.GetParameter($"{arrayPath}/.size", "number", out JsonElement sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
                return (-1, []);
            if (sizeElement.GetInt32() == 0)
                return (0, []);

            // Remove all elements
            for (int index = sizeElement.GetInt32(); index >= 1; index--)
                storage.Remove(arrayPath, $"{index}");

            // Set new size to zero
            storage.SetJson(arrayPath, ".size", JsonValue.Create(0));

            // Return cleared positions
            return (0, [.. Enumerable.Range(1, sizeElement.GetInt32())]);
        }

        /// <summary>
        /// Inserts jsonElement at a 1-based position and shifts the later elements up one slot.
        /// Position 0 means append, and positions 1 to .size + 1 are accepted; anything else
        /// returns the unchanged size and no positions. Example: with .size 3 and position 2 it
        /// copies 3 to 4 and 2 to 3, writes the new element at 2, sets .size 4 and returns (4, [2,
        /// 3, 4]). Appending to size 3 returns (4, [4]).
        /// </summary>
        public static (int size, int[] positions) ArrayInsert(this IStorage storage, string arrayPath, int position, JsonNode jsonElement)
        {
            if (storage.GetParameter($"{arrayPath}/.size", "number", out JsonElement sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
                return (-1, []);
            // Position .size + 1 passes this check and behaves like an append, because the
            // shifting loop then has nothing to move.
            if (position < 0 || position > sizeElement.GetInt32() + 1)
                return (sizeElement.GetInt32(), []);

            // Append as last element?
            position = position == 0 ? sizeElement.GetInt32() + 1 : position;

            // Move existing elements
            for (int index = sizeElement.GetInt32(); index >= position; index--)
            {
                // Walking down from the top copies each element into the free slot above it before
                // its own slot is overwritten. Walking upwards would copy the same element into
                // every slot.
                JsonNode? jsonNodeExisting = storage.GetJson($"{arrayPath}/{index}");
                storage.SetJson(arrayPath, $"{index + 1}", jsonNodeExisting);
            }

            // Store new element
            storage.SetJson(arrayPath, $"{position}", jsonElement);

            // Incement size
            storage.SetJson(arrayPath, ".size", JsonValue.Create(sizeElement.GetInt32() + 1));

            // Return inserted positions
            return (sizeElement.GetInt32() + 1, [.. Enumerable.Range(position, sizeElement.GetInt32() - position + 2)]);
        }

        /// <summary>
        /// Deletes the element at a 1-based position. It copies each later element one slot down,
        /// removes the now-duplicated last key and decrements .size. Positions outside 1 to .size
        /// return the unchanged size and no positions. Example: with .size 4 and position 2 it
        /// copies 3 to 2 and 4 to 3, removes "4", sets .size 3 and returns (3, [2, 3, 4]); the last
        /// index listed no longer exists.
        /// </summary>
        public static (int size, int[] positions) ArrayRemove(this IStorage storage, string arrayPath, int position)
        {
            if (storage.GetParameter($"{arrayPath}/.size", "number", out JsonElement sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
                return (-1, []);
            if (sizeElement.GetInt32() == 0)
                return (0, []);
            if (position < 1 || position > sizeElement.GetInt32())
                return (sizeElement.GetInt32(), []);

            // Move existing elements
            for (int index = position + 1; index <= sizeElement.GetInt32(); index++)
            {
                // Ascending order is needed here, because slot index - 1 has already been copied
                // away before it is overwritten. An element that reads as null is not copied, so
                // the slot below keeps what it held.
                JsonNode? jsonNodeExisting = storage.GetJson($"{arrayPath}/{index}");
                if (jsonNodeExisting != null)
                    storage.SetJson(arrayPath, $"{index - 1}", jsonNodeExisting);
            }

            // Remove last element
            storage.Remove(arrayPath, $"{sizeElement.GetInt32()}");

            // Decrement size
            storage.SetJson(arrayPath, ".size", JsonValue.Create(sizeElement.GetInt32() - 1));

            // Return affected positions
            return (sizeElement.GetInt32() - 1, [.. Enumerable.Range(position, sizeElement.GetInt32() - position + 1)]);
        }

        /// <summary>
        /// Swaps the element at position with the one before it and leaves .size unchanged.
        /// Position 1, a position above .size, or either element reading as null returns the size
        /// with no positions. Example: position 3 writes the old element 3 into slot 2 and the old
        /// element 2 into slot 3, and returns (size, [2, 3]).
        /// </summary>
        public static (int size, int[] positions) ArrayMoveUp(this IStorage storage, string arrayPath, int position)
        {
            if (storage.GetParameter($"{arrayPath}/.size", "number", out JsonElement sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
                return (-1, []);
            if (sizeElement.GetInt32() == 0)
                return (0, []);
            if (position == 1 || position > sizeElement.GetInt32())
                return (sizeElement.GetInt32(), []);

            // Both nodes are read before either write, so the swap needs no temporary slot.
            JsonNode? jsonNodeCurrent = storage.GetJson($"{arrayPath}/{position}");
            if (jsonNodeCurrent == null)
                return (sizeElement.GetInt32(), []);
            JsonNode? jsonNodeUp = storage.GetJson($"{arrayPath}/{position - 1}");
            if (jsonNodeUp == null)
                return (sizeElement.GetInt32(), []);

            // Move elements up
            storage.SetJson(arrayPath, $"{position - 1}", jsonNodeCurrent);
            storage.SetJson(arrayPath, $"{position}", jsonNodeUp);

            return (sizeElement.GetInt32(), [position - 1, position]);
        }

        /// <summary>
        /// Mirror of ArrayMoveUp: swaps the element at position with the one after it. The last
        /// element cannot move down, so only positions 1 to .size - 1 are accepted. Example:
        /// position 2 of 4 exchanges slots 2 and 3 and returns (4, [2, 3]).
        /// </summary>
        public static (int size, int[] positions) ArrayMoveDown(this IStorage storage, string arrayPath, int position)
        {
            if (storage.GetParameter($"{arrayPath}/.size", "number", out JsonElement sizeElement) != StorageDefinitions.Result.PathOk || sizeElement.ValueKind != JsonValueKind.Number)
                return (-1, []);
            if (sizeElement.GetInt32() == 0)
                return (0, []);
            if (position < 1 || position >= sizeElement.GetInt32())
                return (sizeElement.GetInt32(), []);

            JsonNode? jsonNodeCurrent = storage.GetJson($"{arrayPath}/{position}");
            if (jsonNodeCurrent == null)
                return (sizeElement.GetInt32(), []);
            JsonNode? jsonNodeDown = storage.GetJson($"{arrayPath}/{position + 1}");
            if (jsonNodeDown == null)
                return (sizeElement.GetInt32(), []);

            // Move elements down
            storage.SetJson(arrayPath, $"{position + 1}", jsonNodeCurrent);
            storage.SetJson(arrayPath, $"{position}", jsonNodeDown);

            return (sizeElement.GetInt32(), [position, position + 1]);
        }

        #endregion

        #region Checksum

        /// <summary>
        /// Builds an MD5 fingerprint of parameter values that does not depend on key order in the
        /// tree. Each parameter reached through obj nodes adds its .value, or its .default when
        /// there is no .value. The values are sorted by path, case-insensitively, and joined with
        /// commas. The paths themselves are not hashed, so renaming a parameter without changing
        /// its sort position leaves the checksum the same. The first tuple item is always true.
        /// </summary>
        public static (bool success, string checksum) CalculateChecksum(JsonObject jsonRoot)
        {
            // Extract list of parameters
            List<(string path, string value)> parameters = [];
            foreach ((string path, JsonObject jsonParameter) in EnumerateParametersForChecksum(string.Empty, jsonRoot))
            {
                // Parameters whose .flags contain "nsyn" are left out entirely, so changing them
                // never changes the checksum.
                JsonArray? flags = jsonParameter.GetOptionalPropertyAsArray(".flags");
                if (flags != null)
                {
                    if (flags.Any(elem => (string?)elem == "nsyn"))
                        continue;
                }

                // A parameter with neither .value nor .default adds nothing to the list, not even
                // an empty slot between commas.
                JsonValue? value = GetOptionalValue(jsonParameter);
                if (value != null)
                    parameters.Add((path, $"{value}"));
            }

            // Sort parameters
            parameters.Sort((elem1, elem2) => string.Compare(elem1.path, elem2.path, StringComparison.OrdinalIgnoreCase));

            // Serialize string
            string serialization = string.Join(",", parameters.Select(elem => elem.value));

            // Process MD5 checksum
            string checksum = BitConverter
                .ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(serialization)))
                .Replace("-", "")
                .ToLowerInvariant();
            
            // Example: /b holding 7 and /A holding 2 sort as /A then /b, so the hashed text is
            // "2,7" and the result is its 32-character lowercase hex digest.
            return (true, checksum);
        }

        /// <summary>
        /// Breadth-first walk that yields (path, node) for each node whose .kind is "param". It
        /// descends only into nodes whose .kind is "obj". Nodes of any other kind, arrays included,
        /// are neither yielded nor entered, so the start node must itself be an obj or a param for
        /// anything to come back. Paths grow as parent path + "/" + key, so starting from an empty
        /// path gives paths like "/configuration/device/name".
        /// </summary>
        private static IEnumerable<(string key, JsonObject value)> EnumerateParametersForChecksum(string path, JsonObject json)
        {
            Queue<(string key, JsonObject value)> queue = new Queue<(string key, JsonObject value)>([(path, json)]);
            while (queue.Count > 0)
            {
                (string path, JsonObject value) elem = queue.Dequeue();
                string? kind = elem.value.GetOptionalPropertyString(".kind");
                if (string.Equals(kind, "param", StringComparison.OrdinalIgnoreCase))
                { 
                    yield return elem;
                }
                else if (string.Equals(kind, "obj", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var child in elem.value)
                    {
                        // Only object children are queued. The string, number and array values
                        // stored under the dot-prefixed metadata keys are skipped here.
                        if ((child.Value != null) && (child.Value.GetValueKind() == JsonValueKind.Object))
                            queue.Enqueue(($"{elem.path}/{child.Key}", (JsonObject)child.Value));
                    }
                }
            }
        }

        #endregion

        #region Device

        /// <summary>
        /// Each device field below has a Property constant, which is its key under
        /// /configuration/device, and a Path constant, which is its full storage path. The getters
        /// read through GetString and return an empty string when the path is missing or does not
        /// hold a string.
        /// </summary>
        public const string PropertyDevice = "device";
        public const string PathConfigurationDevice = "/configuration/device";

        #region device/guid

        public const string PropertyConfigurationDeviceGuid = "guid";
        public const string PathConfigurationDeviceGuid = "/configuration/device/guid";

        /// <summary>
        /// A missing guid and an empty one both read as an empty string, so callers cannot tell the
        /// two apart from this result.
        /// </summary>
        public static string GetConfigurationDeviceGuid(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceGuid, "");
        }

        /// <summary>
        /// Writes through SetString, which does nothing when storage is null.
        /// </summary>
        public static void SetConfigurationDeviceGuid(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceGuid, value);
        }

        #endregion

        #region device/classname

        public const string PropertyConfigurationDeviceClassName = "classname";
        public const string PathConfigurationDeviceClassName = "/configuration/device/classname";

        public static string GetConfigurationDeviceClassName(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceClassName, "");
        }

        public static void SetConfigurationDeviceClassName(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceClassName, value);
        }

        #endregion

        #region device/name

        public const string PropertyConfigurationDeviceName = "name";
        public const string PathConfigurationDeviceName = "/configuration/device/name";

        public static string GetConfigurationDeviceName(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceName, "");
        }

        public static void SetConfigurationDeviceName(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceName, value);
        }

        #endregion

        #region device/location

        public const string PropertyConfigurationDeviceLocation = "location";
        public const string PathConfigurationDeviceLocation = "/configuration/device/location";

        public static string GetConfigurationDeviceLocation(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceLocation, "");
        }

        public static void SetConfigurationDeviceLocation(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceLocation, value);
        }

        #endregion

        #region device/version

        public const string PropertyConfigurationDeviceVersion = "version";
        public const string PathConfigurationDeviceVersion = "/configuration/device/version";

        public static string GetConfigurationDeviceVersion(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceVersion, "");
        }

        public static void SetConfigurationDeviceVersion(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceVersion, value);
        }

        #endregion

        #region device/manufacturer

        public const string PropertyConfigurationDeviceManufacturer = "manufacturer";
        public const string PathConfigurationDeviceManufacturer = "/configuration/device/manufacturer";

        public static string GetConfigurationDeviceManufacturer(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceManufacturer, "");
        }

        public static void SetConfigurationDeviceManufacturer(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceManufacturer, value);
        }

        #endregion

        #region device/family

        public const string PropertyConfigurationDeviceFamily = "family";
        public const string PathConfigurationDeviceFamily = "/configuration/device/family";

        public static string GetConfigurationDeviceFamily(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceFamily, "");
        }

        public static void SetConfigurationDeviceFamily(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceFamily, value);
        }

        #endregion

        #region device/model

        public const string PropertyConfigurationDeviceModel = "model";
        public const string PathConfigurationDeviceModel = "/configuration/device/model";

        public static string GetConfigurationDeviceModel(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceModel, "");
        }

        public static void SetConfigurationDeviceModel(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceModel, value);
        }

        #endregion

        #region device/label

        public const string PropertyConfigurationDeviceLabel = "label";
        public const string PathConfigurationDeviceLabel = "/configuration/device/label";

        public static string GetConfigurationDeviceLabel(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceLabel, "");
        }

        public static void SetConfigurationDeviceLabel(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceLabel, value);
        }

        #endregion

        #region device/serialnumber

        public const string PropertyConfigurationDeviceSerialNumber = "serialnumber";
        public const string PathConfigurationDeviceSerialNumber = "/configuration/device/serialnumber";

        public static string GetConfigurationDeviceSerialNumber(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceSerialNumber, "");
        }

        public static void SetConfigurationDeviceSerialNumber(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceSerialNumber, value);
        }

        #endregion

        #region device/descriptorlocation

        public const string PropertyConfigurationDeviceDescriptorLocation = "descriptorlocation";
        public const string PathConfigurationDeviceDescriptorLocation = "/configuration/device/descriptorlocation";

        public static string GetConfigurationDeviceDescriptorLocation(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceDescriptorLocation, "");
        }

        public static void SetConfigurationDeviceDescriptorLocation(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceDescriptorLocation, value);
        }

        #endregion

        #region device/protocolversion

        public const string PropertyConfigurationDeviceProtocolVersion = "protocolversion";
        public const string PathConfigurationDeviceProtocolVersion = "/configuration/device/protocolversion";

        public static string GetConfigurationDeviceProtocolVersion(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceProtocolVersion, "");
        }

        public static void SetConfigurationDeviceProtocolVersion(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceProtocolVersion, value);
        }

        #endregion

        #region device/devicestate

        public const string PropertyConfigurationDeviceState = "devicestate";
        public const string PathConfigurationDeviceState = "/configuration/device/devicestate";

        public static string GetConfigurationDeviceState(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceState, "");
        }

        public static void SetConfigurationDeviceState(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceState, value);
        }

        #endregion

        #region device/fingerprint

        public const string PropertyConfigurationDeviceFingerprint = "fingerprint";
        public const string PathConfigurationDeviceFingerprint = "/configuration/device/fingerprint";

        public static string GetConfigurationDeviceFingerprint(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceFingerprint, "");
        }

        public static void SetConfigurationDeviceFingerprint(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceFingerprint, value);
        }

        #endregion

        #region device/lastdeployedtimestamp

        /// <summary>
        /// The timestamp is stored and returned as plain text; no date parsing or formatting
        /// happens here.
        /// </summary>
        public const string PropertyConfigurationDeviceLastDeployedTimestamp = "lastdeployedtimestamp";
        public const string PathConfigurationDeviceLastDeployedTimestamp = "/configuration/device/lastdeployedtimestamp";

        public static string GetConfigurationDeviceLastDeployedTimestamp(this IStorage storage)
        {
            return storage.GetString(PathConfigurationDeviceLastDeployedTimestamp, "");
        }

        public static void SetConfigurationDeviceLastDeployedTimestamp(this IStorage storage, string value)
        {
            storage.SetString(PathConfigurationDeviceLastDeployedTimestamp, value);
        }

        #endregion

        /// <summary>
        /// Overwrites .default on the given node and returns that same node. This lets the factory
        /// overloads below wrap a definition node and fill in its default in one expression.
        /// </summary>
        public static JsonObject SetDefault(JsonObject json, JsonValue value)
        {
            json[".default"] = value;
            return json;
        }

        #endregion

        #region Network

        public const string PropertyNetwork = "network";
        public const string PathConfigurationNetwork = "/configuration/network";

        public const string PropertyNetworkHostName = "hostname";
        public const string PathConfigurationNetworkHostName = "/configuration/network/hostname";
        public const string PropertyConfigurationNetworkInterface = "interface";
        public const string PathConfigurationNetworkInterface = "/configuration/network/interface";

        #region network/hostname

        /// <summary>
        /// Makes the stored host name node carry hostName as its .default. The tuple reports what
        /// happened: (false, false) when .default already matches (ordinal comparison), (false,
        /// true) when an existing node is replaced, and (true, true) when the node was missing and
        /// is created. Only .default is compared, so a node whose .value differs still counts as
        /// unchanged.
        /// </summary>
        public static (bool changed, bool modified) UpdateConfigurationNetworkHostName(this IStorage storage, string hostName, ILogger logger)
        {
            logger.Debug()?.Invoke($"hostName = {hostName}");

            JsonObject? jsonStorage = storage.GetJson(PathConfigurationNetworkHostName) as JsonObject;
            if (jsonStorage != null)
            {
                if (string.Equals(jsonStorage.GetOptionalPropertyString(".default"), hostName))
                {
                    // Configuration has same value => No change
                    return (false, false);
                }
                else
                {
                    // Configuration has wrong value => Update
                    JsonObject jsonHostName = CreateConfigurationNetworkHostNameNode();
                    // The whole node is rebuilt from the factory rather than patched, so every
                    // other property on the stored node, .value included, is replaced.
                    jsonHostName[".default"] = hostName;
                    storage.SetJson(PathConfigurationNetwork, PropertyNetworkHostName, jsonHostName);
                    return (false, true);
                }
            }
            else
            {
                // Configuration is missing => Create
                JsonObject jsonHostName = CreateConfigurationNetworkHostNameNode();
                jsonHostName[".default"] = hostName;
                storage.SetJson(PathConfigurationNetwork, PropertyNetworkHostName, jsonHostName);
                return (true, true);
            }
        }

        /// <summary>
        /// Read-only string parameter definition with no .default; callers set .default afterwards.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkHostNameNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Host Name" },
                { ".type", "string" },
                { ".class", "talvitra.common.hostname" },
                { ".access", "ro" },
                { ".flags", new JsonArray("uni", "nsip") }
            };
        }

        #endregion

        #region network/interface

        /// <summary>
        /// Keeps the stored interface array equal to the given list. With no stored node, an empty
        /// list changes nothing and a non-empty list is created as (true, true). With a stored
        /// node, an empty list removes it (true, true). Otherwise the new node is compared as a
        /// whole with DeepEquals, so any difference, including metadata, triggers a rewrite.
        /// changed then reports whether the element count moved: stored .size 2 against three
        /// interfaces gives (true, true), and two interfaces with a new address give (false, true).
        /// </summary>
        public static (bool changed, bool modified) UpdateConfigurationNetworkInterfaces(this IStorage storage, InterfaceInfo[] interfaces, ILogger logger)
        {
            logger.Debug()?.Invoke($"interfaces = {interfaces.Length}");

            JsonObject? jsonStorage = storage.GetJson(PathConfigurationNetworkInterface) as JsonObject;
            if (jsonStorage != null)
            {
                if (interfaces.Length == 0)
                {
                    storage.Remove(PathConfigurationNetwork, PropertyConfigurationNetworkInterface);
                    return (true, true);
                }

                // Create element
                JsonObject jsonElement = CreateConfigurationNetworkInterfaceNode(interfaces);
                if (JsonNode.DeepEquals(jsonStorage, jsonElement))
                {
                    // Configuration has same value => No change
                    return (false, false);
                }
                else
                {
                    // Configuration has wrong value => Update
                    storage.SetJson(PathConfigurationNetwork, PropertyConfigurationNetworkInterface, jsonElement);

                    // Both counts are nullable, so a stored node without a numeric .size counts as
                    // a different size from the new one.
                    int? numStorageInterfaces = jsonStorage.GetOptionalPropertyNumber<int>(".size");
                    int? numProvidedInterfaces = jsonElement.GetOptionalPropertyNumber<int>(".size");
                    return numStorageInterfaces == numProvidedInterfaces ? (false, true) : (true, true);
                }
            }
            else
            {
                // Configuration is missing => Create
                if (interfaces.Length == 0)
                    return (false, false);

                JsonObject jsonElement = CreateConfigurationNetworkInterfaceNode(interfaces);
                storage.SetJson(PathConfigurationNetwork, PropertyConfigurationNetworkInterface, jsonElement);
                return (true, true);
            }
        }

        /// <summary>
        /// Array definition with .size 0 and a .prototype describing one element: name, mac, and an
        /// ipv4 object holding dhcp, address, mask and gateway. The prototype parameters carry no
        /// .default.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkInterfaceNode()
        {
            return new JsonObject
            {
                { ".kind", "array" },
                { ".name", "Network Interfaces" },
                { ".size", 0 },
                { ".static", true },
                { ".prototype", new JsonObject
                {
                    { ".kind", "obj" },
                    { PropertyConfigurationDeviceName, CreateConfigurationNetworkInterfaceElementNameNode() },
                    { "mac", CreateConfigurationNetworkInterfaceElementMacNode() },
                    { "ipv4", new JsonObject
                    {
                        { ".kind", "obj" },
                        { ".name", "Ip v4" },
                        { ".class", "talvitra.common.ipv4" },
                        { "dhcp", CreateConfigurationNetworkInterfaceElementDhcpNode() },
                        { "ipaddress", CreateConfigurationNetworkInterfaceElementIpAddressNode() },
                        { "subnetmask", CreateConfigurationNetworkInterfaceElementSubnetMaskNode() },
                        { "gateway", CreateConfigurationNetworkInterfaceElementGatewayNode() }
                    } }
                } }
            };
        }

        /// <summary>
        /// Fills the definition with one element per interface under keys "1" to "n" and sets .size
        /// to n, which is the layout the array helpers above expect. Example: two interfaces give
        /// keys "1" and "2" and .size 2.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkInterfaceNode(InterfaceInfo[] elements)
        {
            JsonObject jsonArray = CreateConfigurationNetworkInterfaceNode();
            jsonArray[".size"] = elements.Length;
            for (int index = 0; index < elements.Length; index++)
                jsonArray[$"{index + 1}"] = CreateConfigurationNetworkInterfaceElementNode(elements[index]);
            return jsonArray;
        }

        /// <summary>
        /// Missing string fields become empty defaults and a missing Dhcp counts as true, so every
        /// element has all six parameters with a .default.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkInterfaceElementNode(InterfaceInfo element)
        {
            return new JsonObject
            {
                { ".kind", "obj" },
                { PropertyConfigurationDeviceName, CreateConfigurationNetworkInterfaceElementNameNode(element.Name ?? string.Empty) },
                { "mac", CreateConfigurationNetworkInterfaceElementMacNode(element.Mac ?? string.Empty) },
                { "ipv4", new JsonObject
                {
                    { ".kind", "obj" },
                    { ".name", "Ip v4" },
                    { ".class", "talvitra.common.ipv4" },
                    { "dhcp", CreateConfigurationNetworkInterfaceElementDhcpNode(element.Dhcp.GetValueOrDefault(true)) },
                    { "ipaddress", CreateConfigurationNetworkInterfaceElementIpAddressNode(element.Ip4 ?? string.Empty) },
                    { "subnetmask", CreateConfigurationNetworkInterfaceElementSubnetMaskNode(element.SubnetMask ?? string.Empty) },
                    { "gateway", CreateConfigurationNetworkInterfaceElementGatewayNode(element.Gateway ?? string.Empty) }
                } }
            };
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementNameNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Name" },
                { ".type", "string" },
                { ".min", 1 },
                { ".max", 256 },
                { ".access", "ro" }
            };
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementNameNode(string name)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementNameNode(), JsonValue.Create(name));
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementMacNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Mac" },
                { ".type", "string" },
                { ".class", "talvitra.common.mac" },
                { ".access", "ro" }
            };
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementMacNode(string mac)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementMacNode(), JsonValue.Create(mac));
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementDhcpNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Address Negotiation" },
                { ".type", "enum" },
                { ".enums", new JsonArray("DHCP", "Static") },
                { ".min", 0 },
                { ".max", 1 },
                { ".access", "ro" }
            };
        }

        /// <summary>
        /// The default is an index into .enums: true stores 0 ("DHCP") and false stores 1
        /// ("Static").
        /// </summary>
        public static JsonObject CreateConfigurationNetworkInterfaceElementDhcpNode(bool dhcp)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementDhcpNode(), dhcp ? JsonValue.Create(0) : JsonValue.Create(1));
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementIpAddressNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Ip Address" },
                { ".type", "string" },
                { ".class", "talvitra.common.ipv4" },
                { ".access", "ro" },
                { ".flags", new JsonArray("uni") }
            };
        }

        /// <summary>
        /// Only the address parameter carries the "uni" flag; the mask and gateway definitions have
        /// no .flags.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkInterfaceElementIpAddressNode(string ipAddress)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementIpAddressNode(), JsonValue.Create(ipAddress));
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementSubnetMaskNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Subnet Mask" },
                { ".type", "string" },
                { ".class", "talvitra.common.ipv4" },
                { ".access", "ro" }
            };
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementSubnetMaskNode(string ipAddress)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementSubnetMaskNode(), JsonValue.Create(ipAddress));
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementGatewayNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Gateway" },
                { ".type", "string" },
                { ".class", "talvitra.common.ipv4" },
                { ".access", "ro" }
            };
        }

        public static JsonObject CreateConfigurationNetworkInterfaceElementGatewayNode(string ipAddress)
        {
            return SetDefault(CreateConfigurationNetworkInterfaceElementGatewayNode(), JsonValue.Create(ipAddress));
        }

        #endregion

        #region network/routes

        public const string PropertyConfigurationNetworkRoutes = "routes";
        public const string PathConfigurationNetworkRoutes = "/configuration/network/routes";

        /// <summary>
        /// Rebuilds a space-separated route list from the stored routes array, the reverse of
        /// SetStaticRoutes. Elements are read from "1" to .size, and elements that are missing or
        /// whose ip does not parse are skipped. Null is returned when the node is missing, has no
        /// numeric .size, or yields no routes.
        /// </summary>
        public static string? GetStaticRoutes(this IStorage storage)
        {
            // Check array node
            JsonNode? jsonNodeRoute = storage.GetJson(PathConfigurationNetworkRoutes);
            if ((jsonNodeRoute == null) || (jsonNodeRoute.GetValueKind() != JsonValueKind.Object))
                return null;

            // Check array size
            uint? arraySize = jsonNodeRoute.AsObject().GetOptionalPropertyNumber<uint>(".size");
            if (arraySize == null)
                return null;

            // Create list
            List<string> routes = [];
            for (int index = 1; index <= arraySize; index++)
            {
                JsonObject? elementObject = jsonNodeRoute.AsObject().GetOptionalPropertyAsObject(index.ToString());
                if (elementObject == null)
                    continue;
                IPAddress? ipAddress = GetOptionalParameterIpAddress(elementObject, "ip");
                if (ipAddress == null)
                    continue;
                // Ports are stored as strings, hence the parse. A port that is missing,
                // non-numeric or equal to HControlPort produces a bare address without ":port".
                bool hasPort = int.TryParse(GetOptionalParameterValue<string>(elementObject, "port"), out int port);
                routes.Add(hasPort && (port != DeviceDefinitions.HControlPort) ? $"{ipAddress}:{port}" : $"{ipAddress}");
            }

            // Check routes
            if (routes.Count == 0)
                return null;

            // Sort and remove duplicates
            routes.Sort();
            return string.Join(' ', routes.Distinct());
        }

        public static void SetStaticRoutes(this IStorage storage, string routes)
        {
            IPEndPoint[] endPoints = ParseStaticRoutes(routes);
            if (endPoints.Length == 0)
            {
                storage.ClearStaticRoutes();
                return;
            }

            storage.SetJson(PathConfigurationNetwork, PropertyConfigurationNetworkRoutes, CreateConfigurationNetworkRouteArrayNode(endPoints));
        }

        public static void ClearStaticRoutes(this IStorage storage)
        {
            storage.Remove(PathConfigurationNetwork, PropertyConfigurationNetworkRoutes);
        }

        /// <summary>
        /// The same array node built from an empty list, so it carries .size 0 and only the
        /// prototype.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkRouteArrayDefinitionNode()
        {
            return CreateConfigurationNetworkRouteArrayNode([]);
        }

        /// <summary>
        /// Unlike the interface array, this node has no .name. Elements go under "1" to "n", and
        /// each holds an ip and a port parameter whose values sit in .default.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkRouteArrayNode(IPEndPoint[] elements)
        {
            JsonObject jsonArray = new JsonObject
            {
                { ".kind", "array" },
                { ".size", elements.Length },
                { ".static", true },
                { ".prototype", new JsonObject
                {
                    { ".kind", "obj" },
                    { "ip", CreateConfigurationNetworkRouteAddressDefinitionNode() },
                    { "port", CreateConfigurationNetworkRoutePortDefinitionNode() }
                } }
            };
            for (int index = 0; index < elements.Length; index++)
                jsonArray[$"{index + 1}"] = CreateConfigurationNetworkRouteElementNode(elements[index]);
            return jsonArray;
        }

        public static JsonObject CreateConfigurationNetworkRouteElementNode(IPEndPoint element)
        {
            return new JsonObject
            {
                { ".kind", "obj" },
                { "ip", CreateConfigurationNetworkRouteAddressNode(element.Address) },
                { "port", CreateConfigurationNetworkRoutePortNode(element.Port) }
            };
        }

        public static JsonObject CreateConfigurationNetworkRouteAddressDefinitionNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Ip" },
                { ".type", "string" },
                { ".class", "talvitra.common.ipv4" },
                { ".access", "ro" }
            };
        }

        public static JsonObject CreateConfigurationNetworkRouteAddressNode(IPAddress ipAddress)
        {
            return SetDefault(CreateConfigurationNetworkRouteAddressDefinitionNode(), JsonValue.Create($"{ipAddress}"));
        }

        public static JsonObject CreateConfigurationNetworkRoutePortDefinitionNode()
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Port" },
                { ".type", "string" },
                { ".class", "talvitra.common.port" },
                { ".access", "ro" }
            };
        }

        /// <summary>
        /// The port is stored as text to match the string type of its definition, which is why
        /// GetStaticRoutes parses it back with int.TryParse.
        /// </summary>
        public static JsonObject CreateConfigurationNetworkRoutePortNode(int port)
        {
            return SetDefault(CreateConfigurationNetworkRoutePortDefinitionNode(), JsonValue.Create($"{port}"));
        }

        private static IPEndPoint[] ParseStaticRoutes(string? routes)
        {
            if (string.IsNullOrWhiteSpace(routes))
                return [];
            List<IPEndPoint> endpoints = [];
            foreach (string elem in routes.Split())
            {
                if (!IPEndPoint.TryParse(elem, out var endpoint))
                    continue;
                endpoint.Port = endpoint.Port != 0 ? endpoint.Port : DeviceDefinitions.HControlPort;
                endpoints.Add(endpoint);
            }
            return [.. endpoints.Distinct()];
        }

        #endregion

        #endregion

        #region Version

        /// <summary>
        /// The capitalised key names the version node inside the presets trees. The lower-case path
        /// is the root version read and written by GetVersion and SetVersion.
        /// </summary>
        public const string PropertyVersionC = "Version";
        public const string PropertyVersionL = "version";
        public const string PathVersionL = "/version";

        /// <summary>
        /// With no value, the default is a newly generated GUID string, so two calls without an
        /// argument produce different versions.
        /// </summary>
        public static JsonObject CreateVersionNode(string? value = null)
        {
            return new JsonObject
            {
                { ".kind", "param" },
                { ".name", "Descriptor Version" },
                { ".type", "string" },
                { ".access", "ro" },
                { ".default", value ?? Guid.NewGuid().ToString() }
            };
        }

        public static string GetVersion(this IStorage storage)
        {
            return storage.GetString(PathVersionL, "");
        }

        public static void SetVersion(this IStorage storage, string value)
        {
            storage.SetString(PathVersionL, value);
        }

        #endregion

        #region Configuration

        public const string PropertyConfiguration = "configuration";
        public const string PathConfiguration = "/configuration";

        #endregion

        #region Presets

        public const string PropertyAuxiliary = "Auxiliary";
        public const string PathAuxiliary = "/Auxiliary";

        /// <summary>
        /// A bare obj node with only a .name; EnsureAuxiliary places it at the root.
        /// </summary>
        public static JsonObject CreateAuxiliaryNode()
        {
            return new JsonObject
            {
                { ".kind", "obj" },
                { ".name", PropertyAuxiliary },
            };
        }

        /// <summary>
        /// Creates /Auxiliary only when it is absent, so repeated calls leave existing content in
        /// place.
        /// </summary>
        public static void EnsureAuxiliary(this IStorage storage)
        {
            if (storage.Exists(PathAuxiliary))
                return;
            storage.SetJson("/", PropertyAuxiliary, StorageExtensions.CreateAuxiliaryNode());
        }

        public const string PropertyPresets = "Presets";
        public const string PathPresets = "/Presets";
        public const string PathPresetsVersion = "/Presets/Version";
        public const string PathAuxiliaryPresets = "/Auxiliary/Presets";
        public const string PathAuxiliaryPresetsVersion = "/Auxiliary/Presets/Version";

        public const string PropertyPresetsLastRecalled = "Last recalled";
        public const string PropertyPresetsDirty = "Dirty";

        /// <summary>
        /// Marker key set on every node that the presets factories build. Its value names the
        /// node's role: IsAuxiliaryPresetsRoot checks it for the root role, and
        /// CreateDescriptorFromStorage drops it from exported descriptors.
        /// </summary>
        public const string PropertyAuxiliaryPresetsTag = ".$.presets.aux";
        public const string PropertyAuxiliaryPresetsRoot = ".$.presets.aux.root";
        public const string PropertyAuxiliaryPresetsVersion = ".$.presets.aux.version";
        public const string PropertyAuxiliaryPresetsTypes = ".$.presets.aux.types";
        public const string PropertyAuxiliaryPresetsType = ".$.presets.aux.type";
        public const string PropertyAuxiliaryPresetsGroups = ".$.presets.aux.groups";
        public const string PropertyAuxiliaryPresetsGroup = ".$.presets.aux.group";
        public const string PropertyAuxiliaryPresetsPresets = ".$.presets.aux.presets";
        public const string PropertyAuxiliaryPresetsPreset = ".$.presets.aux.preset";
        public const string PropertyAuxiliaryPresetsAssets = ".$.presets.aux.assets";
        public const string PropertyAuxiliaryPresetsAsset = ".$.presets.aux.asset";
        public const string PropertyAuxiliaryPresetsParameters = ".$.presets.aux.parameters";
        public const string PropertyAuxiliaryPresetsParameter = ".$.presets.aux.parameter";
        public const string PropertyAuxiliaryPresetsLastRecalled = ".$.presets.aux.last.recalled";
        public const string PropertyAuxiliaryPresetsDirty = ".$.presets.aux.dirty";
        public const string PropertyAuxiliaryPresetsUpdate = ".$.presets.aux.update";
        public const string PropertyAuxiliaryPresetsRecall = ".$.presets.aux.recall";

        #region auxiliary/preset

        /// <summary>
        /// Writes a platform name into the .default of the device model parameter in jsonRoot.
        /// Platforms other than the four tested, Linux among them, get "Unknown".
        /// </summary>
        public static void SetDeviceModel(JsonObject jsonRoot)
        {
            string value = "Unknown";
            if (OperatingSystem.IsWindows())
                value = "Windows";
            else if (OperatingSystem.IsAndroid())
                value = "Android";
            else if (OperatingSystem.IsIOS())
                value = "iOS";
            else if (OperatingSystem.IsMacOS())
                value = "Mac";
            jsonRoot.SetPath($"{PathConfigurationDeviceModel}/.default", (JsonValue)value);
        }

        /// <summary>
        /// Same platform test as SetDeviceModel, but it writes "&lt;classNamePrefix&gt;.&lt;short
        /// code&gt;"; for example, prefix "app" on Windows gives "app.win".
        /// </summary>
        public static void SetClassName(JsonObject jsonRoot, string classNamePrefix)
        {
            string value = "unk";
            if (OperatingSystem.IsWindows())
                value = "win";
            else if (OperatingSystem.IsAndroid())
                value = "and";
            else if (OperatingSystem.IsIOS())
                value = "ios";
            else if (OperatingSystem.IsMacOS())
                value = "mac";
            jsonRoot.SetPath($"{PathConfigurationDeviceClassName}/.default", (JsonValue)$"{classNamePrefix}.{value}");
        }

        /// <summary>
        /// Fills the device name default with the machine host name only when it is blank. The
        /// chained indexers assume jsonRoot already holds configuration/device/name, and only
        /// .default is read, not .value.
        /// </summary>
        public static void SetDefaultDeviceName(JsonObject jsonRoot)
        {
            string? deviceName = (string?)jsonRoot[StorageExtensions.PropertyConfiguration][StorageExtensions.PropertyDevice][StorageExtensions.PropertyConfigurationDeviceName][".default"];
            if (string.IsNullOrWhiteSpace(deviceName))
                jsonRoot[StorageExtensions.PropertyConfiguration][StorageExtensions.PropertyDevice][StorageExtensions.PropertyConfigurationDeviceName][".default"] = Dns.GetHostName();
        }

        /// <summary>
        /// Carries the device GUID from one tree into another. The source's .value or .default
        /// becomes the target's .default, and a blank or missing source GUID is replaced by a fresh
        /// one.
        /// </summary>
        public static void CopyDeviceGuid(JsonObject jsonSource, JsonObject jsonTarget, ILogger logger)
        {
            logger.Debug()?.Invoke("");
            string? deviceGuid = GetOptionalPathValue<string>(jsonSource, StorageExtensions.PathConfigurationDeviceGuid);
            if (string.IsNullOrWhiteSpace(deviceGuid))
                deviceGuid = Guid.NewGuid().ToString();
            jsonTarget.SetPath($"{StorageExtensions.PathConfigurationDeviceGuid}/.default", (JsonValue)deviceGuid);
        }

        /// <summary>
        /// Same as CopyDeviceGuid but for the device name, with the machine host name as the
        /// fallback.
        /// </summary>
        public static void CopyDeviceName(JsonObject jsonSource, JsonObject jsonTarget, ILogger logger)
        {
            logger.Debug()?.Invoke("");
            string? deviceName = GetOptionalPathValue<string>(jsonSource, StorageExtensions.PathConfigurationDeviceName);
            if (string.IsNullOrWhiteSpace(deviceName))
                deviceName = Dns.GetHostName();
            jsonTarget.SetPath($"{StorageExtensions.PathConfigurationDeviceName}/.default", (JsonValue)deviceName);
        }

        /// <summary>
        /// Exports the whole storage tree as a descriptor file. It reads the root, filters it
        /// through the JsonObject overload and writes the result as compact JSON, replacing any
        /// existing file. A root that is missing or not an object writes nothing.
        /// </summary>
        public static void CreateDescriptorFromStorage(this IStorage storage, string descriptorFile, ILogger? logger = null)
        {
            logger.Debug()?.Invoke("");

            JsonNode? jsonNodeRoot = storage.GetJson("/");
            if ((jsonNodeRoot == null) || (jsonNodeRoot.GetValueKind() != JsonValueKind.Object))
            {
                logger.Debug()?.Invoke("Error reading storage root");
                return;
            }

            JsonObject? jsonDescriptor = CreateDescriptorFromStorage(jsonNodeRoot.AsObject());
            if (jsonDescriptor == null)
            {
                logger.Debug()?.Invoke("Error creating descriptor file");
                return;
            }

            File.WriteAllText(descriptorFile, jsonDescriptor.ToJsonString());
        }

        /// <summary>
        /// Loads a file shaped as { "parameters": [ { "path": ..., "value": ... } ] } and applies
        /// each entry to storage. A file that cannot be loaded or has no such array changes
        /// nothing.
        /// </summary>
        public static void SyncParameters(this IStorage storage, string file, ILogger? logger = null)
        {
            logger.Debug()?.Invoke("");

            if (storage == null)
                return;

            JsonObject? jsonRoot = JsonExtensions.LoadNodeFromFile(file, logger)?.AsObject();
            if (jsonRoot == null)
                return;

            JsonArray? jsonParameters = jsonRoot?.GetOptionalPropertyAsArray("parameters");
            if (jsonParameters == null)
                return;

            storage.SyncParameters(jsonParameters, logger);
        }

        /// <summary>
        /// Writes each entry's value to its path with the "variant" type, in array order, so a path
        /// listed twice ends with the later value. Entries that are not objects, have no path or
        /// have no value node are skipped.
        /// </summary>
        public static void SyncParameters(this IStorage storage, JsonArray jsonParameters, ILogger? logger = null)
        {
            logger.Debug()?.Invoke("");

            foreach (JsonNode? jsonNodeParameter in jsonParameters)
            {
                if ((jsonNodeParameter == null) || (jsonNodeParameter.GetValueKind() != JsonValueKind.Object))
                    continue;

                string? path = jsonNodeParameter.AsObject().GetOptionalPropertyString("path");
                if (string.IsNullOrEmpty(path))
                    continue;

                JsonNode? jsonNodeValue = jsonNodeParameter.AsObject().GetOptionalPropertyAsNode("value");
                if (jsonNodeValue != null)
                    storage.SetParameter(path, "variant", JsonSerializer.SerializeToElement(jsonNodeValue), false);
            }
        }

        /// <summary>
        /// Produces a descriptor: a copy of the storage tree without per-device state. The first
        /// filter stops descent into /Auxiliary and into the routes and rules nodes under
        /// /configuration/network, so those subtrees are left out. The second filter drops the
        /// presets marker, the .value and .default of every parameter whose .access is not "c", the
        /// numbered instances inside array nodes (their dot-prefixed metadata stays), and obj nodes
        /// that IsVirtualStorageIndex reports as virtual. GetPath returns JSON-path text such as
        /// "$.configuration.network", which is why locations are compared in that form.
        /// </summary>
        public static JsonObject? CreateDescriptorFromStorage(JsonObject jsonStorage)
        {
            return Clone(jsonStorage, (source, key, value) =>
            {
                // Special case: Exclude /Auxiliary
                if ((source.GetPath() == "$") && (key == PropertyAuxiliary))
                    return false;

                // Special case: Exclude /configuration/network/routes
                if ((source.GetPath() == "$.configuration.network") && (key == PropertyConfigurationNetworkRoutes))
                    return false;

                // Special case: Exclude rules
                if ((source.GetPath() == "$.configuration.network") && (key == "rules"))
                    return false;

                return true;
            }, (source, key, value) =>
            {
                // Do not include presets
                if (string.Equals(key, PropertyAuxiliaryPresetsTag, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Remove .value from read-write parameters (not readonly)
                if (string.Equals(source.GetOptionalPropertyString(".kind"), "param", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(key, ".value", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(source.GetOptionalPropertyString(".access"), "c", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Remove .default from read-write parameters (not readonly)
                if (string.Equals(source.GetOptionalPropertyString(".kind"), "param", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(key, ".default", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(source.GetOptionalPropertyString(".access"), "c", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Remove unnamed elements from array
                if (string.Equals(source.GetOptionalPropertyString(".kind"), "array", StringComparison.OrdinalIgnoreCase) &&
                    !key.StartsWith('.'))
                {
                    return false;
                }

                // Remove virtual array elements
                if (IsVirtualStorageIndex(value))
                    return false;

                return true;
            });

            // An obj node counts as virtual when none of its object children has a .kind, which
            // includes an obj with no children. For object entries, needsClone receives the
            // already filtered clone, so an obj whose described children were all removed by the
            // filters is dropped as well.
            static bool IsVirtualStorageIndex(JsonNode? node)
            {
                // Check if object
                if (node is not JsonObject jsonNode)
                    return false;

                // Check if object 'obj "element"'
                if (!string.Equals(jsonNode.GetOptionalPropertyString(".kind"), "obj", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Check if not element
                foreach (var child in jsonNode)
                {
                    if (child.Value is not JsonObject jsonChild)
                        continue;

                    if (jsonChild.TryGetPropertyValue(".kind", out JsonNode? _))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Recursive filtered copy. Null values, plain values and arrays are deep-copied whole when
        /// needsClone accepts them; arrays are never descended into. An object is first offered to
        /// needsVisit, and only if that agrees is it cloned recursively and the clone handed to
        /// needsClone. A rejected visit therefore drops the object and everything under it. Both
        /// callbacks receive the parent being copied from, the key and the value, and the source is
        /// not modified.
        /// </summary>
        private static JsonObject Clone(JsonObject source, Func<JsonObject, string, JsonNode?, bool> needsVisit, Func<JsonObject, string, JsonNode?, bool> needsClone)
        {
            JsonObject json = new JsonObject();
            foreach (var elem in source)
            {
                if (elem.Value == null)
                {
                    if (needsClone(source, elem.Key, null))
                        json.Add(elem.Key, null);
                    continue;
                }

                if (elem.Value is JsonValue jsonSourceValue)
                {
                    if (needsClone(source, elem.Key, jsonSourceValue))
                        json.Add(elem.Key, jsonSourceValue.DeepClone());
                    continue;
                }

                if (elem.Value is JsonArray jsonSourceArray)
                {
                    if (needsClone(source, elem.Key, jsonSourceArray))
                        json.Add(elem.Key, jsonSourceArray.DeepClone());
                    continue;
                }

                if (elem.Value is JsonObject jsonSourceObject)
                {
                    if (needsVisit(source, elem.Key, jsonSourceObject))
                    {
                        JsonObject jsonObject = Clone(jsonSourceObject, needsVisit, needsClone);
                        if (needsClone(source, elem.Key, jsonObject))
                            json.Add(elem.Key, jsonObject);
                    }
                    continue;
                }
            }

            return json;
        }

        #endregion

        #region Synchronize/Descriptor

        /// <summary>
        /// Reads a '|'-separated list from the parameter's own .value, or from .default when .value
        /// is missing, trimming each entry and dropping empty ones. Example: "a| b||c" gives ["a",
        /// "b", "c"]; a missing or non-string value gives an empty array.
        /// </summary>
        public static string[] GetDString(JsonObject jsonParameter)
        {
            string? value = GetOptionalValue<string>(jsonParameter);
            if (string.IsNullOrEmpty(value))
                return [];
            return value.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Same split, applied to the child parameter named by parameter.
        /// </summary>
        public static string[] GetDString(this JsonObject json, string parameter)
        {
            string? value = GetOptionalParameterValue<string>(json, parameter);
            if (string.IsNullOrEmpty(value))
                return [];
            return value.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Appends "|value" to the node's .default, leaving .value alone and adding the name even
        /// when it is already listed. Nothing happens when .default is missing or not a string.
        /// Example: "a|b" plus "c" becomes "a|b|c", and an empty default becomes "|c", which
        /// splitting reads as ["c"].
        /// </summary>
        public static void AddValueToDStringNode(JsonObject node, string value)
        {
            if (!node.TryGetPropertyValue(".default", out JsonNode? jsonNodeValue))
                return;
            if ((jsonNodeValue == null) || (jsonNodeValue.GetValueKind() != JsonValueKind.String))
                return;
            if (!jsonNodeValue.AsValue().TryGetValue(out string? currentValue))
                return;
            node[".default"] = currentValue + "|" + value;
        }

        /// <summary>
        /// Rewrites .default without value; an empty or non-string .default is left as it is.
        /// </summary>
        public static void RemoveValueFromDStringNode(JsonObject node, string value)
        {
            if (!node.TryGetPropertyValue(".default", out JsonNode? jsonNodeValue))
                return;
            if ((jsonNodeValue == null) || (jsonNodeValue.GetValueKind() != JsonValueKind.String))
                return;
            if (!jsonNodeValue.AsValue().TryGetValue(out string? currentValue))
                return;
            if (string.IsNullOrEmpty(currentValue))
                return;
            node[".default"] = RemoveValueFromDString(currentValue, value);
        }

        /// <summary>
        /// Splits, drops duplicates and every entry equal to value (ordinal comparison, after
        /// trimming), then joins again. Example: "a|b|a|c" minus "b" gives "a|c"; removing the only
        /// entry gives an empty string.
        /// </summary>
        public static string RemoveValueFromDString(string source, string value)
        {
            string[] elements = source.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return string.Join("|", elements.Distinct().Where(elem => !string.Equals(elem, value)));
        }

        public static void RemoveDuplicatesFromDStringNode(JsonObject node)
        {
            if (!node.TryGetPropertyValue(".default", out JsonNode? jsonNodeValue))
                return;
            if ((jsonNodeValue == null) || (jsonNodeValue.GetValueKind() != JsonValueKind.String))
                return;
            if (!jsonNodeValue.AsValue().TryGetValue(out string? currentValue))
                return;
            if (string.IsNullOrEmpty(currentValue))
                return;
            node[".default"] = RemoveDuplicatesFromDString(currentValue);
        }

        /// <summary>
        /// Example: "a| a|b" gives "a|b", because entries are trimmed before they are compared.
        /// </summary>
        public static string RemoveDuplicatesFromDString(string value)
        {
            string[] elements = value.Split("|", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return string.Join("|", elements.Distinct());
        }

        #endregion

        #region auxiliary/presets

        /// <summary>
        /// Tagged root of a presets tree; IsAuxiliaryPresetsRoot recognises it through the marker.
        /// </summary>
        public static JsonObject CreatePresetsRootNode()
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, StorageExtensions.PropertyAuxiliaryPresetsRoot },
                { ".kind", "obj" },
                { ".name", PropertyPresets },
            };
        }

        public static JsonObject CreatePresetsVersionNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, StorageExtensions.PropertyAuxiliaryPresetsVersion },
                { ".kind", "param" },
                { ".name", PropertyVersionC },
                { ".type", "string" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        /// <summary>
        /// Group node of the tree CreatePresetsStorage builds, with a read-only "Last recalled"
        /// parameter (empty) and a "Dirty" parameter (false). Groups built from a presets file use
        /// CreateAuxiliaryPresetsGroupNode instead and have neither.
        /// </summary>
        public static JsonObject CreatePresetsGroupNode(string name)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, StorageExtensions.PropertyAuxiliaryPresetsGroup },
                { ".kind", "obj" },
                { ".name", name },
                { PropertyPresetsLastRecalled, new JsonObject
                    {
                        { StorageExtensions.PropertyAuxiliaryPresetsTag, StorageExtensions.PropertyAuxiliaryPresetsLastRecalled },
                        { ".kind", "param" },
                        { ".name", PropertyPresetsLastRecalled },
                        { ".type", "string" },
                        { ".access", "ro" },
                        { ".default", string.Empty }
                    }
                },
                { PropertyPresetsDirty, new JsonObject
                    {
                        { StorageExtensions.PropertyAuxiliaryPresetsTag, StorageExtensions.PropertyAuxiliaryPresetsDirty },
                        { ".kind", "param" },
                        { ".name", PropertyPresetsDirty },
                        { ".type", "boolean" },
                        { ".access", "ro" },
                        { ".default", false }
                    }
                }
            };
        }

        /// <summary>
        /// Derives a presets tree holding only the types and groups that have at least one preset
        /// whose asset list contains the "$" entry. The input must be tagged as an auxiliary
        /// presets root, as CreateAuxiliaryPresetsStorage builds it; otherwise the bare root comes
        /// back without even a version node. Presets themselves are not copied, only their type and
        /// group. The input's Version node is deep-copied, or an empty one is created.
        /// </summary>
        public static JsonObject CreatePresetsStorage(JsonObject jsonAuxiliaryRoot)
        {
            JsonObject jsonRoot = CreatePresetsRootNode();

            // Creates the type and group nodes on first use and reuses an existing type node, so
            // several matching groups of one type share it.
            void CreateGroup(string type, string group)
            {
                JsonNode? jsonTypeNode = jsonRoot[type];
                if (jsonTypeNode == null)
                    jsonRoot[type] = jsonTypeNode = CreateAuxiliaryPresetsTypeNode(type);
                JsonNode? jsonGroupNode = jsonTypeNode[group];
                if (jsonGroupNode == null)
                    jsonTypeNode[group] = jsonGroupNode = CreatePresetsGroupNode(group);
            }

            if (!IsAuxiliaryPresetsRoot(jsonAuxiliaryRoot))
                return jsonRoot;

            // Types, groups and presets are walked through the names listed in their dstring
            // nodes, not through the keys actually present, so a node missing from its list is
            // never looked at.
            foreach (string type in jsonAuxiliaryRoot.GetDString(StorageExtensions.PropertyAuxiliaryPresetsTypes))
            {
                JsonObject? jsonAuxiliaryType = jsonAuxiliaryRoot.GetOptionalPropertyAsObject(type);
                if (jsonAuxiliaryType == null)
                    continue;
                foreach (string group in jsonAuxiliaryType.GetDString(StorageExtensions.PropertyAuxiliaryPresetsGroups))
                {
                    JsonObject? jsonAuxiliaryGroup = jsonAuxiliaryType.GetOptionalPropertyAsObject(group);
                    if (jsonAuxiliaryGroup == null)
                        continue;
                    foreach (string preset in jsonAuxiliaryGroup.GetDString(StorageExtensions.PropertyAuxiliaryPresetsPresets))
                    {
                        JsonObject? jsonAuxiliaryPreset = jsonAuxiliaryGroup.GetOptionalPropertyAsObject(preset);
                        if (jsonAuxiliaryPreset == null)
                            continue;
                        if (jsonAuxiliaryPreset.GetDString(StorageExtensions.PropertyAuxiliaryPresetsAssets).Contains("$"))
                        {
                            CreateGroup(type, group);
                            // One matching preset is enough to keep the group, so the remaining
                            // presets of that group are not examined.
                            break;
                        }
                    }
                }
            }

            // Copy version properties
            JsonObject jsonVersion = jsonAuxiliaryRoot.GetOptionalPropertyAsObject(PropertyVersionC) ?? StorageExtensions.CreatePresetsVersionNode(string.Empty);
            jsonRoot[PropertyVersionC] = jsonVersion.DeepClone();

            return jsonRoot;
        }

        /// <summary>
        /// Ordinal comparison of the marker value; a node without the marker is not a root.
        /// </summary>
        public static bool IsAuxiliaryPresetsRoot(this JsonObject node)
        {
            return string.Equals(node.GetOptionalPropertyString(StorageExtensions.PropertyAuxiliaryPresetsTag), StorageExtensions.PropertyAuxiliaryPresetsRoot);
        }

        /// <summary>
        /// Builds an auxiliary presets tree from a file of the form { "version": ..., "presets": [
        /// { "type", "group", "name", "text": { "devices": [...], "parameters": [ { "path", "value"
        /// } ] } } ] }. Each entry lands at root/type/group/name, and every newly created type,
        /// group and preset name is also appended to its parent's dstring list. For a given type,
        /// group and name, the first entry wins and later ones are ignored. A missing or unreadable
        /// file returns a bare root without a version node.
        /// </summary>
        public static JsonObject CreateAuxiliaryPresetsStorage(string file)
        {
            JsonObject jsonRoot = StorageExtensions.CreatePresetsRootNode();

            JsonObject? jsonSource = JsonExtensions.LoadNodeFromFile(file, null)?.AsObject();
            if (jsonSource == null)
                return jsonRoot;

            JsonArray? jsonPresetsArray = jsonSource?.GetOptionalPropertyAsArray("presets");
            if (jsonPresetsArray == null)
                return jsonRoot;

            foreach (JsonNode? jsonNode in jsonPresetsArray)
            {
                if ((jsonNode == null) ||(jsonNode.GetValueKind() != JsonValueKind.Object))
                    continue;
                string? type = jsonNode.AsObject().GetOptionalPropertyString("type");
                if (string.IsNullOrEmpty(type))
                    continue;

                // Type and group nodes are created before the preset is validated, so a skipped
                // entry can leave an empty type or group behind;
                // RemoveAuxiliaryPresetsEmptyObjects clears those at the end.
                JsonNode? jsonTypeNode = jsonRoot[type];
                if (jsonTypeNode == null)
                {
                    jsonRoot[type] = jsonTypeNode = CreateAuxiliaryPresetsTypeNode(type);
                    JsonNode? jsonTypesNode = jsonRoot[StorageExtensions.PropertyAuxiliaryPresetsTypes];
                    if (jsonTypesNode == null)
                        jsonRoot[StorageExtensions.PropertyAuxiliaryPresetsTypes] = StorageExtensions.CreateAuxiliaryPresetsTypesNode(type);
                    else
                        AddValueToDStringNode(jsonTypesNode.AsObject(), type);
                }

                string? name = jsonNode.AsObject().GetOptionalPropertyString("group");
                if (string.IsNullOrEmpty(name))
                    continue;

                JsonNode? jsonGroupNode = jsonTypeNode[name];
                if (jsonGroupNode == null)
                {
                    jsonTypeNode[name] = jsonGroupNode = StorageExtensions.CreateAuxiliaryPresetsGroupNode(name);
                    JsonNode? jsonGroupsNode = jsonTypeNode[StorageExtensions.PropertyAuxiliaryPresetsGroups];
                    if (jsonGroupsNode == null)
                        jsonTypeNode[StorageExtensions.PropertyAuxiliaryPresetsGroups] = StorageExtensions.CreateAuxiliaryPresetsGroupsNode(name);
                    else
                        AddValueToDStringNode(jsonGroupsNode.AsObject(), name);
                }

                string? presetName = jsonNode.AsObject().GetOptionalPropertyString("name");
                if (string.IsNullOrEmpty(presetName))
                    continue;

                JsonNode? jsonPresetNode = jsonGroupNode[presetName];
                if (jsonPresetNode == null)
                {
                    // Entries without a text object, or with no devices, create no preset.
                    JsonObject? jsonText = jsonNode.AsObject().GetOptionalPropertyAsObject("text");
                    if (jsonText == null)
                        continue;
                    JsonArray? jsonArrayDevices = jsonText.GetOptionalPropertyAsArray("devices");
                    if ((jsonArrayDevices == null) || (jsonArrayDevices.Count == 0))
                        continue;

                    jsonGroupNode[presetName] = jsonPresetNode = StorageExtensions.CreateAuxiliaryPresetsPresetNode(presetName);
                    JsonNode? jsonPresetsNode = jsonGroupNode[StorageExtensions.PropertyAuxiliaryPresetsPresets];
                    if (jsonPresetsNode == null)
                        jsonGroupNode[StorageExtensions.PropertyAuxiliaryPresetsPresets] = StorageExtensions.CreateAuxiliaryPresetsPresetsNode(presetName);
                    else
                        AddValueToDStringNode(jsonPresetsNode.AsObject(), presetName);

                    // Create assets
                    string value = string.Join('|', jsonArrayDevices.AsArray().Select(elem => (elem != null) && (elem.GetValueKind() == JsonValueKind.String) ? (string?)elem : null).Where(elem => !string.IsNullOrEmpty(elem))!);
                    // The devices become the asset list: non-string and empty entries are dropped
                    // and duplicates removed. Example: ["$", "d1", "d1", 3] gives "$|d1".
                    value = StorageExtensions.RemoveDuplicatesFromDString(value);
                    jsonPresetNode[StorageExtensions.PropertyAuxiliaryPresetsAssets] = StorageExtensions.CreateAuxiliaryPresetsAssetsNode(value);

                    // Create parameters
                    JsonArray? jsonArrayParameters = jsonText.GetOptionalPropertyAsArray("parameters");
                    if ((jsonArrayParameters != null) && (jsonArrayParameters.Count != 0))
                    {
                        // Parameters are re-keyed by path, so two entries with the same path keep
                        // the later value. The resulting object is stored as JSON text in a string
                        // parameter.
                        JsonObject jsonParameters = [];
                        foreach (JsonNode? elem in jsonArrayParameters)
                        {
                            if ((elem == null) || (elem.GetValueKind() != JsonValueKind.Object))
                                continue;
                            string? path = elem.AsObject().GetOptionalPropertyString("path");
                            if (string.IsNullOrEmpty(path))
                                continue;
                            JsonNode? jsonValue = elem.AsObject().GetOptionalPropertyAsNode("value");
                            if (jsonValue != null)
                                jsonParameters[path] = jsonValue?.DeepClone();
                        }
                        jsonPresetNode[StorageExtensions.PropertyAuxiliaryPresetsParameters] = StorageExtensions.CreateAuxiliaryPresetsParametersNode(jsonParameters.ToJsonString());
                    }
                }
            }

            // Pruning walks only the names in the dstring lists, so the version node added next is
            // not affected by it.
            RemoveAuxiliaryPresetsEmptyObjects(jsonRoot);

            // Copy version properties
            string version = jsonSource.GetOptionalPropertyString("version") ?? string.Empty;
            // The lower-case "version" from the file is stored under the capitalised Version key,
            // and a blank version becomes an empty string.
            jsonRoot[StorageExtensions.PropertyVersionC] = StorageExtensions.CreatePresetsVersionNode(string.IsNullOrWhiteSpace(version) ? string.Empty : version);

            return jsonRoot;
        }

        /// <summary>
        /// Prunes the tree bottom-up through its dstring lists. Names whose node is missing are
        /// dropped from their list. Types without a groups list, groups without a presets list and
        /// presets without an assets list are removed together with their names. Each loop iterates
        /// over an array returned by GetDString, so editing the list node during the loop does not
        /// disturb the iteration.
        /// </summary>
        private static void RemoveAuxiliaryPresetsEmptyObjects(JsonObject jsonRoot)
        {
            if (!IsAuxiliaryPresetsRoot(jsonRoot))
                return;

            JsonObject? jsonTypes = jsonRoot.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsTypes);
            if (jsonTypes == null)
                return;

            foreach (string type in StorageExtensions.GetDString(jsonTypes))
            {
                JsonObject? jsonType = jsonRoot.GetOptionalPropertyAsObject(type);
                if (jsonType == null)
                {
                    RemoveValueFromDStringNode(jsonTypes, type);
                    continue;
                }

                JsonObject? jsonGroups = jsonType.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsGroups);
                if (jsonGroups == null)
                {
                    jsonRoot.Remove(type);
                    RemoveValueFromDStringNode(jsonTypes, type);
                    continue;
                }

                foreach (string group in StorageExtensions.GetDString(jsonGroups))
                {
                    JsonObject? jsonGroup = jsonType.GetOptionalPropertyAsObject(group);
                    if (jsonGroup == null)
                    {
                        RemoveValueFromDStringNode(jsonGroups, group);
                        continue;
                    }
                    JsonObject? jsonPresets = jsonGroup.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsPresets);
                    if (jsonPresets == null)
                    {
                        jsonType.Remove(group);
                        RemoveValueFromDStringNode(jsonGroups, group);
                        continue;
                    }

                    foreach (string preset in StorageExtensions.GetDString(jsonPresets))
                    {
                        JsonObject? jsonPreset = jsonGroup.GetOptionalPropertyAsObject(preset);
                        if (jsonPreset == null)
                        {
                            RemoveValueFromDStringNode(jsonPresets, preset);
                            continue;
                        }
                        JsonObject? jsonAssets = jsonPreset.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsAssets);
                        if (jsonAssets == null)
                        {
                            jsonGroup.Remove(preset);
                            RemoveValueFromDStringNode(jsonPresets, preset);
                            continue;
                        }

                        // Parameters survive only on presets whose assets contain "$", and "$"
                        // survives only while there are parameters. Example: assets "$|d1" with
                        // parameters "{}" end as "d1" with no parameters, while assets "$" alone
                        // become empty and the preset is removed.
                        if (!StorageExtensions.GetDString(jsonAssets).Contains("$"))
                            jsonPreset.Remove(StorageExtensions.PropertyAuxiliaryPresetsParameters);

                        string? auxParams = GetOptionalParameterValue<string>(jsonPreset, StorageExtensions.PropertyAuxiliaryPresetsParameters);
                        // An empty string, or JSON text that is not an object, counts as no
                        // parameters.
                        JsonObject? jsonParams = string.IsNullOrEmpty(auxParams) ? null : JsonNode.Parse(auxParams) as JsonObject;
                        if ((jsonParams == null) || (jsonParams.Count == 0))
                        {
                            jsonPreset.Remove(StorageExtensions.PropertyAuxiliaryPresetsParameters);
                            RemoveValueFromDStringNode(jsonAssets, "$");
                        }

                        // An empty asset list removes the preset. A group left with no presets and
                        // a type left with no groups are removed by the checks after each loop,
                        // and the types list itself goes when nothing remains.
                        if (StorageExtensions.GetDString(jsonAssets).Length == 0)
                        {
                            jsonGroup.Remove(preset);
                            RemoveValueFromDStringNode(jsonPresets, preset);
                            continue;
                        }
                    }

                    if (StorageExtensions.GetDString(jsonPresets).Length == 0)
                    {
                        jsonType.Remove(group);
                        RemoveValueFromDStringNode(jsonGroups, group);
                        continue;
                    }
                }
                if (StorageExtensions.GetDString(jsonGroups).Length == 0)
                {
                    jsonRoot.Remove(type);
                    RemoveValueFromDStringNode(jsonTypes, type);
                    continue;
                }
            }

            if (StorageExtensions.GetDString(jsonTypes).Length == 0)
                jsonRoot.Remove(StorageExtensions.PropertyAuxiliaryPresetsTypes);
        }

        /// <summary>
        /// Dstring list nodes like this one hold the child names in .default, the same property
        /// that AddValueToDStringNode and RemoveValueFromDStringNode edit.
        /// </summary>
        private static JsonObject CreateAuxiliaryPresetsTypesNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsTypes },
                { ".kind", "param" },
                { ".name", "Types" },
                { ".type", "dstring" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        private static JsonObject CreateAuxiliaryPresetsTypeNode(string name)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsType },
                { ".kind", "obj" },
                { ".name", name },
            };
        }

        private static JsonObject CreateAuxiliaryPresetsGroupsNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsGroups },
                { ".kind", "param" },
                { ".name", "Groups" },
                { ".type", "dstring" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        private static JsonObject CreateAuxiliaryPresetsGroupNode(string name)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsGroup },
                { ".kind", "obj" },
                { ".name", name },
            };
        }

        private static JsonObject CreateAuxiliaryPresetsPresetsNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsPresets },
                { ".kind", "param" },
                { ".name", PropertyPresets },
                { ".type", "dstring" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        private static JsonObject CreateAuxiliaryPresetsPresetNode(string name)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsPreset },
                { ".kind", "obj" },
                { ".name", name },
            };
        }

        private static JsonObject CreateAuxiliaryPresetsAssetsNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsAssets },
                { ".kind", "param" },
                { ".name", "Assets" },
                { ".type", "dstring" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        private static JsonObject CreateAuxiliaryPresetsAssetNode(string name)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsAsset },
                { ".kind", "obj" },
                { ".default", name },
            };
        }

        /// <summary>
        /// Parameters are kept as JSON text in a string parameter, and readers parse them back with
        /// JsonNode.Parse.
        /// </summary>
        private static JsonObject CreateAuxiliaryPresetsParametersNode(string value)
        {
            return new JsonObject
            {
                { StorageExtensions.PropertyAuxiliaryPresetsTag, PropertyAuxiliaryPresetsParameters },
                { ".kind", "param" },
                { ".name", "Parameters" },
                { ".type", "string" },
                { ".access", "ro" },
                { ".default", value }
            };
        }

        /// <summary>
        /// Reads /Auxiliary/Presets from storage; a missing or non-object node gives null.
        /// </summary>
        public static JsonObject? GetPresetsSynchronization(this IStorage localStorage)
        {
            var jsonRoot = localStorage.GetJson(PathAuxiliaryPresets);
            if ((jsonRoot == null) || (jsonRoot.GetValueKind() != JsonValueKind.Object))
                return null;
            return GetPresetsSynchronization(jsonRoot.AsObject());
        }

        /// <summary>
        /// Flattens a presets tree back into the file shape that CreateAuxiliaryPresetsStorage
        /// reads: { "presets": [...], "version": ... }. Names are taken from the dstring list at
        /// each level, so presets come out in list order, and presets without an assets node are
        /// skipped. Null is returned when the node is not a tagged root, has no types list, or
        /// yields no presets.
        /// </summary>
        public static JsonObject? GetPresetsSynchronization(JsonObject jsonRoot)
        {
            if (!IsAuxiliaryPresetsRoot(jsonRoot))
                return null;
            var jsonTypes = jsonRoot.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsTypes);
            if (jsonTypes == null)
                return null;

            JsonArray jsonPresetsArray = new JsonArray();
            foreach (string type in StorageExtensions.GetDString(jsonTypes))
            {
                JsonObject? jsonType = jsonRoot.GetOptionalPropertyAsObject(type);
                if (jsonType == null)
                    continue;
                JsonObject? jsonGroups = jsonType.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsGroups);
                if (jsonGroups == null)
                    continue;
                foreach (string group in StorageExtensions.GetDString(jsonGroups))
                {
                    JsonObject? jsonGroup = jsonType.GetOptionalPropertyAsObject(group);
                    if (jsonGroup == null)
                        continue;
                    JsonObject? jsonPresets = jsonGroup.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsPresets);
                    if (jsonPresets == null)
                        continue;
                    foreach (string preset in StorageExtensions.GetDString(jsonPresets))
                    {
                        JsonObject? jsonPreset = jsonGroup.GetOptionalPropertyAsObject(preset);
                        if (jsonPreset == null)
                            continue;
                        JsonObject? jsonAssets = jsonPreset.GetOptionalPropertyAsObject(StorageExtensions.PropertyAuxiliaryPresetsAssets);
                        if (jsonAssets == null)
                            continue;

                        string[] assets = GetDString(jsonAssets);

                        string? valueParameters = GetOptionalParameterValue<string>(jsonPreset, StorageExtensions.PropertyAuxiliaryPresetsParameters);
                        // An empty string, or text that is not a JSON object, gives null, and the
                        // deployment node then has no parameters.
                        JsonObject? jsonParameters = string.IsNullOrEmpty(valueParameters) ? null : JsonNode.Parse(valueParameters) as JsonObject;

                        jsonPresetsArray.Add(CreatePresetsDeploymentNode(type, group, preset, assets, jsonParameters));
                    }
                }
            }

            if (jsonPresetsArray.Count == 0)
                return null;

            // The version is read from the capitalised Version parameter's .value or .default and
            // written under the lower-case "version" key.
            string version = GetOptionalParameterValue<string>(jsonRoot, StorageExtensions.PropertyVersionC) ?? string.Empty;
            return new JsonObject()
            {
                ["presets"] = jsonPresetsArray,
                ["version"] = version
            };
        }

        /// <summary>
        /// Builds one deployment entry. The preset name is written under the "name" key through the
        /// device name constant. The path-keyed parameters are written as {path, value} entries,
        /// the form CreateAuxiliaryPresetsStorage reads; "parameters" is left out when there are none.
        /// </summary>
        public static JsonObject CreatePresetsDeploymentNode(string type, string group, string preset, string[] assets, JsonObject? parameters)
        {
            JsonObject jsonPreset = new ()
            {
                { "type", type },
                { "group", group },
                { PropertyConfigurationDeviceName, preset },
                { "text", new JsonObject() }
            };
            // The assets, including a "$" entry when present, become the devices list, so
            // importing the result again restores the same asset string.
            jsonPreset["text"]["devices"] = new JsonArray(assets.Select(elem => JsonValue.Create(elem)).ToArray());
            if ((parameters != null) && (parameters.Count != 0))
                jsonPreset["text"]["parameters"] = new JsonArray(parameters.Select(elem => (JsonNode)new JsonObject { ["path"] = elem.Key, ["value"] = elem.Value?.DeepClone() }).ToArray());
            return jsonPreset;
        }

        #endregion

        #endregion

        #region Read/Write

        /// <summary>
        /// Fetches the parameter with the "variant" type and deserializes it into T. A null
        /// storage, a failed lookup or a null result gives defaultValue, but a value that
        /// JsonSerializer cannot convert to T throws instead of falling back.
        /// </summary>
        public static T GetVariant<T>(this IStorage storage, string path, T defaultValue)
        {
            if (storage == null)
                return defaultValue;
            if (storage.GetParameter(path, "variant", out JsonElement element) != StorageDefinitions.Result.PathOk)
                return defaultValue;
            T? value = JsonSerializer.Deserialize<T>(element);
            if (value == null)
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Only JSON true and false count; a number such as 1 or the string "true" returns
        /// defaultValue.
        /// </summary>
        public static bool GetBoolean(this IStorage storage, string path, bool defaultValue = false)
        {
            if (storage == null)
                return defaultValue;
            if (storage.GetParameter(path, "variant", out JsonElement element) != StorageDefinitions.Result.PathOk)
                return defaultValue;
            if (element.ValueKind == JsonValueKind.True)
                return true;
            if (element.ValueKind == JsonValueKind.False)
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Anything other than a JSON string, a number included, returns defaultValue.
        /// </summary>
        public static string GetString(this IStorage storage, string path, string defaultValue = "")
        {
            if (storage == null)
                return defaultValue;
            if (storage.GetParameter(path, "string", out JsonElement element) != StorageDefinitions.Result.PathOk)
                return defaultValue;
            if (element.ValueKind != JsonValueKind.String)
                return defaultValue;
            return element.GetString() ?? defaultValue;
        }

        /// <summary>
        /// Asks for the "number" type and requires a JSON number before deserializing, so a string
        /// such as "5" returns defaultValue.
        /// </summary>
        public static T GetNumber<T>(this IStorage storage, string path, T defaultValue)
        {
            if (storage == null)
                return defaultValue;
            if (storage.GetParameter(path, "number", out JsonElement element) != StorageDefinitions.Result.PathOk)
                return defaultValue;
            if (element.ValueKind != JsonValueKind.Number)
                return defaultValue;
            T? value = JsonSerializer.Deserialize<T>(element);
            if (value == null)
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Reads the parameter as an int and maps it onto T, which must be an enum type. A missing
        /// parameter reads as 0, so when T defines a member with value 0 that member is returned
        /// rather than defaultValue. Example: value 3 for an enum with members 0 to 2 returns
        /// defaultValue.
        /// </summary>
        public static T GetEnum<T>(this IStorage storage, string path, T defaultValue)
        {
            if (storage == null)
                return defaultValue;
            int value = storage.GetNumber(path, 0);
            if (!Enum.IsDefined(typeof(T), value))
                return defaultValue;
            return (T)Enum.ToObject(typeof(T), value);
        }

        /// <summary>
        /// Same as GetNumber, but asks the storage for the "norm" form of the parameter.
        /// </summary>
        public static T GetNormalized<T>(this IStorage storage, string path, T defaultValue)
        {
            if (storage == null)
                return defaultValue;
            if (storage.GetParameter(path, "norm", out JsonElement element) != StorageDefinitions.Result.PathOk)
                return defaultValue;
            if (element.ValueKind != JsonValueKind.Number)
                return defaultValue;
            T? value = JsonSerializer.Deserialize<T>(element);
            if (value == null)
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Each setter serializes value to a JsonElement and passes the matching type name to
        /// SetParameter; a null storage makes them do nothing.
        /// </summary>
        public static void SetVariant<T>(this IStorage storage, string path, T value)
        {
            if (storage != null)
                storage.SetParameter(path, "variant", JsonSerializer.SerializeToElement(value), false);
        }

        public static void SetString(this IStorage storage, string path, string value)
        {
            if (storage != null)
                storage.SetParameter(path, "string", JsonSerializer.SerializeToElement(value), false);
        }

        public static void SetNumber<T>(this IStorage storage, string path, T value)
        {
            if (storage != null)
                storage.SetParameter(path, "number", JsonSerializer.SerializeToElement(value), false);
        }

        public static void SetNormalized<T>(this IStorage storage, string path, T value)
        {
            if (storage != null)
                storage.SetParameter(path, "norm", JsonSerializer.SerializeToElement(value), false);
        }

        /// <summary>
        /// A parameter's current value is its .value when present and its .default otherwise, and
        /// null when neither is found.
        /// </summary>
        public static JsonValue? GetOptionalValue(JsonObject jsonParameter)
        {
            if (jsonParameter == null)
                return null;
            JsonValue? valueNode = jsonParameter.GetOptionalPropertyAsValue(".value");
            if (valueNode != null)
                return valueNode;
            JsonValue? defaultNode = jsonParameter.GetOptionalPropertyAsValue(".default");
            if (defaultNode != null)
                return defaultNode;
            return null;
        }

        /// <summary>
        /// TryGetValue performs the conversion, so a value of another JSON kind, such as a number
        /// requested as string, gives default(T) rather than an exception.
        /// </summary>
        public static T? GetOptionalValue<T>(JsonObject jsonParameter)
        {
            // Get as optional value
            JsonValue? value = GetOptionalValue(jsonParameter);
            if (value == null)
                return default;

            // Try getting value of type
            if (!value.TryGetValue(out T? result))
                return default;

            // Get value
            return result;
        }

        /// <summary>
        /// Looks up the child object named parameter and returns its current value as T, or
        /// default(T) when there is no such child.
        /// </summary>
        public static T? GetOptionalParameterValue<T>(JsonObject json, string parameter)
        {
            JsonObject? jsonObject = json.GetOptionalPropertyAsObject(parameter);
            if (jsonObject == null)
                return default;
            return GetOptionalValue<T>(jsonObject);
        }

        /// <summary>
        /// Follows a slash-separated path such as PathConfigurationDeviceGuid from json and returns
        /// the current value of the parameter node found there.
        /// </summary>
        public static T? GetOptionalPathValue<T>(JsonObject json, string path)
        {
            if (json == null)
                return default;
            if (json.GetOptionalPath(path) is not JsonObject jsonNode)
                return default;
            return GetOptionalValue<T>(jsonNode);
        }

        /// <summary>
        /// Reads the parameter as text and parses it as an IP address; missing, non-string or
        /// unparsable values give null.
        /// </summary>
        public static IPAddress? GetOptionalParameterIpAddress(JsonObject json, string parameter)
        {
            string? value = GetOptionalParameterValue<string>(json, parameter);
            if (value == null)
                return null;
            if (!IPAddress.TryParse(value, out IPAddress? ipAddress))
                return null;
            return ipAddress;
        }

        #endregion
    }
}
