/*
 * Reads build and version details from JSON into a VersionInfo. VersionInfoJson only reads: its
 * extension accessors each take one key from a JsonObject, and FromJson(JsonObject) fills all ten
 * properties from them. FromJson(string) first parses text into a JsonObject. Branch, revision,
 * user, date and time are kept as strings, while the four version parts are read as int.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

public class VersionInfo
{
    public string? VersionString { get; set; }
    public string? GitBranch { get; set; }
    public string? GitRevision { get; set; }
    public string? BuildUser { get; set; }
    public string? BuildDate { get; set; }
    public string? BuildTime { get; set; }
    public int? Major { get; set; }
    public int? Minor { get; set; }
    public int? Patch { get; set; }
    public int? Build { get; set; }

    /// <summary>
    /// Prints all ten fields in declaration order, with null values shown as empty text.
    /// </summary>
    public override string ToString()
    {
        return $"VersionString = {VersionString} GitBranch = {GitBranch} GitRevision = {GitRevision} BuildUser = {BuildUser} BuildDate = {BuildDate} BuildTime = {BuildTime} Major = {Major} Minor = {Minor} Patch = {Patch} Build = {Build}";
    }
}

public static class VersionInfoJson
{
    public const string PropertyVersionString = "_versionString";
    public const string PropertyGitBranch = "_gitBranch";
    public const string PropertyGitRevision = "_gitRevision";
    public const string PropertyBuildUser = "_buildUser";
    public const string PropertyBuildDate = "_buildDate";
    public const string PropertyBuildTime = "_buildTime";
    public const string PropertyMajor = "_major";
    public const string PropertyMinor = "_minor";
    public const string PropertyPatch = "_patch";
    public const string PropertyBuild = "_build";

    public static string? VersionString(this JsonObject json) => json.GetOptionalPropertyString(PropertyVersionString);
    public static string? GitBranch(this JsonObject json) => json.GetOptionalPropertyString(PropertyGitBranch);
    public static string? GitRevision(this JsonObject json) => json.GetOptionalPropertyString(PropertyGitRevision);
    public static string? BuildUser(this JsonObject json) => json.GetOptionalPropertyString(PropertyBuildUser);
    public static string? BuildDate(this JsonObject json) => json.GetOptionalPropertyString(PropertyBuildDate);
    public static string? BuildTime(this JsonObject json) => json.GetOptionalPropertyString(PropertyBuildTime);
    public static int? Major(this JsonObject json) => json.GetOptionalPropertyNumber<int>(PropertyMajor);
    public static int? Minor(this JsonObject json) => json.GetOptionalPropertyNumber<int>(PropertyMinor);
    public static int? Patch(this JsonObject json) => json.GetOptionalPropertyNumber<int>(PropertyPatch);
    public static int? Build(this JsonObject json) => json.GetOptionalPropertyNumber<int>(PropertyBuild);

    /// <summary>
    /// Each property is read independently through its accessor, so partial JSON still produces an
    /// object; a missing key only affects its own property.
    /// </summary>
    public static VersionInfo FromJson(JsonObject json)
    {
        return new()
        {
            VersionString = VersionString(json),
            GitBranch = GitBranch(json),
            GitRevision = GitRevision(json),
            BuildUser = BuildUser(json),
            BuildDate = BuildDate(json),
            BuildTime = BuildTime(json),
            Major = Major(json),
            Minor = Minor(json),
            Patch = Patch(json),
            Build = Build(json)
        };
    }

    /// <summary>
    /// Uses the same parse path as SetIpInfoJson.FromJson(string): malformed text throws from
    /// JsonNode.Parse, and a root that is not an object throws from AsObject. The attributes pass
    /// trimming and AOT warnings on to callers.
    /// </summary>
    [RequiresUnreferencedCode("Calls System.Text.Json.JsonDocument.Parse(String, JsonDocumentOptions)")]
    [RequiresDynamicCode("Calls System.Text.Json.JsonDocument.Parse(String, JsonDocumentOptions)")]
    public static VersionInfo FromJson(string json) => FromJson(JsonNode.Parse(json)!.AsObject());
}
