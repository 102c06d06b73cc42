/*
 * Names the LOGGER topic and its two command strings, GetLogLevel and Log, as constants for
 * control messages.
 */
using FENVINIX.Foundation;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerLoggerJson
    {
        public const string Topic = "LOGGER";

        public const string CommandGetLogLevel = "GetLogLevel";
        public const string CommandLog = "Log";
    }
}
