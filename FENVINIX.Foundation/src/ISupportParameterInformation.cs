using System.Text.Json;

namespace FENVINIX.Foundation;

/// <summary>
/// Extension-like support to handle parameter information.
/// </summary>
public interface ISupportParameterInformation
{
  #region Methods

  /// <summary>
  /// Causes the support component to retrieve the parameter information.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <returns>
  /// The content of the body.data or an invalid Element if key not present.
  /// </returns>
  JsonElement GetParameterInformation(string asset, string path);

  /// <summary>
  /// Causes the support component to retrieve the parameter information.
  /// </summary>
  /// <param name="asset">The affected asset.</param>
  /// <param name="path">The affected path.</param>
  /// <param name="flag">The flag to check for.</param>
  /// <returns>
  /// The content of the body.data or an invalid Element if key not present.
  /// </returns>
  bool HasFlag(string asset, string path, string flag);
  #endregion



  #region Utility

  /// <summary>
  /// Utiltity to extract a specific flag from a JsonElement.
  /// </summary>
  /// <param name="info">The json information to check.</param>
  /// <param name="flag">The flag to determien presence of.</param>
  /// <returns>True if the flag exists and false otherwise.</returns>
  public static bool HasFlag(JsonElement info, string flag)
  {
    // Every check below returns false rather than throwing when the JSON has an unexpected shape,
    // so malformed info just reads as "flag absent".
    if (info.ValueKind != JsonValueKind.Object) return false;
    // The flags are listed in data.hcontrolInfo, so a non-object "data" member gives false.
    if (info.GetOptionalProperty("data").ValueKind != JsonValueKind.Object) return false;

    var hcontrol = info.GetOptionalProperty("data").GetOptionalProperty("hcontrolInfo");
    if (hcontrol.ValueKind != JsonValueKind.Object) return false;

    var flags = hcontrol.GetOptionalProperty("_flags");
    if (flags.ValueKind != JsonValueKind.Array) return false;

    // The match ignores case, so "ReadOnly" and "readonly" count as the same flag; array items
    // that are not strings are skipped.
    return flags.EnumerateArray().Any(elem => elem.ValueKind == JsonValueKind.String && string.Equals(elem.GetString(), flag, StringComparison.OrdinalIgnoreCase));
  }
  #endregion
}
