/*
 * Runs a loopback-only HTTP bridge on a fixed port, served one connection at a time by a
 * background thread. All clipboard, PowerPoint and conversion work is passed through a hidden
 * control to the thread that built this object. Each request's headers are read byte by byte up to
 * the blank line, then routed by method and path. Routes are gated by an origin allow-list and a
 * random per-process token, and every answer is a JSON body with CORS headers for allowed origins.
 * The threads share the running flag, the token and the add-in readiness fields; stopping the
 * listener is what ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Lives as long as the tray helper; the constructor must run on the UI thread, because that thread
/// becomes the owner of the dispatcher's handle.
/// </summary>
internal sealed class BridgeContext : ApplicationContext, IDisposable
{
    /// <summary>
    /// Hidden control whose handle ties it to the constructing thread; Invoke and BeginInvoke on it
    /// run clipboard and COM work on that thread.
    /// </summary>
    private readonly Control dispatcher = new Control();
    /// <summary>
    /// True only when started without a tray icon; it turns on exception logging to a temp file in
    /// Serve.
    /// </summary>
    private readonly bool diagnostics;
    private readonly bool pptAvailable;
    private readonly TcpListener listener;
    private readonly Thread worker;
    private readonly string token;
    private readonly NotifyIcon tray;
    /// <summary>
    /// The 48 MiB limit equals the largest POST body accepted, so the biggest allowed request can
    /// still be deserialized.
    /// </summary>
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 48 * 1024 * 1024 };
    /// <summary>
    /// Volatile because Serve reads it on the worker thread while ExitThreadCore and Dispose clear
    /// it on the UI thread.
    /// </summary>
    private volatile bool running = true;
    private readonly bool quiet;
    /// <summary>
    /// Set by POST /addin-ready and reported by /health; nothing in this class ever clears it or
    /// its timestamp.
    /// </summary>
    private bool addinReady = false;
    private string addinReadyUtc = "";
    /// <summary>
    /// Ordinal exact matching: the Origin header must equal an entry including scheme and port, so
    /// a trailing slash or a different port is refused.
    /// </summary>
    private readonly HashSet<string> origins = new HashSet<string>(new[] {
        "https://studio-app.example",
        "https://studio-app-alt.example",
        "https://builder-app.example",
        "https://builder-app-alt.example",
        "http://127.0.0.1:4187",
        "http://localhost:4187"
    }, StringComparer.Ordinal);

    public BridgeContext(bool visible, bool quietMode = false)
    {
        quiet = quietMode;
        diagnostics = !visible;
        pptAvailable = ProcessStudioNative.PowerPointAvailable;
        // Creating the control and reading Handle forces its window handle to exist now, on this
        // thread, so later Invoke calls from the worker have a handle to marshal to.
        dispatcher.CreateControl();
        IntPtr ignored = dispatcher.Handle;
        // 32 random bytes give a 44-character base64 token, new on every start; clients get it
        // only through /session.
        byte[] key = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(key);
        token = Convert.ToBase64String(key);
        // Binds only to loopback; Start throws if the port is already taken, before any tray icon
        // is shown.
        listener = new TcpListener(IPAddress.Loopback, 47739);
        listener.Start();
        if (visible)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Process Studio 열기", null, (s, e) => Process.Start("https://studio-app.example/"));
            menu.Items.Add("종료", null, (s, e) => ExitThread());
            tray = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? SystemIcons.Application,
                Text = "Process Studio · PPT 복사 연결됨",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += (s, e) => Process.Start("https://studio-app.example/");
            if (!quiet) tray.ShowBalloonTip(4000, "Process Studio", "복사 도우미가 실행됐습니다. 웹에서 PPT 도형 복사를 사용하세요.", ToolTipIcon.Info);
        }
        // A background thread, so it does not keep the process alive after the message loop ends.
        worker = new Thread(Serve) { IsBackground = true };
        worker.Start();
    }

    public void QueueStarter(string path)
    {
        // Posted asynchronously so the caller does not wait; a failure shows an information box
        // unless quiet mode is on.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try { DesktopProgram.OpenStarter(path); }
            catch (Exception exception) { if (!quiet) MessageBox.Show("추가 기능은 등록됐습니다. PowerPoint를 직접 열어 Process Studio를 선택하세요.\n" + exception.Message, "Process Studio", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }));
    }

    private void Serve()
    {
        // Handles one client at a time, so a slow client delays all others until its timeouts
        // expire.
        while (running)
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient()) Handle(client);
            }
            catch (SocketException)
            {
                // Stop makes AcceptTcpClient throw; after shutdown that ends the loop, otherwise
                // the socket error is ignored and serving continues.
                if (!running) return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception exception)
            {
                // Any other failure of a single connection is swallowed so the loop keeps serving;
                // it is written to the temp log only in diagnostics mode.
                if (diagnostics)
                {
                    try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ProcessStudioClipboard-probe.log"), exception + Environment.NewLine); }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Returns once four polls in a row, 25 ms apart, read the same sequence number, or after 20
    /// polls (about 500 ms) regardless. Example: if the value changes at poll 2, stable resets to 0
    /// and polls 3 to 6 must match, so it returns after about 150 ms.
    /// </summary>
    private static uint StableClipboardSequence()
    {
        uint sequence = ProcessStudioPptImport.GetClipboardSequenceNumber();
        for (int stable = 0, attempts = 0; attempts < 20 && stable < 4; attempts++)
        {
            Thread.Sleep(25);
            uint next = ProcessStudioPptImport.GetClipboardSequenceNumber();
            if (next == sequence) stable++;
            else { sequence = next; stable = 0; }
        }
        return sequence;
    }

    private void Handle(TcpClient client)
    {
        // 15-second timeouts bound how long a stalled client can hold the single worker thread.
        client.ReceiveTimeout = 15000;
        client.SendTimeout = 15000;
        using (NetworkStream stream = client.GetStream())
        {
            // Reading one byte at a time leaves the body unread in the stream, so Content-Length
            // alone decides how much is read next; after 32768 bytes without a blank line, parsing
            // goes on with what was read.
            List<byte> head = new List<byte>();
            while (head.Count < 32768)
            {
                int value = stream.ReadByte();
                if (value < 0) return;
                head.Add((byte)value);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) break;
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) return;
            string method = requestLine[0];
            string path = requestLine[1];
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A repeated header keeps its last value; lines with no colon, or a colon in first
            // position, are skipped.
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string origin;
            headers.TryGetValue("Origin", out origin);
            // A request without an Origin header, as non-browser clients send, counts as not
            // allowed.
            bool allowed = origin != null && origins.Contains(origin);
            // Records that the body was already read, so the drain step after routing does not try
            // to read it again.
            bool bodyConsumed = false;
            string response;
            int statusCode = 200;
            if (method == "OPTIONS")
            {
                response = "{\"ok\":true}";
                if (!allowed) { statusCode = 403; response = "{\"ok\":false,\"error\":\"Origin not allowed.\"}"; }
            }
            else if (method == "GET" && path == "/health")
            {
                // Answered before the origin check, so any local caller gets it; CORS headers are
                // still added only for allowed origins.
                ProcessStudioPowerPointAddin.RegistrationResult addinStatus = ProcessStudioPowerPointAddin.GetStatus();
                response = json.Serialize(new {
                    ok = true,
                    protocol = 1,
                    available = true,
                    powerPointAvailable = pptAvailable,
                    appVersion = DesktopProgram.AppVersion,
                    destinationFont = true,
                    paste = true,
                    supportsLegacyPpt = true,
                    supportsSlideRendering = true,
                    powerPointClipboard = ProcessStudioPptImport.HasOfficeShapes(),
                    clipboardSequence = ProcessStudioPptImport.GetClipboardSequenceNumber(),
                    supportsAddinInstall = true,
                    addinRegistered = addinStatus.registered,
                    addinManifestVersion = addinStatus.manifestVersion ?? "",
                    addinRestartRequired = addinStatus.needsOfficeRestart,
                    addinReady = addinReady,
                    addinReadyUtc = addinReadyUtc,
                    name = "Process Studio"
                });
            }
            else if (!allowed)
            {
                statusCode = 403;
                response = "{\"ok\":false,\"error\":\"Origin not allowed.\"}";
            }
            else if (method == "GET" && path == "/session")
                response = json.Serialize(new { ok = true, token = token, protocol = 1 });
            else if (method == "POST" && path == "/addin-ready")
            {
                string requestToken, contentType, contentLength;
                headers.TryGetValue("X-Process-Builer-Token", out requestToken);
                headers.TryGetValue("Content-Type", out contentType);
                headers.TryGetValue("Content-Length", out contentLength);
                int addinSize;
                if (requestToken != token || contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    statusCode = 403;
                    response = "{\"ok\":false,\"error\":\"Invalid local session.\"}";
                }
                else if (!int.TryParse(contentLength, out addinSize) || addinSize < 1 || addinSize > 1024)
                {
                    statusCode = 413;
                    response = "{\"ok\":false,\"error\":\"Add-in status request is too large.\"}";
                }
                else
                {
                    byte[] addinBody = new byte[addinSize];
                    int addinOffset = 0;
                    // A single Read may return fewer bytes, hence the loop; if the client closes
                    // mid-body, the connection ends with no response.
                    while (addinOffset < addinSize)
                    {
                        int read = stream.Read(addinBody, addinOffset, addinSize - addinOffset);
                        if (read == 0) return;
                        addinOffset += read;
                    }
                    bodyConsumed = true;
                    try
                    {
                        Dictionary<string, object> addinRequest = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(addinBody));
                        // Only the exact object {"host":"PowerPoint"} is accepted; extra keys,
                        // another type or value, or bad JSON go to the 422 branch.
                        if (addinRequest == null || addinRequest.Count != 1 || !addinRequest.ContainsKey("host") || !(addinRequest["host"] is string) || (string)addinRequest["host"] != "PowerPoint") throw new InvalidDataException();
                        addinReady = true;
                        addinReadyUtc = DateTime.UtcNow.ToString("o");
                        response = json.Serialize(new { ok = true, addinReady = addinReady, addinReadyUtc = addinReadyUtc });
                    }
                    catch
                    {
                        statusCode = 422;
                        response = "{\"ok\":false,\"error\":\"Invalid add-in status request.\"}";
                    }
                }
            }
            else if (method == "POST" && (path == "/copy" || path == "/paste" || path == "/convert-legacy-ppt" || path == "/render-ppt-slides"))
            {
                string requestToken, contentType, contentLength;
                headers.TryGetValue("X-Process-Builer-Token", out requestToken);
                headers.TryGetValue("Content-Type", out contentType);
                headers.TryGetValue("Content-Length", out contentLength);
                int size;
                if (requestToken != token || contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    statusCode = 403;
                    response = "{\"ok\":false,\"error\":\"Invalid local session.\"}";
                }
                else if (!int.TryParse(contentLength, out size) || size < 1 || size > 48 * 1024 * 1024)
                {
                    statusCode = 413;
                    response = "{\"ok\":false,\"error\":\"PPTX request is too large.\"}";
                }
                else
                {
                    byte[] body = new byte[size];
                    int offset = 0;
                    while (offset < size)
                    {
                        // Reads in chunks of at most 64 KiB until the declared size is filled.
                        int read = stream.Read(body, offset, Math.Min(65536, size - offset));
                        if (read == 0) return;
                        offset += read;
                    }
                    try
                    {
                        // Set before the work starts, so a failed operation still skips the drain
                        // step.
                        bodyConsumed = true;
                        string request = Encoding.UTF8.GetString(body);
                        // Invoke blocks the worker until the UI thread finishes; an exception
                        // thrown there comes back here, possibly wrapped, which is why the catch
                        // uses GetBaseException.
                        response = (string)dispatcher.Invoke(new Func<string>(delegate { return path == "/paste" ? ProcessStudioPptImport.CopyFromClipboardJson(request) : path == "/convert-legacy-ppt" ? ProcessStudioLegacyPpt.ConvertLegacyPptJson(request) : path == "/render-ppt-slides" ? ProcessStudioLegacyPpt.RenderSlidesJson(request) : ProcessStudioNative.CopyJson(request); }));
                        // For clipboard gestures, the reply's sequence number is the value read
                        // after the clipboard settles, which can be compared with the
                        // clipboardSequence that /health reports.
                        if (path == "/paste" || path == "/copy") {
                            Dictionary<string, object> gestureResult = json.Deserialize<Dictionary<string, object>>(response);
                            gestureResult["clipboardSequence"] = StableClipboardSequence();
                            response = json.Serialize(gestureResult);
                        }
                    }
                    catch (Exception exception)
                    {
                        Exception baseError = exception.GetBaseException();
                        // The error code comes from the import exception when the innermost error
                        // is one; otherwise a generic code is used.
                        ProcessStudioImportException importError = baseError as ProcessStudioImportException;
                        statusCode = 422;
                        response = json.Serialize(new
                        {
                            ok = false,
                            error = baseError.Message,
                            code = importError == null ? "PPT_OPERATION_FAILED" : importError.Code
                        });
                    }
                }
            }
            else
            {
                statusCode = 404;
                response = "{\"ok\":false,\"error\":\"Not found.\"}";
            }
            // For bodies left unread (rejected or unknown routes), up to 64 KiB is read and
            // discarded first; closing a TCP socket with unread data can reset the connection and
            // lose the reply. Larger bodies are left unread.
            if (!bodyConsumed)
            {
                string contentLength;
                int pendingLength;
                if (headers.TryGetValue("Content-Length", out contentLength) && int.TryParse(contentLength, out pendingLength) && pendingLength > 0 && pendingLength <= 65536)
                {
                    byte[] pending = new byte[4096];
                    while (pendingLength > 0)
                    {
                        int read = stream.Read(pending, 0, Math.Min(pending.Length, pendingLength));
                        if (read <= 0) break;
                        pendingLength -= read;
                    }
                }
            }
            byte[] payload = Encoding.UTF8.GetBytes(response);
            // Echoes back only the exact allowed origin; other origins get no CORS headers, so a
            // browser will not expose the reply to their pages.
            string allow = allowed ? "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, X-Process-Builer-Token\r\nAccess-Control-Allow-Private-Network: true\r\n" : "";
            // Connection: close means each connection carries exactly one request and one reply.
            byte[] responseHead = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " Response\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n" + allow + "Content-Length: " + payload.Length + "\r\n\r\n");
            stream.Write(responseHead, 0, responseHead.Length);
            stream.Write(payload, 0, payload.Length);
        }
    }

    protected override void ExitThreadCore()
    {
        // Cleared before Stop, so the accept failure that Stop causes is read by Serve as
        // shutdown, not as an error.
        running = false;
        listener.Stop();
        if (tray != null)
        {
            // Hiding the icon before disposing it removes it from the notification area right
            // away.
            tray.Visible = false;
            tray.Dispose();
        }
        dispatcher.Dispose();
        base.ExitThreadCore();
    }

    public void Dispose()
    {
        // Repeats the shutdown steps for disposal that does not go through ExitThread.
        running = false;
        listener.Stop();
        if (tray != null) tray.Dispose();
        dispatcher.Dispose();
        base.Dispose();
    }
}
