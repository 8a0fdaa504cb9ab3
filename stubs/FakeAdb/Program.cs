// Stand-in for adb (the Android Debug Bridge) with one phone attached (serial FAKE0001, an Adreno 740 device with two
// installed apps). It answers the command lines ZalvaRel builds: devices, getprop, cat/ls of device paths, package and
// process lists, dumpsys, mkdir/push/chmod of the agent files, forward/--remove, tcpip/connect/usb, and the agent start
// through shell, which runs the stand-in agent (FakeAgent) on the port that the forward of its socket names, and the
// agent's package presentation command (name, version and icon of each app).
// State (pushed files, forwards, the wireless connection) is kept in the folder ZALVAREL_FAKE_ADB_STATE names, else
// <temp>/zalvarel-fake-adb, where the next run finds it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ZalvaRel.Stubs.FakeAdb;

public static class Program
{
    public static int Main(string[] args)
    {
        var words = args.ToList();
        string? serial = null;
        // Only -s is recognised as a global option, and only in first position. Real adb also
        // accepts -d, -e and others, which here become the command word and fail as unknown.
        if (words.Count >= 2 && words[0] == "-s")
        {
            serial = words[1];
            words.RemoveRange(0, 2);
        }

        var command = words.FirstOrDefault();
        var rest = words.Skip(1).ToArray();
        switch (command)
        {
            case null:
                return Fail("adb: no command given");
            case "version":
                return Print("Android Debug Bridge version 1.0.41 (ZalvaRel stand-in)\n");
            // Arguments after devices are ignored, so devices -l gives the short listing, whereas
            // real adb adds product, model and device fields.
            case "devices":
                return Print("List of devices attached\n" + string.Concat(FakePhone.Serials().Select(s => s + "\tdevice\n")) + "\n");
            case "connect":
                return Connect(rest.FirstOrDefault() ?? string.Empty);
        }

        var serials = FakePhone.Serials();
        serial ??= serials.Count == 1 ? serials[0] : null;
        if (serial is null || !serials.Contains(serial))
        {
            return Fail(serial is null ? "adb: more than one device/emulator" : $"adb: device '{serial}' not found");
        }

        switch (command)
        {
            case "shell":
                return Shell(serial, Tokenize(string.Join(' ', rest)));
            // Push takes exactly one source and treats the destination as the full file path. Real
            // adb accepts several sources and places a file inside the destination when it names a
            // directory.
            case "push" when rest.Length == 2:
                if (!File.Exists(rest[0]))
                {
                    return Fail($"adb: error: cannot stat '{rest[0]}': No such file or directory");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(FakePhone.LocalPath(rest[1]))!);
                File.Copy(rest[0], FakePhone.LocalPath(rest[1]), overwrite: true);
                return Print($"{rest[0]}: 1 file pushed, 0 skipped. ({new FileInfo(rest[0]).Length} bytes in 0.001s)\n");
            case "forward":
                return Forward(serial, rest);
            case "tcpip":
                File.WriteAllText(FakePhone.StatePath("tcpip"), rest.FirstOrDefault() ?? "5555");
                return Print($"restarting in TCP mode port: {rest.FirstOrDefault()}\n");
            case "usb":
                File.Delete(FakePhone.StatePath("tcpip"));
                File.Delete(FakePhone.StatePath("connected"));
                return Print("restarting in USB mode\n");
            default:
                return Fail($"adb: unknown command {command}");
        }
    }

    private static int Print(string stdout, int exitCode = 0)
    {
        Console.Out.Write(stdout);
        return exitCode;
    }

    private static int Fail(string stderr, int exitCode = 1)
    {
        Console.Error.Write(stderr + "\n");
        return exitCode;
    }

    private static int Connect(string target)
    {
        var tcpip = FakePhone.StatePath("tcpip");
        if (target != $"{FakePhone.WifiAddress}:{(File.Exists(tcpip) ? File.ReadAllText(tcpip) : "-")}")
        {
            return Print($"failed to connect to '{target}': Connection refused\n", 1);
        }

        File.WriteAllText(FakePhone.StatePath("connected"), target);
        return Print($"connected to {target}\n");
    }

    private static int Forward(string serial, string[] rest)
    {
        var folder = Directory.CreateDirectory(FakePhone.StatePath("forwards")).FullName;
        switch (rest)
        {
            case ["--list"]:
                return Print(string.Concat(Directory.GetFiles(folder).Select(f => ReadRecord(f).Replace(" ", $" tcp:{Path.GetFileName(f)} ") + "\n")));
            case ["--remove", var local] when local.StartsWith("tcp:", StringComparison.Ordinal):
                var record = Path.Combine(folder, local[4..]);
                if (!File.Exists(record))
                {
                    return Fail($"adb: error: listener '{local}' not found");
                }

                File.Delete(record);
                return 0;
            // Real adb keeps older forwards to the same socket listening, whereas this stub
            // deletes them below.
            case [var local, var remote] when local.StartsWith("tcp:", StringComparison.Ordinal) && remote.StartsWith("localabstract:", StringComparison.Ordinal):
                // A new forward to a socket replaces the older ones, so the agent listens on the newest port.
                foreach (var old in Directory.GetFiles(folder).Where(f => ReadRecord(f).EndsWith(" " + remote, StringComparison.Ordinal)))
                {
                    File.Delete(old);
                }

                File.WriteAllText(Path.Combine(folder, local[4..]), serial + " " + remote);
                return 0;
            default:
                return Fail("adb: usage: forward [--list | --remove LOCAL | LOCAL REMOTE]");
        }
    }

    /// <summary>A forward record (serial and device socket, named after the local port); empty once removed.</summary>
    private static string ReadRecord(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>Splits a shell line into words as sh does for '...', "..." and \x.</summary>
    private static string[] Tokenize(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var inWord = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside either quote kind every character up to the next same quote is kept as is, so
            // \" does not escape inside double quotes as in sh. An unclosed quote runs to the end
            // of the line, where sh would report a syntax error.
            if (c == '\'' || c == '"')
            {
                var close = line.IndexOf(c, i + 1);
                close = close < 0 ? line.Length : close;
                word.Append(line, i + 1, close - i - 1);
                i = close;
                inWord = true;
            }
            else if (c == '\\' && i + 1 < line.Length)
            {
                word.Append(line[++i]);
                inWord = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inWord)
                {
                    words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                }
            }
            else
            {
                word.Append(c);
                inWord = true;
            }
        }

        if (inWord)
        {
            words.Add(word.ToString());
        }

        return words.ToArray();
    }

    private static int Shell(string serial, string[] words)
    {
        if (words.Contains("app_process"))
        {
            var jar = words.FirstOrDefault(w => w.StartsWith("CLASSPATH=", StringComparison.Ordinal))?["CLASSPATH=".Length..];
            if (jar is null || !File.Exists(FakePhone.LocalPath(jar)))
            {
                return Fail("java.lang.ClassNotFoundException: " + words[Array.IndexOf(words, "app_process") + 2]);
            }

            // The agent's package presentation: one JSON line per installed package named after the serial.
            return words.Contains("com.example.zalvarel.PackagePresentationMain")
                ? Print(string.Concat(words.SkipWhile(w => w != serial).Skip(1).Intersect(FakePhone.Packages).Select(p => JsonSerializer.Serialize(new
                {
                    packageName = p, label = p.Split('.')[^1], versionName = "1.0", versionCode = "1", icon = Convert.ToBase64String(StandInPng.Encode(16, 16, p.Length * 20)),
                }) + "\n")))
                : RunAgent(serial, words);
        }

        var line = string.Join(' ', words);
        if (FakePhone.Outputs.TryGetValue(line, out var output))
        {
            return Print(output);
        }

        switch (words)
        {
            case ["getprop"]:
                return Print(string.Concat(FakePhone.Properties.Select(p => $"[{p.Key}]: [{p.Value}]\n")));
            case ["getprop", var key]:
                return Print(FakePhone.Properties.GetValueOrDefault(key, string.Empty) + "\n");
            case ["cat", var path]:
                if (FakePhone.Files.TryGetValue(path, out var content))
                {
                    return Print(content);
                }

                return File.Exists(FakePhone.LocalPath(path))
                    ? Print(File.ReadAllText(FakePhone.LocalPath(path)))
                    : Fail($"cat: {path}: No such file or directory");
            // Only directories can be listed. Unlike real ls, which prints a file's own name,
            // naming a file here fails as not found.
            case ["ls", var directory]:
                var listing = FakePhone.Files.Keys.Where(f => f.StartsWith(directory + "/", StringComparison.Ordinal))
                    .Select(f => f[(directory.Length + 1)..].Split('/')[0])
                    .Concat(Directory.Exists(FakePhone.LocalPath(directory)) ? Directory.GetFileSystemEntries(FakePhone.LocalPath(directory)).Select(Path.GetFileName) : [])
                    .Distinct().Order(StringComparer.Ordinal).ToArray();
                return listing.Length > 0 || Directory.Exists(FakePhone.LocalPath(directory))
                    ? Print(string.Concat(listing.Select(entry => entry + "\n")))
                    : Fail($"ls: {directory}: No such file or directory");
            case ["mkdir", "-p", var directory]:
                Directory.CreateDirectory(FakePhone.LocalPath(directory));
                return 0;
            // The mode argument is ignored and nothing changes; unlike real chmod, only the file's
            // existence is checked.
            case ["chmod", _, var path]:
                return File.Exists(FakePhone.LocalPath(path)) ? 0 : Fail($"chmod: {path}: No such file or directory");
            // The -3 filter is approximated by dropping com.android. names, while real pm checks
            // whether a package is a system app. Other options and name filters are ignored.
            case ["cmd", "package", "list", "packages", ..] or ["pm", "list", "packages", ..]:
                return Print(string.Concat(FakePhone.Packages.Where(p => !words.Contains("-3") || !p.StartsWith("com.android.", StringComparison.Ordinal)).Select(p => $"package:{p}\n")));
            case ["ps", "-A"]:
                // Every process is listed with PPID 1 and the same VSZ and RSS, unlike real ps.
                return Print("USER           PID  PPID     VSZ    RSS WCHAN            ADDR S NAME\n"
                    + string.Concat(FakePhone.Processes.Select(p => $"{p.User,-12} {p.Pid,5} {1,5} 1234567 123456 0                   0 S {p.Name}\n")));
            default:
                return Fail($"/system/bin/sh: {words.FirstOrDefault()}: inaccessible or not found", 127);
        }
    }

    /// <summary>
    /// Runs the agent that the command line starts (CLASSPATH=jar app_process ... serial --socket name): it waits for
    /// a forward to its socket and serves the host that connects to the forwarded port. It ends after that session or
    /// when its input closes (the host that started it went away).
    /// </summary>
    private static int RunAgent(string serial, string[] words)
    {
        var socketIndex = Array.IndexOf(words, "--socket");
        if (socketIndex < 0 || socketIndex + 1 >= words.Length)
        {
            return Fail("The stand-in agent serves only --transport socket-protobuf --socket NAME.");
        }

        if (Console.IsInputRedirected)
        {
            new Thread(() =>
            {
                while (Console.In.Read() >= 0)
                {
                }

                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }

        var remote = "localabstract:" + words[socketIndex + 1];
        var forwards = Directory.CreateDirectory(FakePhone.StatePath("forwards")).FullName;
        TcpListener? listener = null;
        var port = string.Empty;
        while (listener?.Pending() != true)
        {
            Thread.Sleep(50);
            var forwarded = Directory.GetFiles(forwards).Where(f => ReadRecord(f) == serial + " " + remote).Select(Path.GetFileName).FirstOrDefault() ?? string.Empty;
            if (forwarded != port)
            {
                listener?.Stop();
                listener = null;
                port = forwarded;
                try
                {
                    listener = port.Length > 0 ? new TcpListener(IPAddress.Loopback, int.Parse(port)) : null;
                    listener?.Start();
                }
                catch (SocketException)
                {
                    listener = null;
                    port = string.Empty;
                }
            }
        }

        using var client = listener.AcceptTcpClient();
        listener.Stop();
        FakeAgent.Serve(client.GetStream(), serial);
        return 0;
    }
}

/// <summary>The one phone behind the stand-in adb.</summary>
public static class FakePhone
{
    public const string Serial = "FAKE0001";
    public const string WifiAddress = "192.168.1.23";
    public const string AndroidVersion = "14";
    public const string Abi = "arm64-v8a";

    public static readonly Dictionary<string, string> Properties = new()
    {
        ["ro.product.manufacturer"] = "ZalvaRel",
        ["ro.product.brand"] = "zalvarel",
        ["ro.product.model"] = "Stand-in Phone",
        ["ro.product.name"] = "standin",
        ["ro.product.board"] = "kalama",
        ["ro.product.cpu.abi"] = Abi,
        ["ro.build.version.release"] = AndroidVersion,
        ["ro.build.fingerprint"] = "zalvarel/standin/standin:14/UQ1A.240105.004/1:user/release-keys",
        ["ro.hardware"] = "qcom",
        ["ro.hardware.egl"] = "adreno",
        ["ro.board.platform"] = "kalama",
        ["ro.soc.model"] = "SM8550",
        ["ro.opengles.version"] = "196610",
        ["dhcp.wlan0.ipaddress"] = WifiAddress,
    };

    public static readonly Dictionary<string, string> Files = new()
    {
        ["/sys/devices/system/cpu/possible"] = "0-7\n",
        ["/proc/cpuinfo"] = "processor\t: 0\nBogoMIPS\t: 38.40\nHardware\t: Qualcomm Technologies, Inc SM8550\n",
        ["/proc/meminfo"] = "MemTotal:        7849036 kB\nMemFree:          402112 kB\nMemAvailable:    3200000 kB\n",
        ["/sys/class/kgsl/kgsl-3d0/gpu_model"] = "Adreno740v2\n",
        ["/sys/devices/system/cpu/cpufreq/policy0/cpuinfo_max_freq"] = "2016000\n",
        ["/sys/devices/system/cpu/cpufreq/policy3/cpuinfo_max_freq"] = "2803200\n",
        ["/sys/devices/system/cpu/cpufreq/policy7/cpuinfo_max_freq"] = "3187200\n",
    };

    /// <summary>Whole shell lines with a fixed answer.</summary>
    public static readonly Dictionary<string, string> Outputs = new()
    {
        ["cmd gpu vkjson"] = "{\"devices\":[{\"properties\":{\"deviceName\":\"Adreno (TM) 740\",\"apiVersion\":4206847}}]}\n",
        ["dumpsys SurfaceFlinger"] = "Display 0 (active) HWC layers:\nGLES: Qualcomm, Adreno (TM) 740, OpenGL ES 3.2 V@0676.42\n",
        ["wm size"] = "Physical size: 1080x2400\n",
        ["pm list features"] = "feature:android.hardware.vulkan.level=1\nfeature:android.hardware.vulkan.version=4206592\n",
        ["dumpsys activity activities"] = "  topResumedActivity=ActivityRecord{1f2e3d4 u0 com.example.game/.MainActivity t42}\n",
        ["ip route"] = $"192.168.1.0/24 dev wlan0 proto kernel scope link src {WifiAddress}\n",
        ["ip addr show wlan0"] = $"3: wlan0: <BROADCAST,MULTICAST,UP,LOWER_UP> mtu 1500\n    inet {WifiAddress}/24 brd 192.168.1.255 scope global wlan0\n",
        ["ifconfig wlan0"] = $"wlan0     Link encap:UNSPEC\n          inet addr:{WifiAddress}  Bcast:192.168.1.255  Mask:255.255.255.0\n",
    };

    public static readonly string[] Packages = ["com.android.settings", "com.example.game", "com.example.tool"];

    public static readonly (string User, int Pid, string Name)[] Processes =
    [
        ("root", 1, "init"),
        ("system", 1432, "system_server"),
        ("system", 2210, "com.android.settings"),
        ("u0_a201", 12345, "com.example.game"),
        ("u0_a201", 12360, "com.example.game:remote"),
    ];

    public static int PidOf(string processName) => Processes.FirstOrDefault(p => p.Name == processName).Pid;

    public static string StatePath(string name)
    {
        var folder = Environment.GetEnvironmentVariable("ZALVAREL_FAKE_ADB_STATE") is { Length: > 0 } set
            ? set
            : Path.Combine(Path.GetTempPath(), "zalvarel-fake-adb");
        return Path.Combine(Directory.CreateDirectory(folder).FullName, name);
    }

    /// <summary>Where a device path lives in the state folder; /data/local/tmp exists from the start.</summary>
    public static string LocalPath(string devicePath)
    {
        var root = Directory.CreateDirectory(Path.Combine(StatePath("device"), "data", "local", "tmp")).Parent!.Parent!.FullName;
        return Path.Combine(root, devicePath.TrimStart('/'));
    }

    public static List<string> Serials()
    {
        var connected = StatePath("connected");
        return File.Exists(connected) ? [Serial, File.ReadAllText(connected)] : [Serial];
    }
}
