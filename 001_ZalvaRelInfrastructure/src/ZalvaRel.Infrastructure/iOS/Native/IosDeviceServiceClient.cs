using System.Diagnostics;
using System.Globalization;
using System.Text;
using ZalvaRel.Infrastructure.Android.Protocol;

namespace ZalvaRel.Infrastructure.iOS.Native;

/// <summary>One command for the iOS device helper: the command name and its options.</summary>
public sealed record DeviceServiceRequest(
    string Operation,
    string? DeviceId = null,
    string? BundleId = null,
    string? SessionId = null,
    int SamplingFlags = 0);

/// <summary>What one run of the iOS device helper gave: its exit code and output.</summary>
public sealed record IosDeviceServiceResult(int ExitCode, string Stdout, string Stderr);

/// <summary>The outcome of warming the tunnel to an iOS device ahead of sampling.</summary>
public sealed record IosTunnelPrewarmResult(bool Success, string? TunnelAddress, double OpenElapsedMs, string? Error);

/// <summary>
/// Runs the iOS device helper (005): one process per command with its JSON answer on stdout,
/// or, for <c>Sample</c>, a process kept running that streams length-prefixed protobuf frames.
/// </summary>
public sealed class IosDeviceServiceClient
{
    private const int MaxFrameBytes = 16 * 1024 * 1024;
    private const int StopTimeoutMs = 3000;

    private readonly string executablePath;
    private readonly string? workingDirectory;
    private readonly bool useManagedInProcessBackend;

    public IosDeviceServiceClient(string executablePath, string? workingDirectory = null, bool useManagedInProcessBackend = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        this.executablePath = executablePath;
        this.workingDirectory = workingDirectory;
        this.useManagedInProcessBackend = useManagedInProcessBackend;
    }

    /// <summary>Runs one helper command to its end and returns its exit code and output.</summary>
    public IosDeviceServiceResult Run(DeviceServiceRequest request)
    {
        using var process = Process.Start(CreateStartInfo(request, redirectInput: false))!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return new IosDeviceServiceResult(process.ExitCode, stdout, stderr.GetAwaiter().GetResult());
    }

    /// <summary>Starts the helper's sample stream and keeps it running until the session is disposed.</summary>
    public IIosProcessSession StartSampling(DeviceServiceRequest request)
        => new HelperProcessSession(Process.Start(CreateStartInfo(request, redirectInput: true))!);

    private ProcessStartInfo CreateStartInfo(DeviceServiceRequest request, bool redirectInput)
    {
        ArgumentNullException.ThrowIfNull(request);
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };
        startInfo.ArgumentList.Add(request.Operation);
        AddOption(startInfo, "--udid", request.DeviceId);
        AddOption(startInfo, "--bundle-id", request.BundleId);
        AddOption(startInfo, "--session", request.SessionId);
        AddOption(startInfo, "--sampling-flags", request.SamplingFlags == 0 ? null : request.SamplingFlags.ToString(CultureInfo.InvariantCulture));
        return startInfo;
    }

    private static void AddOption(ProcessStartInfo startInfo, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            startInfo.ArgumentList.Add(name);
            startInfo.ArgumentList.Add(value);
        }
    }

    private sealed class HelperProcessSession : IIosProcessSession
    {
        private readonly Process process;
        private readonly StringBuilder standardError = new();

        public HelperProcessSession(Process process)
        {
            this.process = process;
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    lock (standardError)
                    {
                        standardError.AppendLine(e.Data);
                    }
                }
            };
            process.BeginErrorReadLine();
        }

        public long? LastLineReadUnixMs { get; private set; }

        public bool HasExited => process.HasExited;

        public int? ExitCode => process.HasExited ? process.ExitCode : null;

        public string StandardError
        {
            get
            {
                lock (standardError)
                {
                    return standardError.ToString();
                }
            }
        }

        public byte[] ReadFrame()
        {
            try
            {
                var frame = ProtobufFrameReader.ReadFrame(process.StandardOutput.BaseStream, MaxFrameBytes);
                LastLineReadUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return frame;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        public void WriteFrame(byte[] payload)
        {
            ProtobufFrameWriter.WriteFrame(process.StandardInput.BaseStream, payload);
        }

        public void Dispose()
        {
            // The helper ends its stream when its input closes; one that does not is stopped.
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(StopTimeoutMs))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException)
            {
            }

            process.Dispose();
        }
    }
}
