using FENVINIX.ControlApi.Server;
using System.Text.Json.Nodes;

namespace FENVINIX.ControlApp;

/// <summary>
/// Provides helpers and constants for handling application-related messages in JSON format.
/// </summary>
public static class ControlApiHandlerApplicationJson
{
    // ReSharper disable MemberCanBePrivate.Global
    public const string Topic = "APPLICATION";

    /// <summary>
    /// These command names travel as plain strings to the web interface, so renaming one breaks the
    /// matching front-end handler without any compile error.
    /// </summary>
    public const string CommandSubscribeFileTransfer = "SubscribeFileTransfer";
    public const string CommandSubscribeDeployment = "SubscribeDeployment";
    public const string CommandLoadError = "LoadError";
    public const string CommandLoadPanel = "LoadPanel";
    public const string CommandLoadPresets = "LoadPresets";
    public const string CommandLoadDeploymentError = "LoadDeploymentError";
    public const string CommandLoadDeploymentParametersSynchronization = "LoadDeploymentParametersSynchronization";
    public const string CommandLoadDeploymentPresets = "LoadDeploymentPresets";
    public const string CommandLoadDeploymentFull = "LoadDeploymentFull";
    public const string CommandLoadDeploymentFullPreloaded = "LoadDeploymentFullPreloaded";
    // ReSharper restore MemberCanBePrivate.Global

    public const string PropertyType = "type";
    /// <summary>
    /// The begin, progress and end values are shared by file transfer and deployment messages, so a
    /// listener tells the two streams apart only by the request they answer.
    /// </summary>
    public const string PropertyTypeBegin = "begin";
    public const string PropertyTypeProgress = "progress";
    public const string PropertyTypeEnd = "end";
    /// <summary>
    /// This holds the same "progress" text as PropertyTypeProgress but names a different slot: the
    /// key of the percentage, not the value of "type".
    /// </summary>
    public const string PropertyProgress = "progress";
    public const string PropertyError = "error";

    /// <summary>
    /// Creates a JSON object representing the beginning of a file transfer operation.
    /// </summary>
    /// <param name="request">The API request to associate with the file transfer.</param>
    /// <returns>A <see cref="JsonObject"/> containing the initial response data for the file transfer, including the operation type set to "begin".</returns>
    public static JsonObject CreateFileTransferBegin(ControlApiRequest request)
    {
        // The data object comes from CreateOkResponse called with true; the indexer below writes
        // into it with the null-forgiving operator and assumes it is present.
        var result = ControlApiConnectionJson.CreateOkResponse(request, true);
        result["data"]![PropertyType] = PropertyTypeBegin;
        return result;
    }

    /// <summary>
    /// Creates a JSON response object representing the progress of a file transfer operation.
    /// </summary>
    /// <param name="request">The file transfer request to report progress for.</param>
    /// <param name="progress">The current progress percentage of the file transfer (0-100).</param>
    /// <returns>A <see cref="JsonObject"/> containing the response data with transfer type and progress information.</returns>
    public static JsonObject CreateFileTransferProgress(ControlApiRequest request, int progress)
    {
        var result = ControlApiConnectionJson.CreateOkResponse(request, true);
        // Writes PropertyTypeProgress, so a listener sees type "progress" beside
        // a numeric "progress" key.
        result["data"]![PropertyType] = PropertyTypeProgress;
        // The value is passed through unchecked, so callers keep it in the 0 to 100 range
        // themselves.
        result["data"]![PropertyProgress] = progress;
        return result;
    }

    /// <summary>
    /// Creates a JSON response object representing the end of a file transfer operation.
    /// </summary>
    /// <param name="request">The API request associated with the file transfer.</param>
    /// <param name="error">An optional error message describing any issue that occurred during the file transfer. If null or empty, no error property is added.</param>
    /// <returns>A <see cref="JsonObject"/> containing the standardized response for the completion of a file transfer, including optional error details.</returns>
    public static JsonObject CreateFileTransferEnd(ControlApiRequest request, string? error)
    {
        var result = ControlApiConnectionJson.CreateOkResponse(request, true);
        result["data"]![PropertyType] = PropertyTypeEnd;

        // Null, empty and whitespace-only errors all leave the key out, so a listener reads a
        // missing "error" key as success.
        if (!string.IsNullOrWhiteSpace(error))
        {
            result["data"]![PropertyError] = error;
        }

        return result;
    }

    /// <summary>
    /// Creates a JSON object representing the beginning of a deployment operation.
    /// </summary>
    /// <param name="request">The API request associated with the deployment.</param>
    /// <returns>A <see cref="JsonObject"/> containing the initial deployment response, including the operation type set to "begin".</returns>
    public static JsonObject CreateDeploymentBegin(ControlApiRequest request)
    {
        var result = ControlApiConnectionJson.CreateOkResponse(request, true);
        result["data"]![PropertyType] = PropertyTypeBegin;
        return result;
    }

    /// <summary>
    /// Creates a JSON object representing the end of a deployment operation.
    /// </summary>
    /// <param name="request">The API request associated with the deployment.</param>
    /// <returns>A <see cref="JsonObject"/> containing the response data for a successful deployment end, with the operation type set to "end".</returns>
    public static JsonObject CreateDeploymentEnd(ControlApiRequest request)
    {
        // Unlike the file transfer end, this end message never carries an error property.
        var result = ControlApiConnectionJson.CreateOkResponse(request, true);
        result["data"]![PropertyType] = PropertyTypeEnd;
        return result;
    }
}
