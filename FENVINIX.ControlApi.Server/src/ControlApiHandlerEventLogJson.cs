/*
 * Holds the LOCAL_EVENT_LOG topic, its command and property names, and extension properties that
 * read priority, category, event and mark from a request's Data for the event log handler.
 */
using System.Text.Json.Nodes;

using FENVINIX.Foundation;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerEventLogJson
    {
        public const string Topic = "LOCAL_EVENT_LOG";

        public const string CommandLog = "Log";
        public const string CommandGet = "Get";
        public const string CommandSubscribe = "Subscribe";

        public const string PropertyPriority = "priority";
        public const string PropertyCategory = "category";
        public const string PropertyEvent = "event";
        public const string PropertyMark = "mark";

        extension(ControlApiRequest request)
        {
            // Parsed into EventLogPriority and used by both logging and retrieval.
            public EventLogPriority Priority
                => request.Data.GetMandatoryPropertyEnum<EventLogPriority>(PropertyPriority);

            public string? Category
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyCategory);

            public string? Event
                => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyEvent);

            // Read as a signed 64-bit number and passed with Priority to event retrieval.
            public Int64 Mark
                => request.Data.GetMandatoryPropertyNumber<Int64>(PropertyMark);
        }
    }
}
