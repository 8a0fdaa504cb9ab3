/*
 * One ADB child's exit code, output text and optional raw stdout bytes.
 */
namespace ZalvaRel.Infrastructure.Android.Adb;

public sealed record CommandResult(int ExitCode, string Stdout, string Stderr, byte[]? StdoutBytes = null);
