using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

/// <summary>
/// Progress of one block in a file transfer. BlockNo is a string while sizes are numbers, and
/// Percentage may carry a fraction.
/// </summary>
public class FileTransferBlockInfo
{
	public bool? IsReply { get; set; }

	public string? BlockNo { get; set; }

	public ulong? BlockSize { get; set; }

	public ulong? TransferredBytes { get; set; }

	public double? Percentage { get; set; }

	public override string ToString()
	{
		return $"IsReply = {IsReply} BlockNo = {BlockNo} BlockSize = {BlockSize} TransferredBytes = {TransferredBytes} Percentage = {Percentage}";
	}
}

public static class FileTransferBlockInfoJson
{
	public const string PropertyIsReply = "_isReply";

	public const string PropertyBlockNo = "_blockNo";

	public const string PropertyBlockSize = "_blockSize";

	public const string PropertyTransferredBytes = "_transferredBytes";

	public const string PropertyPercentage = "_percentage";

	public static bool? IsReply(JsonElement json) => json.GetOptionalPropertyBool(PropertyIsReply);

	public static string? BlockNo(JsonElement json) => json.GetOptionalPropertyString(PropertyBlockNo);

	public static ulong? BlockSize(JsonElement json) => json.GetOptionalPropertyNumber<ulong>(PropertyBlockSize);

	public static ulong? TransferredBytes(JsonElement json) => json.GetOptionalPropertyNumber<ulong>(PropertyTransferredBytes);

	public static double? Percentage(JsonElement json) => json.GetOptionalPropertyNumber<double>(PropertyPercentage);

	/// <summary>
	/// Writes only the fields that are set, so a reply can carry just progress or just the block
	/// details.
	/// </summary>
	public static JsonObject ToJson(FileTransferBlockInfo info)
	{
		var json = new JsonObject();
		if (info.IsReply != null)
			json[PropertyIsReply] = info.IsReply;
		if (info.BlockNo != null)
			json[PropertyBlockNo] = info.BlockNo;
		if (info.BlockSize != null)
			json[PropertyBlockSize] = info.BlockSize;
		if (info.TransferredBytes != null)
			json[PropertyTransferredBytes] = info.TransferredBytes;
		if (info.Percentage != null)
			json[PropertyPercentage] = info.Percentage;
		return json;
	}

	/// <summary>
	/// Every field is optional; any key missing from the record stays null.
	/// </summary>
	public static FileTransferBlockInfo FromJson(JsonElement json) => new()
	{
		IsReply = IsReply(json),
		BlockNo = BlockNo(json),
		BlockSize = BlockSize(json),
		TransferredBytes = TransferredBytes(json),
		Percentage = Percentage(json)
	};
}
