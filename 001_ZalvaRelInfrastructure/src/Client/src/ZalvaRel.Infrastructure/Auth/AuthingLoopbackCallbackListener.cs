/*
 * Runs a local HttpListener that waits for a browser redirect carrying access and refresh token
 * query values, hands them to a waiting caller, and answers each request with a small HTML or text
 * page. The first call to Start or either Wait method starts the listener and a single background
 * loop, and the loop passes every incoming request to HandleRequestAsync. The callback result and
 * the completion signal are one-shot TaskCompletionSources, so later requests cannot replace them.
 * Requests asking for close status report whether AllowBrowserClose has been called. DisposeAsync
 * closes the listener, which ends the loop, and then waits for the loop to finish.
 */
using System.Net;
using System.Text;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Infrastructure.Auth;

public sealed class AuthingLoopbackCallbackListener : IAsyncDisposable
{
    private readonly HttpListener httpListener = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting callers from running inline inside
    /// TrySetResult on the listen loop, which would delay the response to the browser.
    /// </summary>
    private readonly TaskCompletionSource<AuthingLoopbackCallback> _callbackTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _completionTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string successMessage;
    private readonly string errorMessage;
    private readonly AuthingLoopbackCloseBehavior closeBehavior;
    /// <summary>
    /// Volatile because callers set it on their own threads while the listen loop reads it on a
    /// thread-pool thread.
    /// </summary>
    private volatile bool allowBrowserClose;
    private Task? listenLoopTask;

    public AuthingLoopbackCallbackListener(
        string callbackPrefix,
        string? successMessage = null,
        string? errorMessage = null,
        AuthingLoopbackCloseBehavior closeBehavior = AuthingLoopbackCloseBehavior.Immediate)
    {
        CallbackPrefix = callbackPrefix ?? throw new ArgumentNullException(nameof(callbackPrefix));
        // HttpListener rejects prefixes that do not end in '/', so a malformed prefix fails here
        // rather than at Start.
        httpListener.Prefixes.Add(CallbackPrefix);
        // A null, empty or whitespace message falls back to resource text; the same applies to the
        // error message.
        this.successMessage = string.IsNullOrWhiteSpace(successMessage) ? ClientTextResourceRuntime.GetSourceText(162348743) : successMessage;
        this.errorMessage = string.IsNullOrWhiteSpace(errorMessage) ? ClientTextResourceRuntime.GetSourceText(365386237) : errorMessage;
        this.closeBehavior = closeBehavior;
    }

    public string CallbackPrefix { get; }

    public void Start()
    {
        EnsureStarted();
    }

    public async Task<AuthingLoopbackCallback> WaitForCallbackAsync(CancellationToken cancellationToken = default)
    {
        EnsureStarted();
        // Cancelling abandons only this wait; the source stays pending, so a later call can still
        // receive the callback.
        return await _callbackTcs.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task WaitForCompletionAsync(CancellationToken cancellationToken)
    {
        EnsureStarted();
        await _completionTcs.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void AllowBrowserClose()
    {
        this.allowBrowserClose = true;
    }

    public async Task AllowBrowserCloseAndDisposeAsync(TimeSpan? disposeDelay = null)
    {
        this.allowBrowserClose = true;
        // The delay, three seconds by default, lets requests still in flight read
        // allowBrowserClose before the listener closes.
        await Task.Delay(disposeDelay ?? TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        await DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the listen
            // loop; exceptions are swallowed so that the loop is still awaited.
            httpListener.Close();
        }
        catch
        {
        }

        if (listenLoopTask is not null)
        {
            try
            {
                await listenLoopTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private void EnsureStarted()
    {
        // Repeated Start or Wait calls are no-ops while listening.
        if (httpListener.IsListening)
        {
            return;
        }

        httpListener.Start();
        // ??= keeps a single loop task even if the listener is started again.
        listenLoopTask ??= Task.Run(ListenLoopAsync);
    }

    private async Task ListenLoopAsync()
    {
        while (httpListener.IsListening)
        {
            HttpListenerContext? context;
            try
            {
                context = await httpListener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            try
            {
                await HandleRequestAsync(context).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    // The error page is attempted only while the stream still reports it is
                    // writable, and failures are swallowed so that one bad request never stops the
                    // loop.
                    if (context.Response.OutputStream.CanWrite)
                    {
                        await WriteHtmlResponseAsync(
                            context.Response,
                            HttpStatusCode.InternalServerError,
                            BuildHtmlPage(errorMessage, AuthingLoopbackCloseBehavior.Immediate, CallbackPrefix))
                            .ConfigureAwait(false);
                    }
                }
                catch
                {
                }
            }
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        // Close-status checks come first, so these requests never touch the callback or completion
        // sources.
        if (IsCloseStatusRequest(request))
        {
            await WriteTextResponseAsync(
                context.Response,
                HttpStatusCode.OK,
                allowBrowserClose
                    ? ClientInvariantResourceRuntime.Get(1415781506)
                    : ClientInvariantResourceRuntime.Get(1417943893)).ConfigureAwait(false);
            return;
        }

        var accessToken = request.QueryString[ClientInvariantResourceRuntime.Get(1608886307)];
        var refreshToken = request.QueryString[ClientInvariantResourceRuntime.Get(1441308328)];
        // Both values must be non-blank; TrySetResult keeps the first pair, and a repeated
        // redirect still gets the success page without replacing it.
        if (!string.IsNullOrWhiteSpace(accessToken) && !string.IsNullOrWhiteSpace(refreshToken))
        {
            _callbackTcs.TrySetResult(new AuthingLoopbackCallback(accessToken, refreshToken, CallbackPrefix));
            await WriteHtmlResponseAsync(
                context.Response,
                HttpStatusCode.OK,
                BuildHtmlPage(successMessage, closeBehavior, CallbackPrefix)).ConfigureAwait(false);
            return;
        }

        // In Immediate mode any request without tokens signals completion; in WaitForAppSignal
        // mode the same request gets a 400 page, and _completionTcs is never set in this method.
        if (closeBehavior == AuthingLoopbackCloseBehavior.Immediate)
        {
            _completionTcs.TrySetResult();
            await WriteHtmlResponseAsync(
                context.Response,
                HttpStatusCode.OK,
                BuildHtmlPage(successMessage, AuthingLoopbackCloseBehavior.Immediate, CallbackPrefix)).ConfigureAwait(false);
            return;
        }

        await WriteHtmlResponseAsync(
            context.Response,
            HttpStatusCode.BadRequest,
            BuildHtmlPage(errorMessage, AuthingLoopbackCloseBehavior.Immediate, CallbackPrefix)).ConfigureAwait(false);
    }

    private static bool IsCloseStatusRequest(HttpListenerRequest request)
    {
        return string.Equals(
            request.QueryString[ClientInvariantResourceRuntime.Get(1514662324)],
            ClientInvariantResourceRuntime.Get(1510713170),
            StringComparison.Ordinal);
    }

    private static string BuildHtmlPage(string message, AuthingLoopbackCloseBehavior closeBehavior, string callbackPrefix)
    {
        var encodedMessage = WebUtility.HtmlEncode(message);
        // The prefix is formatted with a resource format string and then HTML-encoded; it is shown
        // only in the WaitForAppSignal footer.
        var encodedPrefix = WebUtility.HtmlEncode(string.Format(System.Globalization.CultureInfo.CurrentCulture, ClientInvariantResourceRuntime.Get(1584772239), callbackPrefix));
        var closeHint = closeBehavior == AuthingLoopbackCloseBehavior.WaitForAppSignal
            ? ClientTextResourceRuntime.GetSourceText(357211915)
            : ClientTextResourceRuntime.GetSourceText(192858938);
        var footerHtml = closeBehavior == AuthingLoopbackCloseBehavior.WaitForAppSignal
            ? $"<p style=\"font-size: 14px;\">{encodedPrefix}</p>"
            : string.Empty;

        // In a $$ raw string a single brace, as in the CSS, is literal text, and a double brace
        // interpolates; footerHtml goes in unencoded because it is built only from the
        // already-encoded prefix.
        return $$"""
<!doctype html>
<html>
  <head>
    <meta charset="utf-8" />
    <style>
      body { font-family: "Segoe UI", "Microsoft YaHei", sans-serif; padding: 32px; background: #f6f6f3; color: #222; }
      .card { max-width: 420px; margin: 40px auto; padding: 24px; border: 1px solid #ddd; background: white; }
      h1 { margin: 0 0 12px; font-size: 22px; }
      p { line-height: 1.6; }
    </style>
  </head>
  <body>
    <div class="card">
      <h1>{{encodedMessage}}</h1>
      <p>{{WebUtility.HtmlEncode(closeHint)}}</p>
      {{footerHtml}}
    </div>
  </body>
</html>
""";
    }

    private static async Task WriteHtmlResponseAsync(HttpListenerResponse response, HttpStatusCode statusCode, string html)
    {
        var buffer = Encoding.UTF8.GetBytes(html);
        response.StatusCode = (int)statusCode;
        response.ContentType = ClientInvariantResourceRuntime.Get(1662233168);
        // The length is the UTF-8 byte count rather than the character count, so a message with
        // multi-byte characters such as "é" (2 bytes) is sized correctly; Close then sends the
        // response.
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer).ConfigureAwait(false);
        response.Close();
    }

    private static async Task WriteTextResponseAsync(HttpListenerResponse response, HttpStatusCode statusCode, string message)
    {
        var buffer = Encoding.UTF8.GetBytes(message);
        response.StatusCode = (int)statusCode;
        // Same steps as the HTML writer, with a different content type from resources.
        response.ContentType = ClientInvariantResourceRuntime.Get(1333278750);
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer).ConfigureAwait(false);
        response.Close();
    }
}
