using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

/// <summary>
/// State of a whole file transfer. Length and BlockSize are kept as strings, unlike the numeric
/// sizes in FileTransferBlockInfo, so they go in and out unchanged.
/// </summary>
public class FileTransferInfo
{
	public string? Path { get; set; }

	public string? State { get; set; }

	public string? Length { get; set; }

	public string? BlockSize { get; set; }

	public string? CheckSum { get; set; }

	public string? Error { get; set; }

	public override string ToString()
	{
		return $"Path = {Path} State = {State} Length = {Length} BlockSize = {BlockSize} CheckSum = {CheckSum} Error = {Error}";
	}
}

public static class FileTransferInfoJson
{
	public const string PropertyPath = "_path";

	public const string PropertyState = "_state";

	public const string PropertyLength = "_length";

	public const string PropertyBlockSize = "_blockSize";

	public const string PropertyCheckSum = "_checkSum";

	public const string PropertyError = "_error";

	public static string? Path(JsonElement json) => json.GetOptionalPropertyString(PropertyPath);

	public static string? State(JsonElement json) => json.GetOptionalPropertyString(PropertyState);

	public static string? Length(JsonElement json) => json.GetOptionalPropertyString(PropertyLength);

	public static string? BlockSize(JsonElement json) => json.GetOptionalPropertyString(PropertyBlockSize);

	public static string? CheckSum(JsonElement json) => json.GetOptionalPropertyString(PropertyCheckSum);

	public static string? Error(JsonElement json) => json.GetOptionalPropertyString(PropertyError);

	/// <summary>
	/// Null fields are left out of the object, so FromJson of the result gives back the same
	/// values.
	/// </summary>
	public static JsonObject ToJson(FileTransferInfo info)
	{
		var json = new JsonObject();
		if (info.Path != null)
			json[PropertyPath] = info.Path;
		if (info.State != null)
			json[PropertyState] = info.State;
		if (info.Length != null)
			json[PropertyLength] = info.Length;
		if (info.BlockSize != null)
			json[PropertyBlockSize] = info.BlockSize;
		if (info.CheckSum != null)
			json[PropertyCheckSum] = info.CheckSum;
		if (info.Error != null)
			json[PropertyError] = info.Error;
		return json;
	}

	/// <summary>
	/// Keys absent from the record leave the matching property null.
	/// </summary>
	public static FileTransferInfo FromJson(JsonElement json) => new()
	{
		Path = Path(json),
		State = State(json),
		Length = Length(json),
		BlockSize = BlockSize(json),
		CheckSum = CheckSum(json),
		Error = Error(json)
	};
}
