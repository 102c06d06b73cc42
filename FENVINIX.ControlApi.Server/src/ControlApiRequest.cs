/*
 * Wraps one incoming control message as a JsonElement and exposes its routing fields connectionId,
 * topic and commandId, along with the nested data object and the command name inside it. Data is
 * fetched once and cached, while the string fields are read from the source again on every access.
 */
using FENVINIX.Foundation;
using System.Text.Json;

namespace FENVINIX.ControlApi.Server
{
    public class ControlApiRequest
    {
        public ControlApiRequest(JsonElement json)
        {
            Source = json;
        }

        public JsonElement Source { get; }
        public string ConnectionId => Source.GetMandatoryPropertyStringNonEmpty("connectionId");
        public string Topic => Source.GetMandatoryPropertyStringNonEmpty("topic");
        public string CommandId => Source.GetMandatoryPropertyStringNonEmpty("commandId");

        private JsonElement data;
        public JsonElement Data
        {
            get
            {
                // A default JsonElement has ValueKind Undefined, which marks the cache as empty.
                // GetProperty throws KeyNotFoundException when "data" is absent, leaving the cache
                // empty for the next access.
                if (data.ValueKind == JsonValueKind.Undefined)
                {
                    data = Source.GetProperty("data");
                }

                return data;
            }
        }

        public string Command => Data.GetMandatoryPropertyStringNonEmpty("command");

        public override string ToString()
        {
            return $"ConnectionId = {ConnectionId} Topic = {Topic} Command = {Command} Data = {Data} CommandId = {CommandId}";
        }
    }

    public class ControlApiRequestParameter : ControlApiRequest
    {
        public ControlApiRequestParameter(JsonElement json) : base(json)
        {
        }

        private JsonElement info;
        public JsonElement Info
        {
            get
            {
                // Same caching as Data, applied to the "idInfo" property inside data.
                if (info.ValueKind == JsonValueKind.Undefined)
                {
                    info = Data.GetProperty("idInfo");
                }

                return info;
            }
        }
    }
}
