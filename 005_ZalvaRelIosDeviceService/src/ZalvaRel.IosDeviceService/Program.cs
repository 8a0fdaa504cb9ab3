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
            var standIn = Environment.GetEnvironmentVariable("ZALVAREL_IOS_STANDIN") == "1";
            if (command is SampleCommand sample)
            {
                return standIn
                    ? IosStandIn.Sample(sample, Console.OpenStandardInput(), Console.OpenStandardOutput())
                    : SampleStream.Run(sample, new AppleMobileDeviceQuery(), Console.OpenStandardInput(), Console.OpenStandardOutput());
            }

            response = (standIn ? IosStandIn.CreateRunner() : new DeviceServiceCommandRunner(new AppleMobileDeviceQuery())).Run(command);
        }
        catch (Exception exception)
        {
            response = DeviceServiceResponse.Failure("IOS_DEVICE_QUERY_FAILED", exception.Message);
        }

        Console.Out.Write(JsonSerializer.Serialize(response, JsonOptions));
        return response.Ok ? 0 : 1;
    }
}
