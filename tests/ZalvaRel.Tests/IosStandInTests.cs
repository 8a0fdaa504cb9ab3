using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using Google.Protobuf;
using ZalvaRel.Contracts.Messages;
using Envelope = ZalvaRel.Contracts.iOS.Protocol.Proto.Envelope;

namespace ZalvaRel.Tests;

/// <summary>The iOS helper started as a process, as the CLI starts it, against the stand-in iPhone (ZALVAREL_IOS_STANDIN=1).</summary>
public class IosStandInTests
{
    private const string Udid = "00008110-001A2B3C4D5E6F70";

    [Fact]
    public void DeviceCommandsListTheDeviceItsDetailsAndApps()
    {
        Assert.Equal(Udid, Run("ListDevices")[0].GetProperty("udid").GetString());
        Assert.Equal("iPhone14,5", Run("ReadDevice", "--udid", Udid).GetProperty("productType").GetString());
        var apps = Run("ListApps", "--udid", Udid);
        Assert.Equal("com.example.game", apps[0].GetProperty("bundleId").GetString());
        Assert.Equal(0x89, Convert.FromBase64String(apps[0].GetProperty("iconPngBase64").GetString()!)[0]);
        Assert.Equal(0, Run("ListApps", "--udid", "other").GetArrayLength());
    }

    [Fact]
    public void ProbesAndPrewarmReachTheDeviceServicesAndTunnel()
    {
        var sampling = Run("ProbeSampling", "--udid", Udid, "--bundle-id", "com.example.game");
        Assert.Contains(sampling.GetProperty("providers").EnumerateArray(), p => p.GetProperty("name").GetString() == "sysmontap" && p.GetProperty("available").GetBoolean());
        Assert.All(Run("ProbeCapabilities", "--udid", Udid, "--bundle-id", "com.example.game").GetProperty("checks").EnumerateArray(), c => Assert.True(c.GetProperty("passed").GetBoolean()));
        Assert.False(Run("ProbeCapabilities", "--udid", Udid, "--bundle-id", "com.example.none").GetProperty("checks")[1].GetProperty("passed").GetBoolean());
        Assert.Contains(Run("ProbeTransport", "--udid", Udid).GetProperty("checks").EnumerateArray(), c => c.GetProperty("name").GetString() == "coredevice_tunnel" && c.GetProperty("passed").GetBoolean());
        Assert.True(Run("PrewarmTunnel", "--udid", Udid).GetProperty("success").GetBoolean());
        Assert.Equal("DeviceNotConnected", Run("PrewarmTunnel", "--udid", "other").GetProperty("error").GetString());
    }

    [Fact]
    public void SampleStreamsComputedMetricsAndAnswersAScreenshotRequest()
    {
        using var helper = Start("sample", "--udid", Udid, "--bundle-id", "com.example.game", "--session", "S1");
        var request = IosProtobufWireMapper.CreateProtoEnvelope(new IosHelperTransportMessage(IosHelperStreamMessageKind.ScreenshotRequest, ScreenshotRequest: new ScreenshotRequest("S1", ScreenshotMode.Single, Format: ScreenshotImageFormat.Unspecified))).ToByteArray();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, request.Length);
        helper.StandardInput.BaseStream.Write([.. length, .. request]);
        helper.StandardInput.BaseStream.Flush();

        var fps = new List<double>();
        ScreenshotNotification? screenshot = null;
        while (fps.Count < 2 || screenshot is null)
        {
            helper.StandardOutput.BaseStream.ReadExactly(length);
            var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            helper.StandardOutput.BaseStream.ReadExactly(frame);
            var message = IosProtobufWireMapper.MapProtoEnvelope(Envelope.Parser.ParseFrom(frame));
            screenshot ??= message.Screenshot;
            if (message.Sample is { } sample)
            {
                Assert.Equal((4242, "S1"), (sample.AppPid, sample.SessionId));
                Assert.True(sample.CpuProcessPercent > 0 && sample.MemoryPssKb > 0 && sample.GpuUsagePercent > 0);
                fps.Add(sample.Fps);
            }
        }

        helper.StandardInput.Close();
        Assert.True(helper.WaitForExit(10_000));
        Assert.Equal(0, helper.ExitCode);
        Assert.All(fps, value => Assert.InRange(value, 54, 60));
        Assert.NotEqual(fps[0], fps[1]);
        Assert.Equal(0x89, Convert.FromBase64String(screenshot.ImageBase64)[0]);
    }

    private static JsonElement Run(params string[] args)
    {
        using var helper = Start(args);
        var response = JsonDocument.Parse(helper.StandardOutput.ReadToEnd()).RootElement;
        helper.WaitForExit();
        Assert.Equal((0, true), (helper.ExitCode, response.GetProperty("ok").GetBoolean()));
        return response.GetProperty("payload");
    }

    private static Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalvaRel.IosDeviceService.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["ZALVAREL_IOS_STANDIN"] = "1";
        return Process.Start(start)!;
    }
}
