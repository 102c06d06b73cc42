using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FENVINIX.Foundation;

public static partial class StringExtensions
{
#pragma warning disable SYSLIB1045
    [GeneratedRegex(@"(""(?:\\.|[^""\\])*"")|\s+")]
#pragma warning restore SYSLIB1045
    public static partial Regex ReplaceWhiteSpace();

    public static string RemoveWhiteSpace(string text)
    {
        // Removes every whitespace run outside JSON string values; a string value is matched
        // first and kept through $1.
        return ReplaceWhiteSpace().Replace(text, "$1");
    }

    public static string ToSingleLine(this JsonElement element)
    {
        return RemoveWhiteSpace(element.GetRawText());
    }

    public static string ToSingleLine(JsonNode? node)
    {
        // A null node gives an empty string rather than "null".
        return node is not null ? RemoveWhiteSpace(node.ToJsonString()) : string.Empty;
    }
}
