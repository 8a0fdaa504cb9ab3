namespace ZalvaRel.Contracts.Resources;

/// <summary>
/// Message and address formats of the Android device discovery and port forwarding.
/// </summary>
public static class Strings
{
    public static string common_adb_devices_timed_out => "adb devices did not answer within {0}.";

    public static string common_adb_devices_command_failed => "adb devices failed with exit code {0}: {1} {2}";

    public static string common_device_combined_name_with_manufacturer => "{0} {1}";

    public static string common_localhost_tcp_port => "tcp://127.0.0.1:{0}";
}
