/*
 * Carries an authentication reply as four nullable fields and converts it to and from JSON, with
 * AuthenticateInfoJson holding the underscore-prefixed keys shared by ToJson and the per-field
 * readers that FromJson combines.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation

{
    public class AuthenticateInfo
    {
        public string? Code { get; set; }

        public string? Error { get; set; }

        public bool? IsConnected { get; set; }

        public ulong? RequestCount { get; set; }

        /// <summary>
        /// Null members interpolate as empty text, so an instance with only Code "x" set prints
        /// "Code = x Error =  IsConnected =  RequestCount = ".
        /// </summary>
        public override string ToString() => $"Code = {Code} Error = {Error} IsConnected = {IsConnected} RequestCount = {RequestCount}";
    }

    public static class AuthenticateInfoJson
    {
        public const string PropertyCode = "_code";

        public const string PropertyError = "_error";

        public const string PropertyIsConnected = "_isConnected";

        public const string PropertyRequestCount = "_requestCount";

        public static string? Code(JsonElement json) => json.GetOptionalPropertyString(PropertyCode);

        public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);

        public static bool? IsConnected(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsConnected);

        public static ulong? RequestCount(JsonElement json) => json.GetOptionalPropertyNumber<ulong>(PropertyRequestCount);

        /// <summary>
        /// Writes a key only for a non-null member, so a default AuthenticateInfo becomes the empty
        /// object {} rather than one holding JSON nulls.
        /// </summary>
        public static JsonObject ToJson(AuthenticateInfo info)
        {
            var json = new JsonObject();
            if (info.Code != null) { json[PropertyCode] = info.Code; }
            if (info.Error != null) { json[PropertyError] = info.Error; }
            if (info.IsConnected.HasValue) { json[PropertyIsConnected] = info.IsConnected; }
            if (info.RequestCount.HasValue) { json[PropertyRequestCount] = info.RequestCount; }
            return json;
        }

        /// <summary>
        /// Each member comes from the matching reader above, so the keys read are the same
        /// constants ToJson writes.
        /// </summary>
        public static AuthenticateInfo FromJson(JsonElement json) => new()
        {
            Code = Code(json),
            Error = Error(json),
            IsConnected = IsConnected(json),
            RequestCount = RequestCount(json)
        };
    }
}
