/*
 * Runs a device-service request for one device id through a delegate and turns its JSON output
 * into an IosTunnelPrewarmResult. Prewarm sends the request and rejects a failed or empty run. It
 * then reads a top-level flag and string, plus a nested object whose fields make up the result.
 * The private readers turn missing or mistyped properties into false, 0.0 or null instead of
 * throwing. Only JsonException from parsing is caught and becomes a failed result.
 */
using System.Text.Json;

namespace ZalvaRel.Infrastructure.iOS.Native;

public sealed class IosTunnelPrewarmService : IIosTunnelPrewarmService
{
	/// <summary>
	/// Executes one request and returns its exit code, stdout and stderr; it is set once by a
	/// constructor and never changes.
	/// </summary>
	private readonly Func<DeviceServiceRequest, IosDeviceServiceResult> _runner;

	public IosTunnelPrewarmService(IosDeviceServiceClient client)
		: this(request => client.Run(request))
	{
	}

	/// <summary>
	/// Accepts any delegate in place of the client; a null delegate throws ArgumentNullException.
	/// </summary>
	internal IosTunnelPrewarmService(Func<DeviceServiceRequest, IosDeviceServiceResult> runner)
	{
		_runner = runner ?? throw new ArgumentNullException(PageText.StringDecoder.EQ());
	}

	public IosTunnelPrewarmResult Prewarm(string udid)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(udid, PageText.StringDecoder.ES());
		string obj = ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1639073378);
		IosDeviceServiceResult iosDeviceServiceResult = _runner(new DeviceServiceRequest(obj, udid));
		// A non-zero exit code or blank stdout fails before any parsing; the error is the trimmed
		// stderr, or a fixed resource message when stderr is blank too.
		if (iosDeviceServiceResult.ExitCode != 0 || string.IsNullOrWhiteSpace(iosDeviceServiceResult.Stdout))
		{
			return new IosTunnelPrewarmResult(Success: false, null, 0.0, string.IsNullOrWhiteSpace(iosDeviceServiceResult.Stderr) ? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1395761590) : iosDeviceServiceResult.Stderr.Trim());
		}
		try
		{
			using JsonDocument jsonDocument = JsonDocument.Parse(iosDeviceServiceResult.Stdout);
			JsonElement rootElement = jsonDocument.RootElement;
			bool flag = Safe(rootElement, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1354789671));
			string text = ReadString(rootElement, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1478412962));
			// Without this nested object the result fails, carrying the top-level string or, if
			// that is absent, the fixed message.
			if (!rootElement.TryGetProperty(ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1498911232), out var value) || value.ValueKind != JsonValueKind.Object)
			{
				return new IosTunnelPrewarmResult(Success: false, null, 0.0, text ?? ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1395761590));
			}
			// Success needs both the top-level flag and the nested flag to be JSON true; for
			// example, a true top-level flag with a missing nested flag gives false.
			bool success = flag && Safe(value, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1330312430));
			string tunnelAddress = ReadString(value, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1497417259));
			double openElapsedMs = ReadDouble(value, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1346663508));
			// A nested error string takes precedence over the top-level string.
			string error = ReadString(value, ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1670080393)) ?? text;
			return new IosTunnelPrewarmResult(success, tunnelAddress, openElapsedMs, error);
		}
		catch (JsonException ex)
		{
			return new IosTunnelPrewarmResult(Success: false, null, 0.0, ex.Message);
		}
	}

	/// <summary>
	/// Strict reader: only a literal JSON true gives true, while strings, numbers and a missing
	/// property all give false.
	/// </summary>
	private static bool Safe(JsonElement element, string propertyName)
	{
		if (element.TryGetProperty(propertyName, out var value))
		{
			switch (value.ValueKind)
			{
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			}
		}
		return false;
	}

	private static double ReadDouble(JsonElement element, string propertyName)
	{
		if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var value2))
		{
			return 0.0;
		}
		return value2;
	}

	private static string? ReadString(JsonElement element, string propertyName)
	{
		if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return value.GetString();
	}
}
