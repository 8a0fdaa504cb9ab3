/*
 * Turns a DeviceServiceRequest into one argument list, then either starts the helper executable
 * with it or, when the in-process flag is set, parses the same list and calls the helper's own
 * code. Both backends therefore see identical arguments. Run blocks until one command ends and
 * returns its exit code, stdout and stderr. StartSampling returns a live session built on
 * FrameSession, which reads frames from one stream and writes requests to another: the child's
 * stdout and stdin, or a pair of anonymous pipes in process. Disposing a session closes the
 * request side first and then waits a bounded time for the run to end.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ZalvaRel.Infrastructure.Android.Protocol;
using ZalvaRel.IosDeviceService.Commands;
using ZalvaRel.IosDeviceService.DeviceQuery;
using ZalvaRel.IosDeviceService.Sampling;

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
/// With the managed in-process backend the helper's own command runner and sample stream run in this process instead.
/// </summary>
public sealed class IosDeviceServiceClient
{
    /// <summary>
    /// Largest frame ReadFrame accepts, handed to ProtobufFrameReader: 16 × 1024 × 1024 =
    /// 16,777,216 bytes.
    /// </summary>
    private const int MaxFrameBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Milliseconds that Dispose waits for a sampling run to end after its request stream closes;
    /// both session kinds use it.
    /// </summary>
    private const int StopTimeoutMs = 3000;
    /// <summary>
    /// Web defaults use camelCase property names for the JSON that RunInProcess returns as stdout.
    /// </summary>
    private static readonly JsonSerializerOptions HelperJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string executablePath;
    private readonly string? workingDirectory;
    private readonly bool useManagedInProcessBackend;

    public IosDeviceServiceClient(string executablePath, string? workingDirectory = null, bool useManagedInProcessBackend = false)
    {
        // Rejects a null, empty or whitespace path even when the in-process backend means the
        // executable is never started.
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        this.executablePath = executablePath;
        this.workingDirectory = workingDirectory;
        this.useManagedInProcessBackend = useManagedInProcessBackend;
    }

    /// <summary>Runs one helper command to its end and returns its exit code and output.</summary>
    public IosDeviceServiceResult Run(DeviceServiceRequest request)
    {
        if (useManagedInProcessBackend)
        {
            // No process is started here; the arguments are built exactly as for the executable
            // and parsed in this process.
            return RunInProcess(BuildArguments(request));
        }

        using var process = Process.Start(CreateStartInfo(request, redirectInput: false))!;
        // Stderr drains asynchronously while stdout is read to its end on this thread. Reading the
        // two synchronously, one after the other, can deadlock when the child fills the unread
        // pipe and blocks.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        // ExitCode can be read only after exit, so the wait comes before the result is built.
        process.WaitForExit();
        return new IosDeviceServiceResult(process.ExitCode, stdout, stderr.GetAwaiter().GetResult());
    }

    /// <summary>Starts the helper's sample stream and keeps it running until the session is disposed.</summary>
    public IIosProcessSession StartSampling(DeviceServiceRequest request)
        => useManagedInProcessBackend
            ? new InProcessSampleSession((SampleCommand)DeviceServiceCommandParser.Parse([.. BuildArguments(request)]))
            : new HelperProcessSession(Process.Start(CreateStartInfo(request, redirectInput: true))!);

    // The answer the helper would write on stdout, from its runner in this process.
    private static IosDeviceServiceResult RunInProcess(List<string> arguments)
    {
        try
        {
            var response = ZalvaRel.IosDeviceService.Program.CreateRunner().Run(DeviceServiceCommandParser.Parse([.. arguments]));
            // An Ok response maps to exit code 0 and any other response to 1, in the same shape as
            // a process result; stderr is empty on this path.
            return new IosDeviceServiceResult(response.Ok ? 0 : 1, JsonSerializer.Serialize(response, HelperJsonOptions), string.Empty);
        }
        catch (Exception exception)
        {
            // Any exception from parsing or running becomes exit code 1, with its message as
            // stderr and empty stdout, so Run reports the failure instead of throwing.
            return new IosDeviceServiceResult(1, string.Empty, exception.Message);
        }
    }

    private ProcessStartInfo CreateStartInfo(DeviceServiceRequest request, bool redirectInput)
    {
        // Standard input is redirected only for sampling, where WriteFrame sends requests on it.
        // Output and error are always redirected and decoded as UTF-8. A null working directory
        // becomes empty, which starts the child in the current directory.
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
        // ArgumentList passes each element as its own argument and quotes it as needed, so values
        // with spaces need no escaping here.
        BuildArguments(request).ForEach(startInfo.ArgumentList.Add);
        return startInfo;
    }

    // The command line as 005's DeviceServiceCommandParser reads it.
    private static List<string> BuildArguments(DeviceServiceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The operation name is always the first, positional argument; options follow in a fixed
        // order as name and value pairs.
        var arguments = new List<string> { request.Operation };
        AddOption(arguments, "--udid", request.DeviceId);
        AddOption(arguments, "--bundle-id", request.BundleId);
        AddOption(arguments, "--session", request.SessionId);
        // Zero means no flags, and the option is then left out. Other values are written with
        // invariant culture. For example, new DeviceServiceRequest("Sample", DeviceId: "abc",
        // SamplingFlags: 3) gives Sample --udid abc --sampling-flags 3.
        AddOption(arguments, "--sampling-flags", request.SamplingFlags == 0 ? null : request.SamplingFlags.ToString(CultureInfo.InvariantCulture));
        return arguments;
    }

    private static void AddOption(List<string> arguments, string name, string? value)
    {
        // A null, empty or whitespace value drops both the name and the value, so no option name
        // is sent without its value.
        if (!string.IsNullOrWhiteSpace(value))
        {
            arguments.Add(name);
            arguments.Add(value);
        }
    }

    // Frames in from the helper's output and out to its input.
    private abstract class FrameSession(Stream frames, Stream requests) : IIosProcessSession
    {
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, set only after a frame is read successfully.
        /// It stays null until the first frame and keeps its last value after the stream ends.
        /// </summary>
        public long? LastLineReadUnixMs { get; private set; }

        public abstract bool HasExited { get; }

        public abstract int? ExitCode { get; }

        public abstract string StandardError { get; }

        public byte[] ReadFrame()
        {
            try
            {
                var frame = ProtobufFrameReader.ReadFrame(frames, MaxFrameBytes);
                LastLineReadUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return frame;
            }
            catch (EndOfStreamException)
            {
                // End of stream comes back as null rather than an exception, so a caller reads
                // until null; other exceptions from the reader still propagate.
                return null;
            }
        }

        /// <summary>
        /// On the child route this writes to the helper's stdin, which is redirected only for
        /// sessions made by StartSampling.
        /// </summary>
        public void WriteFrame(byte[] payload) => ProtobufFrameWriter.WriteFrame(requests, payload);

        public abstract void Dispose();
    }

    private sealed class HelperProcessSession : FrameSession
    {
        private readonly Process process;
        private readonly StringBuilder standardError = new();

        /// <summary>
        /// The raw base streams go to FrameSession, bypassing the text reader and writer, because
        /// frames are binary.
        /// </summary>
        public HelperProcessSession(Process process)
            : base(process.StandardOutput.BaseStream, process.StandardInput.BaseStream)
        {
            this.process = process;
            // Stderr lines arrive on another thread through ErrorDataReceived, and the lock keeps
            // these appends apart from reads in StandardError. A null Data marks the end of stderr
            // and is skipped.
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
            // Events fire only after this call, so the handler is attached first; reading in the
            // background also keeps the child from blocking on a full stderr pipe.
            process.BeginErrorReadLine();
        }

        public override bool HasExited => process.HasExited;

        /// <summary>
        /// Process.ExitCode throws while the process runs, so null stands for still running.
        /// </summary>
        public override int? ExitCode => process.HasExited ? process.ExitCode : null;

        public override string StandardError
        {
            get
            {
                lock (standardError)
                {
                    return standardError.ToString();
                }
            }
        }

        public override void Dispose()
        {
            // The helper ends its stream when its input closes; one that does not is stopped.
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(StopTimeoutMs))
                {
                    // Kill ends the whole process tree, and the following wait has no limit, so
                    // the exit is recorded before disposal.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException)
            {
            }

            // Reached after a swallowed InvalidOperationException or IOException as well, so the
            // Process object is released in those cases too.
            process.Dispose();
        }
    }

    private sealed class InProcessSampleSession : FrameSession
    {
        private readonly AnonymousPipeServerStream frames;
        private readonly AnonymousPipeServerStream requests;
        private readonly Task<int> run;
        private string standardError = string.Empty;

        /// <summary>
        /// The two pipes are created here and handed to the private constructor, so the same
        /// objects reach both the base class and the fields.
        /// </summary>
        public InProcessSampleSession(SampleCommand command)
            : this(new AnonymousPipeServerStream(PipeDirection.In), new AnonymousPipeServerStream(PipeDirection.Out), command)
        {
        }

        private InProcessSampleSession(AnonymousPipeServerStream frames, AnonymousPipeServerStream requests, SampleCommand command)
            : base(frames, requests)
        {
            this.frames = frames;
            this.requests = requests;
            // The client ends are the helper's side: it writes frames to output, which this object
            // reads through frames, and it reads requests from input, which this object writes
            // through requests.
            var output = new AnonymousPipeClientStream(PipeDirection.Out, frames.ClientSafePipeHandle);
            var input = new AnonymousPipeClientStream(PipeDirection.In, requests.ClientSafePipeHandle);
            // RunSample runs on the thread pool. When it returns or throws, the using blocks close
            // both client ends, so the next ReadFrame reaches end of stream and returns null.
            run = Task.Run(() =>
            {
                using (output)
                using (input)
                {
                    try
                    {
                        return ZalvaRel.IosDeviceService.Program.RunSample(command, input, output);
                    }
                    catch (Exception exception)
                    {
                        // The exception is kept only as its message for StandardError, and the run
                        // reports exit code 1.
                        standardError = exception.Message;
                        return 1;
                    }
                }
            });
        }

        public override bool HasExited => run.IsCompleted;

        /// <summary>
        /// Result is read only once the task has completed, so it never blocks. The delegate
        /// catches exceptions from RunSample, so Result does not throw on a failed run.
        /// </summary>
        public override int? ExitCode => run.IsCompleted ? run.Result : null;

        public override string StandardError => standardError;

        public override void Dispose()
        {
            // Disposing the request pipe ends RunSample's input, just as closing stdin ends the
            // helper process. The wait is capped at StopTimeoutMs, and Dispose closes frames
            // whether or not run has finished.
            requests.Dispose();
            run.Wait(StopTimeoutMs);
            frames.Dispose();
        }
    }
}
