using System.Text.Json;
using System.Text.Json.Nodes;

namespace FENVINIX.Foundation;

/// <summary>
/// One event log entry; every field is nullable so a record with missing keys still loads.
/// </summary>
public class EventLogInfo
{
	public ulong? SeqNumber { get; set; }

	public DateTime? Time { get; set; }

	public EventLogPriority? Priority { get; set; }

	public string? Category { get; set; }

	public string? Event { get; set; }

	public override string ToString()
	{
		return $"SeqNumber = {SeqNumber} Time = {Time} Priority = {Priority} Category = {Category} Event = {Event}";
	}
}

public static class EventLogInfoJson
{
	public const string PropertySeqNumber = "seqno";

	public const string PropertyTime = "time";

	public const string PropertyPriority = "priority";

	public const string PropertyCategory = "category";

	public const string PropertyEvent = "event";

	public static ulong? SeqNumber(JsonElement json) => json.GetOptionalPropertyNumber<ulong>(PropertySeqNumber);

	/// <summary>
	/// The time is read as a long epoch value and converted; ToJson writes it back through
	/// DateTimeToEpoch, so a round trip keeps it in the same unit.
	/// </summary>
	public static DateTime? Time(JsonElement json) => SystemExtensions.DateTimeFromEpoch(json.GetOptionalPropertyNumber<long>(PropertyTime));

	/// <summary>
	/// Only numbers from 0 to 4 map to a priority; a larger or missing value gives null instead of
	/// an undefined enum value.
	/// </summary>
	public static EventLogPriority? Priority(JsonElement json)
	{
		var value = json.GetOptionalPropertyNumber<uint>(PropertyPriority);
		if (value == null || value > (uint)EventLogPriority.Audit)
			return null;
		return (EventLogPriority)value.Value;
	}

	public static string? Category(JsonElement json) => json.GetOptionalPropertyString(PropertyCategory);

	public static string? Event(JsonElement json) => json.GetOptionalPropertyString(PropertyEvent);

	/// <summary>
	/// Null fields are left out of the object instead of being written as JSON null, so FromJson
	/// reads them back as null.
	/// </summary>
	public static JsonObject ToJson(EventLogInfo info)
	{
		var json = new JsonObject();
		if (info.SeqNumber != null)
			json[PropertySeqNumber] = info.SeqNumber;
		if (info.Time != null)
			json[PropertyTime] = info.Time.DateTimeToEpoch();
		if (info.Priority != null)
			json[PropertyPriority] = (uint)info.Priority;
		if (info.Category != null)
			json[PropertyCategory] = info.Category;
		if (info.Event != null)
			json[PropertyEvent] = info.Event;
		return json;
	}
	public static JsonArray ToJsonArray(this EventLogInfo[] infos)
	{
		var jsonArray = new JsonArray();
		foreach (var info in infos)
			jsonArray.Add(ToJson(info));
		return jsonArray;
	}

	public static EventLogInfo FromJson(JsonElement json)
	{
		return new EventLogInfo
		{
			SeqNumber = SeqNumber(json),
			Time = Time(json),
			Priority = Priority(json),
			Category = Category(json),
			Event = Event(json)
		};
	}

	/// <summary>
	/// Parses the text as a single JSON value first; malformed text throws from the parser.
	/// </summary>
	public static EventLogInfo FromJson(string json) => FromJson(JsonElement.Parse(json));
}
