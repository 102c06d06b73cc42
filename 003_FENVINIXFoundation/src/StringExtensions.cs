using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FENVINIX.Foundation;

public static partial class StringExtensions
{
#pragma warning disable SYSLIB1045
    [GeneratedRegex("\\s+")]
#pragma warning restore SYSLIB1045
    public static partial Regex ReplaceWhiteSpace();

    public static string RemoveWhiteSpace(string text)
    {
        // Removes every whitespace run, including whitespace inside JSON string values.
        return ReplaceWhiteSpace().Replace(text, "");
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
