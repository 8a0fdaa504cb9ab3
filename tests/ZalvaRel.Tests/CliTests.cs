/*
 * Runs the CLI program's entry point in-process through reflection, swapping the console writers
 * to capture stdout and stderr, and checks exit codes, printed text and the JSON error object.
 * Each test points --config at a file in its own temp directory, so saved configuration does not
 * leak between tests.
 */
using System.Text.Json;
using System.Reflection;
using ZalvaRel.Contracts.Resources;

// Tests redirect the process-wide console to run a program's Main in-process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaRel.Tests;

public sealed class CliTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;

    private string ConfigPath => Path.Combine(directory, "config.json");

    public void Dispose() => Directory.Delete(directory, true);

    // Runs the program's Main in-process and returns its exit code, stdout and stderr.
    private static (int Exit, string Out, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        // The originals are restored in finally even if Main throws, so later tests and the runner
        // write to the real console again.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The args array is passed as Main's single string[] parameter and the result is
            // unboxed to int; an exception from Main arrives wrapped in TargetInvocationException.
            var exit = (int)Assembly.Load("ZalvaRel.CLI").EntryPoint!.Invoke(null, [args])!;
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// Expects stderr to hold exactly one JSON document with a top-level "error" object.
    /// </summary>
    private static JsonElement ErrorOf(string stderr) => JsonDocument.Parse(stderr).RootElement.GetProperty("error");

    [Fact]
    public void Help_prints_the_help_text()
    {
        var (exit, output, _) = Run("--help");
        Assert.Equal(0, exit);
        Assert.Equal(ClientTextResourceRuntime.GetSourceText(341554887), output.TrimEnd());
    }

    [Fact]
    public void Unknown_command_fails_with_exit_1()
    {
        var (exit, _, error) = Run("bogus", "command", "--config", ConfigPath);
        Assert.Equal(1, exit);
        Assert.Equal(ClientInvariantResourceRuntime.Get(1419932634), ErrorOf(error).GetProperty("code").GetString());
        Assert.Equal(ClientTextResourceRuntime.GetSourceText(122420455), ErrorOf(error).GetProperty("message").GetString());
    }

    [Fact]
    public void Config_set_is_shown_by_config_show()
    {
        Assert.Equal(0, Run("config", "set", "serverUrl", "http://server.test/", "--config", ConfigPath).Exit);
        var (exit, output, _) = Run("config", "show", "--config", ConfigPath);
        Assert.Equal(0, exit);
        var data = JsonDocument.Parse(output).RootElement.GetProperty("data");
        Assert.Equal(ConfigPath, data.GetProperty("path").GetString());
        Assert.Equal("http://server.test/", data.GetProperty("config").GetProperty("serverUrl").GetString());
        // Setting an unknown key is refused with exit code 1.
        Assert.Equal(1, Run("config", "set", "color", "red", "--config", ConfigPath).Exit);
    }

    [Fact]
    public void Device_command_is_refused_while_signed_out()
    {
        var (exit, _, error) = Run("devices", "list", "--config", ConfigPath, "--server", "http://server.test/");
        // Exit code 2 here is distinct from the 1 returned for an unknown command.
        Assert.Equal(2, exit);
        Assert.Equal(ClientTextResourceRuntime.GetSourceText(273207053), ErrorOf(error).GetProperty("message").GetString());
    }
}
