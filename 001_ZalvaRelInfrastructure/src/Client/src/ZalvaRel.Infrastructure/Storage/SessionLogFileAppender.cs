/*
 * Collects JSONL records in an in-memory list during a capture and writes them as one concatenated
 * payload when the capture ends. Callers use BeginSessionCapture, then any number of
 * TryAppendSample or TryAppendLine calls, then EndSessionCapture; appends outside that window are
 * refused. The buffer, the capture flag and the disabled flag are read and changed under _gate.
 * The flush also runs inside that lock, so a slow write blocks concurrent appends. Once _disabled
 * is set, nothing on the instance ever clears it.
 */
using System.Globalization;
using ZalvaRel.Contracts.Resources;
using ZalvaRel.Contracts.Messages;

namespace ZalvaRel.Infrastructure.Storage;

/// <summary>
/// 采集会话期间的 JSONL 日志追加器。
///
/// 在 <see cref="BeginSessionCapture"/> 与 <see cref="EndSessionCapture"/> 之间把 JSONL 记录缓存在内存中，
/// 结束采集时一次性追加到构造时指定的日志文件。
/// <para>
/// 设计要点：
/// <list type="number">
/// <item><description>
/// 非阻塞：追加记录只写入内存缓冲；落盘时的 IOException/UnauthorizedAccessException
/// 不会冒泡到调用方。
/// </description></item>
/// <item><description>
/// 轮转：首次写入发生 IOException 且日志文件已存在时，先把现有文件改名为带 UTC 时间戳的文件，
/// 再重试一次写入。
/// </description></item>
/// <item><description>
/// 一次性降级：写入或改名失败后，本实例把 <see cref="IsDisabled"/> 设为 <c>true</c>，后续一切
/// <see cref="TryAppendSample"/> 调用立即返回 <c>false</c>；构造时未启用会话采集同样视为停用。
/// </description></item>
/// <item><description>
/// 可注入：通过构造参数可注入文件写入、判存、移动与时间委托，便于在无真实磁盘的契约测试中验证
/// 成功 / 改名后重试 / 彻底失败三条路径。
/// </description></item>
/// </list>
/// </para>
/// </summary>
public sealed class SessionLogFileAppender
{
    private readonly string _logPath;
    private readonly Action<string, string> _appendAllText;
    private readonly Func<string, bool> _fileExists;
    private readonly Action<string, string> _moveFile;
    private readonly Func<DateTimeOffset> _utcNowProvider;
    private readonly bool _sessionCaptureEnabled;
    private readonly object _gate = new();
    private readonly List<string> _bufferedLines = [];
    private bool _disabled;
    private bool _isCapturing;
    private string? _lastFailureReason;

    /// <summary>是否已因持久性 IO 错误或未启用会话采集而停止写入。</summary>
    public bool IsDisabled => _disabled || !_sessionCaptureEnabled;

    /// <summary>
    /// 最近一次 IO 失败的异常消息（成功写入后会被清空）。
    /// </summary>
    public string? LastFailureReason => _lastFailureReason;

    public SessionLogFileAppender(
        string logPath,
        Action<string, string>? appendAllText = null,
        Func<string, bool>? fileExists = null,
        Action<string, string>? moveFile = null,
        Func<DateTimeOffset>? utcNowProvider = null,
        bool sessionCaptureEnabled = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(
            logPath,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1262686473));
        _logPath = logPath;
        _appendAllText = appendAllText ?? File.AppendAllText;
        _fileExists = fileExists ?? File.Exists;
        _moveFile = moveFile ?? File.Move;
        _utcNowProvider = utcNowProvider ?? (() => DateTimeOffset.UtcNow);
        // Capture defaults to off, so an instance built with only a path refuses every capture.
        // The flag cannot change after construction.
        _sessionCaptureEnabled = sessionCaptureEnabled;
    }

    public bool BeginSessionCapture()
    {
        lock (_gate)
        {
            // Clearing first drops anything left from a capture that was never ended, even when
            // this call then refuses to start.
            _bufferedLines.Clear();
            if (_disabled || !_sessionCaptureEnabled)
            {
                _isCapturing = false;
                return false;
            }

            _isCapturing = true;
            return true;
        }
    }

    public bool EndSessionCapture()
    {
        lock (_gate)
        {
            // With no active capture nothing is written, and the result is true unless an earlier
            // IO failure disabled the instance.
            if (!_isCapturing)
            {
                _bufferedLines.Clear();
                return !_disabled;
            }

            _isCapturing = false;
            // An empty capture touches no file, so there is no empty write and no rotation.
            if (_bufferedLines.Count == 0)
            {
                return !_disabled;
            }

            // Lines are joined with no separator, so each buffered line must already carry its own
            // terminator. TryAppendSample gets one from JsonlSessionWriter.ToLine, while
            // TryAppendLine stores its argument unchanged.
            var payload = string.Concat(_bufferedLines);
            _bufferedLines.Clear();
            return TryFlushPayload(payload);
        }
    }

    /// <summary>
    /// 把一条采样记录以 JSONL 格式加入当前采集缓冲。
    /// 返回 <c>true</c> 表示记录已缓存；
    /// 返回 <c>false</c> 表示当前未在采集中，或实例已进入持久性失败状态。
    /// 本方法不执行磁盘 IO。
    /// </summary>
    public bool TryAppendSample(SampleNotification sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        return TryAppendLine(JsonlSessionWriter.ToLine(sample));
    }

    /// <summary>
    /// 把一行已经序列化为 JSONL 的任意文本加入当前采集缓冲。
    /// 返回值语义与 <see cref="TryAppendSample"/> 完全一致。
    /// </summary>
    public bool TryAppendLine(string line)
    {
        // A null or whitespace line throws before the lock is taken, even when the instance is
        // disabled.
        ArgumentException.ThrowIfNullOrWhiteSpace(
            line,
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1262420195));

        lock (_gate)
        {
            // _sessionCaptureEnabled need not be checked here, because _isCapturing can only
            // become true in BeginSessionCapture when capture is enabled.
            if (_disabled || !_isCapturing)
            {
                return false;
            }

            _bufferedLines.Add(line);
            return true;
        }
    }

    /// <summary>
    /// Runs with _gate held by EndSessionCapture. A successful write clears _lastFailureReason;
    /// every failing path records the exception message and disables the instance.
    /// </summary>
    private bool TryFlushPayload(string payload)
    {
        try
        {
            _appendAllText(_logPath, payload);
            _lastFailureReason = null;
            return true;
        }
        catch (IOException) when (MoveExclusiveLockedFile())
        {
            // Reached only when the exception filter has already renamed the existing file. The
            // single retry writes to the same path again.
            try
            {
                _appendAllText(_logPath, payload);
                _lastFailureReason = null;
                return true;
            }
            catch (IOException retryException)
            {
                _lastFailureReason = retryException.Message;
                _disabled = true;
                return false;
            }
            catch (UnauthorizedAccessException retryException)
            {
                _lastFailureReason = retryException.Message;
                _disabled = true;
                return false;
            }
        }
        catch (UnauthorizedAccessException systemException)
        {
            // An access error on the first write disables the instance directly, without trying a
            // rename.
            _lastFailureReason = systemException.Message;
            _disabled = true;
            return false;
        }
        catch (IOException ioException)
        {
            // Also reached when the rename filter returned false, either because no file existed
            // or because the move failed. The original write message then replaces any message the
            // move stored.
            _lastFailureReason = ioException.Message;
            _disabled = true;
            return false;
        }
    }

    private bool MoveExclusiveLockedFile()
    {
        // With no file at the path there is nothing to rename, so the filter fails and the
        // original IOException is treated as a permanent failure.
        if (!_fileExists(_logPath))
        {
            return false;
        }

        try
        {
            // With the default File.Move, a target name that already exists raises IOException,
            // which disables the instance like any other failed move.
            _moveFile(_logPath, BuildTimestampedFilePath());
            return true;
        }
        catch (IOException ioException)
        {
            _lastFailureReason = ioException.Message;
            _disabled = true;
            return false;
        }
        catch (UnauthorizedAccessException systemException)
        {
            _lastFailureReason = systemException.Message;
            _disabled = true;
            return false;
        }
    }

    private string BuildTimestampedFilePath()
    {
        // GetDirectoryName returns null for a root path, so the rotated name is then combined with
        // an empty directory. The timestamp uses the same catalog format as the raw counter
        // writer.
        var directory = Path.GetDirectoryName(_logPath) ?? string.Empty;
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_logPath);
        var extension = Path.GetExtension(_logPath);
        var timestamp = _utcNowProvider().UtcDateTime.ToString(
            ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1435502081));
        // For a log path ending in session.jsonl, the format receives session, the timestamp and
        // .jsonl, because GetExtension keeps the leading dot.
        return Path.Combine(
            directory,
            string.Format(
                CultureInfo.CurrentCulture,
                ZalvaRel.Contracts.Resources.ClientInvariantResourceRuntime.Get(1660207381),
                fileNameWithoutExtension,
                timestamp,
                extension));
    }
}
