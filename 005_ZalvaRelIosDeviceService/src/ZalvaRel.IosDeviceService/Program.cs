using System.Text.Json;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.Contracts;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;
using ZalvaRel.IosDeviceService.StandIn;

namespace ZalvaRel.IosDeviceService;

/// <summary>The iOS helper: runs one command and writes its JSON response on stdout (exit code 0 when ok); Sample streams frames instead.</summary>
internal static class Program
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static int Main(string[] args)
    {
        DeviceServiceResponse response;
        try
        {
            var command = DeviceServiceCommandParser.Parse(args);
            if (command is SampleCommand sample)
            {
                return RunSample(sample, Console.OpenStandardInput(), Console.OpenStandardOutput());
            }

            response = CreateRunner().Run(command);
        }
        catch (Exception exception)
        {
            response = DeviceServiceResponse.Failure("IOS_DEVICE_QUERY_FAILED", exception.Message);
        }

        Console.Out.Write(JsonSerializer.Serialize(response, JsonOptions));
        return response.Ok ? 0 : 1;
    }

    /// <summary>With ZALVAREL_IOS_STANDIN=1 the commands run against the stand-in iPhone (stubs/IosDevice) instead of Apple's libraries.</summary>
    private static bool StandIn => Environment.GetEnvironmentVariable("ZALVAREL_IOS_STANDIN") == "1";

    internal static DeviceServiceCommandRunner CreateRunner() => StandIn ? IosStandIn.CreateRunner() : new DeviceServiceCommandRunner(new AppleMobileDeviceQuery());

    internal static int RunSample(SampleCommand sample, Stream input, Stream output) => StandIn ? IosStandIn.Sample(sample, input, output) : SampleStream.Run(sample, new AppleMobileDeviceQuery(), input, output);
}
