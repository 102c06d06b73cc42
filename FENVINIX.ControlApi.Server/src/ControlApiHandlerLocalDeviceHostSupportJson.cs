/*
 * Defines the command and property names of the LOCAL_DEVICE_HOST_SUPPORT topic. It also adds
 * extension properties that read the typed arguments of those commands from a request's data and
 * throw when a mandatory one is missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using FENVINIX.Foundation;
using Microsoft.Extensions.Logging;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerLocalDeviceHostSupportJson
    {
        public const string Topic = "LOCAL_DEVICE_HOST_SUPPORT";

        public const string CommandFetchDiscoveredDevice = "FetchDiscoveredDevice";

        public const string CommandSetEula = "SetEula";

        public const string CommandGetBuildConfiguration = "GetBuildConfiguration";

        public const string CommandShowSystemSettings = "ShowSystemSettings";

        public const string CommandShareInternalsForSupport = "ShareInternalsForSupport";

        public const string CommandGetLogLevel = "GetLogLevel";

        public const string CommandSetLogLevel = "SetLogLevel";

        public const string PropertyAccepted = "accepted";

        public const string PropertyLevel = "level";

        extension(ControlApiRequest request)
        {
            public bool Accepted
            {
                get
                {
                    return request.Data.GetMandatoryPropertyBool(PropertyAccepted);
                }
            }

            public string Path
            {
                get
                {
                    return request.Data.GetMandatoryPropertyStringNonEmpty("path");
                }
            }

            // Reads the "level" object, passing each property name through as a path and parsing
            // each value as a LogLevel. For example, {"level": {"A.B": "Debug", "C": "4"}} yields
            // ("A.B", Debug) and ("C", Error), since Enum.TryParse also accepts numeric text.
            public IEnumerable<(string, LogLevel)> Level
            {
                get
                {
                    var levels = request.Data.GetMandatoryProperty(PropertyLevel);

                    foreach (var property in levels.EnumerateObject())
                    {
                        // Parsing is case-sensitive, so "debug" fails and throws, and the
                        // exception names the offending path and value.
                        if (!Enum.TryParse<LogLevel>(property.Value.ToString(), out var level))
                        {
                            throw new Exception($"Error parsing log level >> path = {property.Name} level = {property.Value}");
                        }

                        yield return (property.Name, level);
                    }
                }
            }
        }
    }
}
