/*
 * Defines the wire vocabulary of the DEVICE_DISCOVERY topic: topic and command strings, JSON
 * property names, extension properties that read typed fields from a request's Data, and builders
 * for publish messages. ControlApiHandlerDiscovery matches request.Command against these constants
 * and reads values such as Interval and Timeout through the extensions. It calls the Create
 * methods to shape listener and discovery events, each starting from an OK response to the
 * subscribe request.
 */
using System.Net;
using System.Text.Json.Nodes;

using FENVINIX.Foundation;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerDiscoveryJson
    {
        public const string Topic = "DEVICE_DISCOVERY";

        /// <summary>
        /// Command names are matched by exact, case-sensitive string comparison in a switch, so
        /// their spelling and casing must match what clients send.
        /// </summary>
        public const string CommandListInterfaces = "LIST_INTERFACES";

        public const string CommandAddInterface = "ADD_INTERFACE";
        public const string CommandRemoveInterface = "REMOVE_INTERFACE";

        public const string CommandAddInterfaceByMac = "ADD_INTERFACE_BY_MAC";
        public const string CommandRemoveInterfaceByMac = "REMOVE_INTERFACE_BY_MAC";

        public const string CommandAddAllInterfaces = "ADD_ALL_INTERFACES";
        public const string CommandRemoveAllInterfaces = "REMOVE_ALL_INTERFACES";

        public const string CommandSubscribeAddRemoveListener = "SUBSCRIBE_ADD_REMOVE_LISTENER";
        public const string CommandUnsubscribeAddRemoveListener = "UNSUBSCRIBE_ADD_REMOVE_LISTENER";
        public const string CommandSetDiscoInterval = "SET_DISCO_INTERVAL";
        public const string CommandSetKeepAliveInterval = "SET_KEEP_ALIVE_INTERVAL";
        public const string CommandSetReplyTimeout = "SET_REPLY_TIMEOUT";

        public const string CommandSubscribeDiscovery = "SUBSCRIBE_DISCOVERY";
        public const string CommandUnsubscribeDiscovery = "UNSUBSCRIBE_DISCOVERY";
        public const string CommandGetDiscovered = "GET_DISCOVERED";
        public const string CommandDoNetworkDiscovery = "DO_NET_DISCOVERY";
        public const string CommandSetNetworkInfo = "SET_NETWORK_INFO";

        public const string CommandLocate = "LOCATE";
        public const string CommandSubscribeIdentify = "SUBSCRIBE_IDENTIFY";
        public const string CommandUnsubscribeIdentify = "UNSUBSCRIBE_IDENTIFY";
        public const string CommandSendDisco = "SEND_DISCO";

        public const string PropertyIp = "ip";
        public const string PropertyPort = "port";
        public const string PropertyMac = "mac";
        public const string PropertySubnet = "subnet";
        public const string PropertySubnetMask = "subnetMask";
        public const string PropertyGateway = "gateway";
        public const string PropertyDhcp = "dhcp";
        public const string PropertyInterval = "interval";
        public const string PropertyTimeout = "timeout";
        public const string PropertyPhysicalId = "physicalId";

        /// <summary>
        /// Extension members on ControlApiRequest. Each getter parses its field from request.Data
        /// on every access, with nothing cached, so reading the same property twice parses it
        /// twice.
        /// </summary>
        extension(ControlApiRequest request)
        {
            public string? Ip
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyIp);

            public ushort Port
                => request.Data.GetMandatoryPropertyNumber<ushort>(PropertyPort);

            public string? Mac
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyMac);

            public string? Subnet
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertySubnet);

            public string? SubnetMask
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertySubnetMask);

            public string? Gateway
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyGateway);

            public bool Dhcp
                => request.Data.GetMandatoryPropertyBool(PropertyDhcp);

            // One Interval property serves both SET_DISCO_INTERVAL and SET_KEEP_ALIVE_INTERVAL in
            // the handler.
            public uint Interval
                => request.Data.GetMandatoryPropertyNumber<uint>(PropertyInterval);

            public uint Timeout
                => request.Data.GetMandatoryPropertyNumber<uint>(PropertyTimeout);

            public string? PhysicalId
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyPhysicalId);
        }

        public static JsonObject CreateListenerChanged(ControlApiRequest request, IPEndPoint endPoint, bool isAdded)
        {
            var response = ControlApiConnectionJson.CreateOkResponse(request, true);

            response["data"]!["command"] = "publish";
            response["data"]!["publishType"] = "LISTENER";
            response["data"]!["isAdded"] = isAdded;
            // The address text carries no port, which goes in its own numeric field.
            response["data"]![PropertyIp] = endPoint.Address.ToString();
            response["data"]![PropertyPort] = endPoint.Port;

            return response;
        }

        /// <summary>
        /// Cache state publishes share publishType "DISCOVERY" with entry publishes and differ by
        /// carrying no "guid" field.
        /// </summary>
        public static JsonObject CreateDiscoveryCacheNotify(ControlApiRequest request, string change)
        {
            var response = ControlApiConnectionJson.CreateOkResponse(request, true);

            response["data"]!["command"] = "publish";
            response["data"]!["publishType"] = "DISCOVERY";
            response["data"]!["change"] = change;

            return response;
        }

        public static JsonObject CreateDiscoveryCacheHandlerNotify(ControlApiRequest request, DiscoveryCacheHandler handler, string change)
        {
            var response = ControlApiConnectionJson.CreateOkResponse(request, true);

            response["data"]!["command"] = "publish";
            response["data"]!["publishType"] = "DISCOVERY";
            response["data"]!["change"] = change;
            // A handler with no DiscoveryInfo gives a JSON null "guid".
            response["data"]!["guid"] = handler.DiscoveryInfo?.Id;

            return response;
        }
    }
}
