/*
 * Defines the wire names for the LOCAL_DEVICE_HOST topic and the request and response shapes
 * around them. Extension properties read the reset level and the two redundant-mode names from a
 * request's data, and CreateResetNotify builds the notification sent for reset events.
 */
using FENVINIX.Foundation;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerLocalDeviceHostJson
    {
        /// <summary>
        /// The topic and command strings are compared exactly, case included, by the handler's
        /// switch, so clients must send these spellings.
        /// </summary>
        public const string Topic = "LOCAL_DEVICE_HOST";

        public const string CommandGetDisplayName = "GetDisplayName";

        public const string CommandSubscribeDisplayNameChanged = "SubscribeDisplayNameChanged";

        public const string CommandGetLifecycleState = "GetLifecycleState";

        public const string CommandSubscribeLifecycleStateChanged = "SubscribeLifecycleStateChanged";

        public const string CommandGetStorageLifecycleState = "GetStorageLifecycleState";

        public const string CommandSubscribeStorageLifecycleStateChanged = "SubscribeStorageLifecycleStateChanged";

        public const string CommandGetDeviceLifecycleState = "GetDeviceLifecycleState";

        public const string CommandSubscribeDeviceLifecycleStateChanged = "SubscribeDeviceLifecycleStateChanged";

        public const string CommandGetDeviceIoState = "GetDeviceIoState";

        public const string CommandSubscribeDeviceIoStateChanged = "SubscribeDeviceIoStateChanged";

        public const string CommandGetServicesLifecycleState = "GetServicesLifecycleState";

        public const string CommandSubscribeServicesLifecycleStateChanged = "SubscribeServicesLifecycleStateChanged";

        public const string CommandReset = "Reset";

        public const string CommandSubscribeResetChanged = "SubscribeResetChanged";

        public const string CommandSetNetworkModeNonRedundant = "SetNetworkModeNonRedundant";

        public const string CommandSetNetworkModeRedundant = "SetNetworkModeRedundant";

        public const string CommandStartDeviceIo = "StartDeviceIo";

        public const string PropertyPrimary = "primary";

        public const string PropertySecondary = "secondary";

        /// <summary>
        /// C# extension block: the properties below appear as members of ControlApiRequest and read
        /// from its Data.
        /// </summary>
        extension(ControlApiRequest request)
        {
            public LocalDeviceHostDefinitions.ResetLevel? ResetLevel
            {
                get
                {
                    // "level" is optional, so a request without it yields null instead of an
                    // error.
                    return request.Data.GetOptionalPropertyEnum<LocalDeviceHostDefinitions.ResetLevel>("level");
                }
            }

            public string Primary
            {
                get
                {
                    // A missing property becomes an empty string, so callers never see null.
                    return request.Data.GetOptionalPropertyString(PropertyPrimary) ?? string.Empty;
                }
            }

            public string Secondary
            {
                get
                {
                    return request.Data.GetOptionalPropertyString(PropertySecondary) ?? string.Empty;
                }
            }
        }

        public static System.Text.Json.Nodes.JsonObject CreateResetNotify(ControlApiRequest request, LocalDeviceHostDefinitions.ResetLevel level, LocalDeviceHostDefinitions.ResetPhase phase)
        {
            // Starts from the normal OK response for the stored subscribe request, using the same
            // true flag the other notifications pass, and then adds the reset details to its data.
            var ok = ControlApiConnectionJson.CreateOkResponse(request, true);

            // Creates data when the OK response has none; when data is present it must be a JSON
            // object, because the string indexer below only works on objects.
            if (ok["data"] == null)
            {
                ok["data"] = new System.Text.Json.Nodes.JsonObject();
            }

            // Both values are written as enum names and overwrite any existing level or phase
            // keys, which gives data shaped as {"level": "<level name>", "phase": "<phase name>"}.
            ok["data"]!["level"] = level.ToString();
            ok["data"]!["phase"] = phase.ToString();

            return ok;
        }
    }
}
