/*
 * Holds the string constants for the PROJECTS_MANAGER topic and adds an Id accessor to requests.
 * It also builds change notifications that carry an id and a type, on top of an ok response made
 * from the subscribing request.
 */
using FENVINIX.Foundation;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApi.Server
{
    public static class ControlApiHandlerProjectsManagerJson
    {
        public const string Topic = "PROJECTS_MANAGER";

        public const string CommandCreate = "Create";
        public const string CommandDelete = "Delete";
        public const string CommandDuplicate = "Duplicate";
        public const string CommandImport = "Import";
        public const string CommandExport = "Export";
        public const string CommandSubscribe = "Subscribe";
        public const string CommandUnsubscribe = "Unsubscribe";

        public const string PropertyId = "id";
        public const string PropertyType = "type";

        /// <summary>
        /// Extension block: request.Id reads the non-empty string property "id" from the request's
        /// data element on every access.
        /// </summary>
        extension(ControlApiRequest request)
        {
            public string Id => request.Data.GetMandatoryPropertyStringNonEmpty(PropertyId);
        }

        /// <summary>
        /// Writes the project id and change type into the data object of an ok response built from
        /// the given request.
        /// </summary>
        public static JsonObject CreateChanged(ControlApiRequest request, string id, string type)
        {
            var response = request.CreateOkResponse(true);
            response["data"][PropertyId] = id;
            response["data"][PropertyType] = type;
            return response;
        }
    }
}
