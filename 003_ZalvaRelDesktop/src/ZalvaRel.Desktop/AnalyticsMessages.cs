/*
 * Holds string constants for product events, in three sets: event names, property names and
 * property values. Each is a lower-case snake_case literal. Nothing here pairs a property name
 * with a value; the classes only supply text.
 */
namespace ZalvaRel.Desktop;

// Product event names (sent by ProductEventUploader).
internal static class UploadMessages
{
    /// <summary>
    /// Member numbers are labels, not positions. Renaming a member changes nothing that is sent,
    /// but changing its text makes a different event name.
    /// </summary>
    public const string UploadText01 = "app_launched";
    public const string UploadText02 = "app_startup_completed";
    public const string UploadText03 = "auth_restore_started";
    public const string UploadText04 = "auth_restore_completed";
    public const string UploadText05 = "login_started";
    public const string UploadText06 = "login_browser_opened";
    public const string UploadText07 = "login_callback_received";
    public const string UploadText08 = "login_completed";
    public const string UploadText09 = "main_window_created";
    public const string UploadText10 = "main_window_loaded";
    public const string UploadText11 = "devices_refreshed";
    public const string UploadText12 = "device_list_loaded";
    public const string UploadText13 = "device_flow_started";
    public const string UploadText14 = "device_flow_completed";
    public const string UploadText15 = "device_flow_continued";
    public const string UploadText20 = "sampling_first_sample";
    public const string UploadText21 = "sampling_long_session";
    public const string UploadText22 = "sampling_flow_state";
    public const string UploadText23 = "sampling_finished";
    public const string UploadText24 = "session_saved";
    public const string UploadText25 = "session_uploaded";
}

// Product event property names.
internal static class SessionMessages
{
    /// <summary>
    /// Keys are snake_case like the event names, and a key changed here is a different property
    /// wherever the events are read.
    /// </summary>
    public const string SessionText1 = "result";
    public const string SessionText2 = "method";
    public const string SessionText3 = "local_session";
    public const string SessionText4 = "stage";
    public const string SessionText5 = "reason";
    public const string SessionText6 = "package_count";
    public const string SessionText7 = "sample_count";
    public const string SessionText8 = "elapsed_seconds";
}

// Product event property values.
internal static class ProductMessages
{
    /// <summary>
    /// Outcome words such as success, failure, timeout and cancelled are shared texts, so several
    /// events can carry the same word. Nothing checks that a value suits the property it is paired
    /// with.
    /// </summary>
    public const string ProductText01 = "success";
    public const string ProductText02 = "no_session";
    public const string ProductText03 = "failure";
    public const string ProductText04 = "restore";
    public const string ProductText05 = "absent";
    public const string ProductText06 = "present";
    public const string ProductText07 = "restore_session";
    public const string ProductText08 = "unexpected_error";
    public const string ProductText09 = "hosted_login";
    /// <summary>
    /// prepare through exchange_code are six step names listed in this order, but nothing in this
    /// class enforces any order among them.
    /// </summary>
    public const string ProductText10 = "prepare";
    public const string ProductText11 = "start_callback_listener";
    public const string ProductText12 = "get_authorize_url";
    public const string ProductText13 = "open_browser";
    public const string ProductText14 = "wait_callback";
    public const string ProductText15 = "exchange_code";
    public const string ProductText16 = "auth_rejected";
    public const string ProductText17 = "timeout";
    public const string ProductText18 = "load_device_details";
    public const string ProductText20 = "connect_device";
    public const string ProductText22 = "error";
    public const string ProductText24 = "cancelled";
}
