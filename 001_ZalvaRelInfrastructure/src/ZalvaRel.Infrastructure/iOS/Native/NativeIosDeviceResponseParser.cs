/*
 * Turns JSON text into transport device records and installed-app records. The list parsers first
 * check a top-level boolean flag and return an empty list when it is false, then walk an array
 * property. ParseDevice reads a nested object and does no flag check. Required properties go
 * through GetProperty, GetBoolean or GetString, so a missing or mistyped one throws, while
 * optional ones go through the lenient private readers, which fall back to null or false. Each
 * JsonDocument is disposed before return, so only strings, booleans and byte arrays leave the
 * parsers.
 */
using System.Text.Json;
using ZalvaRel.Infrastructure.iOS.Transport;

namespace ZalvaRel.Infrastructure.iOS.Native;

public static class NativeIosDeviceResponseParser
{
	public static IReadOnlyList<IosTransportDevice> ParseDeviceList(string json)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(json);
		JsonElement rootElement = jsonDocument.RootElement;
		// GetProperty throws KeyNotFoundException when the flag is absent, and GetBoolean throws
		// when it is not a JSON boolean, so only an explicit false reaches the empty return.
		if (!rootElement.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1354789671)).GetBoolean())
		{
			return Array.Empty<IosTransportDevice>();
		}
		List<IosTransportDevice> list = new List<IosTransportDevice>();
		JsonElement property = rootElement.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1498911232));
		// Each item must carry the id property; a JSON null id becomes an empty string, and a null
		// name falls back to the id.
		foreach (JsonElement item in property.EnumerateArray())
		{
			property = item.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1451002519));
			string text = property.GetString() ?? string.Empty;
			property = item.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1457054282));
			string name = property.GetString() ?? text;
			// The id fills both the first and sixth positions; the remaining fields are one shared
			// resource default or decoder values.
			list.Add(new IosTransportDevice(text, name, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), PageText.StringDecoder.aM(), text, PageText.StringDecoder.aM(), PageText.StringDecoder.aM()));
		}
		return list;
	}

	public static IosTransportDevice ParseDevice(string json, string deviceId)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(json);
		JsonElement rootElement = jsonDocument.RootElement;
		// Every field of the nested object is optional: a missing second or sixth field falls back
		// to deviceId, and the others fall back to the shared resource default.
		JsonElement element = rootElement.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1498911232));
		return new IosTransportDevice(deviceId, ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1484463568)) ?? deviceId, ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1441147495)) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1415931172)) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1677003581)) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133), ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1353354116)) ?? deviceId, PageText.StringDecoder.aM(), ReadString(element, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1523555524)) ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1566581133));
	}

	public static IReadOnlyList<IosInstalledApp> ParsePackages(string json)
	{
		using JsonDocument jsonDocument = JsonDocument.Parse(json);
		JsonElement rootElement = jsonDocument.RootElement;
		if (!rootElement.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1354789671)).GetBoolean())
		{
			return Array.Empty<IosInstalledApp>();
		}
		// Items whose key string is missing or blank map to null and are filtered out, so the
		// result can be shorter than the JSON array; for example, three items with one blank key
		// give two apps.
		return (from package in rootElement.GetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1498911232)).EnumerateArray().Select((JsonElement item) =>
			{
				string text = ReadString(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1452810662));
				if (string.IsNullOrWhiteSpace(text))
				{
					return null;
				}
				return new IosInstalledApp(text, Safe(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1440921859)), Safe(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1605017007)), ReadString(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1457054282)), ReadBase64(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1374254930)), ReadString(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1347620030)), ReadString(item, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1345925368)));
			})
			where package != null
			select package).ToArray();
	}

	/// <summary>
	/// Unlike the reader in the tunnel prewarm service, non-string values are not dropped but
	/// rendered with ToString, so a number 42 yields "42".
	/// </summary>
	private static string? ReadString(JsonElement element, string propertyName)
	{
		if (!element.TryGetProperty(propertyName, out var value))
		{
			return null;
		}
		if (value.ValueKind != JsonValueKind.String)
		{
			return value.ToString();
		}
		return value.GetString();
	}

	/// <summary>
	/// A missing value, a blank value or malformed Base64 all give null rather than an exception.
	/// </summary>
	private static byte[]? ReadBase64(JsonElement element, string propertyName)
	{
		string text = ReadString(element, propertyName);
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}
		try
		{
			return Convert.FromBase64String(text);
		}
		catch (FormatException)
		{
			return null;
		}
	}

	/// <summary>
	/// Lenient flag reader: a JSON boolean is taken as is, and a number is true when it fits Int32
	/// and is non-zero (2 gives true, 1.5 gives false). A string goes through bool.TryParse ("True"
	/// gives true), and anything else, including absence, gives false.
	/// </summary>
	private static bool Safe(JsonElement element, string propertyName)
	{
		if (!element.TryGetProperty(propertyName, out var value))
		{
			return false;
		}
		switch (value.ValueKind)
		{
		case JsonValueKind.True:
			return true;
		case JsonValueKind.False:
			return false;
		case JsonValueKind.Number:
			if (value.TryGetInt32(out var value2))
			{
				return value2 != 0;
			}
			return false;
		case JsonValueKind.String:
			if (bool.TryParse(value.GetString(), out var result))
			{
				return result;
			}
			return false;
		default:
			return false;
		}
	}
}
