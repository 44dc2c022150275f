/*
 * Relays JSON web messages from one permitted page in a WebView2 control to HTTP services and a
 * voice stream, and posts the results back as JSON messages. Receive filters each message by its
 * source, parses an object carrying "id" and "op", and dispatches it to the lobby RPC forwarder,
 * the office API forwarder, the locally remembered login, or the voice stream. Every reply goes
 * through Reply with the caller's id, including replies built from exceptions. After a successful
 * login, ForwardOffice can also update the remembered login, which is protected with DPAPI, or
 * write an exported CSV through a save dialog. Only one voice session is kept in voiceStream, and
 * opening a new one stops the previous one. Once Dispose runs, Reply and Post send nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Alvito {
  internal sealed class LobbyBridge : IDisposable {
    /// <summary>
    /// Upper bound on the raw message text, checked before deserializing: 64 * 1024 = 65536
    /// characters.
    /// </summary>
    private const int MaxJsonLength = 64 * 1024;
    /// <summary>
    /// Used when the constructor receives no endpoint.
    /// </summary>
    private static readonly Uri PublicEndpoint = new Uri("https://lobby-service.example/lobby/v1/rpc");
    private readonly CoreWebView2 browser;
    private readonly Uri allowedPage;
    private readonly Uri endpoint;
    private readonly Uri officeEndpoint;
    private readonly Uri voiceEndpoint;
    private readonly string rememberedLoginPath;
    /// <summary>
    /// A "forget" request increments this. ForwardOffice reads it before sending a login, and skips
    /// the credential update if it has changed, so a forget issued while a login is in flight is
    /// not undone.
    /// </summary>
    private int loginMemoryRevision;
    /// <summary>
    /// Cookies and redirects are off and TLS is fixed to 1.2. Each call times out after 5 seconds,
    /// which surfaces as TaskCanceledException in Receive. Buffered response bodies over 256 KB
    /// fail.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler {
      UseCookies = false,
      AllowAutoRedirect = false,
      SslProtocols = SslProtocols.Tls12
    }) { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 256 * 1024 };
    /// <summary>
    /// Caps both reading and writing at 256 KB of JSON text and a nesting depth of 24.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer {
      MaxJsonLength = 256 * 1024,
      RecursionLimit = 24
    };
    private bool disposed;
    /// <summary>
    /// Holds the one live voice session, or null. Handlers compare against it by reference so a
    /// replaced session no longer acts.
    /// </summary>
    private VoiceStreamClient voiceStream;

    public LobbyBridge(CoreWebView2 browser, string allowedPage, string userDataFolder, Uri endpoint = null) {
      this.browser = browser;
      this.allowedPage = new Uri(allowedPage);
      this.endpoint = endpoint ?? PublicEndpoint;
      voiceEndpoint = new UriBuilder(this.endpoint) {
        Scheme = this.endpoint.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Path = "/lobby/v1/voice",
        Query = ""
      }.Uri;
      officeEndpoint = new Uri(this.endpoint.GetLeftPart(UriPartial.Authority) + "/api/v1/");
      rememberedLoginPath = Path.Combine(userDataFolder, "RememberedLogin.dat");
      browser.WebMessageReceived += Receive;
    }

    /// <summary>
    /// The source must match the allowed page exactly in scheme, host, port and path, and must have
    /// no query. Any fragment is accepted here and is checked later for login memory. Because this
    /// is async void, the try block is what keeps failures after an await inside the handler.
    /// </summary>
    private async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
      if (disposed || !Uri.TryCreate(args.Source, UriKind.Absolute, out var source)
          || source.Scheme != allowedPage.Scheme || source.Host != allowedPage.Host
          || source.Port != allowedPage.Port || source.AbsolutePath != allowedPage.AbsolutePath
          || source.Query.Length != 0) return;
      // The id is declared outside the try so the catch blocks can reply. If parsing fails before
      // the id is read, Reply drops the null id and the page gets no answer.
      string id = null;
      bool officeRequest = false;
      try {
        string body = args.WebMessageAsJson;
        // WebMessageAsJson holds the JSON of the posted value. Requiring a leading '{' admits only
        // objects, so strings, arrays and numbers are dropped silently.
        if (body.Length == 0 || body.Length > MaxJsonLength || body[0] != '{') return;
        var request = json.Deserialize<Dictionary<string, object>>(body);
        id = Value(request, "id") as string;
        if (string.IsNullOrEmpty(id) || id.Length > 64) return;
        switch (Value(request, "op") as string) {
          case "voice-stream-open":
            await OpenVoiceStream(id, request);
            break;
          case "voice-stream-send":
            // Send and stop act only when streamId names the current session. Neither sends a
            // reply.
            if (voiceStream != null && voiceStream.Id == Value(request, "streamId") as string)
              voiceStream.QueueFrame(Value(request, "samples") as string);
            break;
          case "voice-stream-stop":
            if (voiceStream != null && voiceStream.Id == Value(request, "streamId") as string)
              voiceStream.Stop();
            break;
          case "office-api":
            officeRequest = true;
            await ForwardOffice(id, request);
            break;
          case "login-memory":
            // Saved credentials can be read or forgotten only from a message whose source fragment
            // is exactly "#office-login". Any other page gets an error reply.
            if (source.Fragment == "#office-login") ReplyLoginMemory(id, Value(request, "action") as string);
            else Reply(id, false, null, "请在登录页管理保存的密码。");
            break;
          case "lobby-rpc":
            // Forward throws on failure statuses. The reply is ok only when the response's "ok" is
            // boolean true.
            var response = await Forward(request);
            object ok = Value(response, "ok");
            Reply(id, Equals(ok, true), Value(response, "data"), Value(response, "error") as string);
            break;
          default:
            Reply(id, false, null, "客户端不支持该开黑操作。");
            break;
        }
      } catch (ArgumentException error) {
        // Validation and Forward throw ArgumentException with user-facing text, which is passed
        // through as the error. The later catches choose between office and lobby wording by
        // officeRequest.
        Reply(id, false, null, error.Message);
      } catch (HttpRequestException) {
        Reply(id, false, null, officeRequest ? "无法连接工作台服务，请稍后重试。"
          : "无法连接乐鱼电竞开黑服务，请稍后重试。");
      } catch (TaskCanceledException) {
        Reply(id, false, null, officeRequest ? "工作台连接超时，请检查网络后重试。"
          : "连接开黑服务超时，请检查网络后重试。");
      } catch {
        Reply(id, false, null, officeRequest ? "工作台暂时不可用，请稍后重试。"
          : "大厅暂时不可用，请稍后重试。");
      }
    }

    /// <summary>
    /// The switch sets the relative path, the method, encoded (which requires an idempotency key
    /// and a body) and saveFile. The request is then built, sent and answered through Reply.
    /// </summary>
    private async Task ForwardOffice(string id, Dictionary<string, object> request) {
      string action = Value(request, "action") as string;
      HttpMethod method = HttpMethod.Get;
      bool encoded = false, saveFile = false;
      // "record" is read as an allowlist name only by the work-* actions; the other actions parse
      // it as a GUID through OfficeId.
      string uri, reference = Value(request, "record") as string ?? "";
      switch (action) {
        case "login": uri = "auth/login"; method = HttpMethod.Post; break;
        case "register": uri = "auth/register"; method = HttpMethod.Post; break;
        case "logout": uri = "auth/logout"; method = HttpMethod.Post; break;
        case "session": uri = "auth/session"; break;
        case "provider-shop": uri = "provider/shop"; break;
        case "provider-save": uri = "provider/shop/draft"; method = new HttpMethod("PATCH"); encoded = true; break;
        case "provider-submit": uri = "provider/shop/submissions"; method = HttpMethod.Post; encoded = true; break;
        case "provider-withdraw": uri = "provider/shop/submissions/" + OfficeId(request) + "/withdraw";
          method = HttpMethod.Post; encoded = true; break;
        case "support-home": uri = "support/workspace"; break;
        case "admin-list":
          uri = "admin/shop-submissions" + OfficeQuery(request, true, true);
          break;
        case "admin-view": uri = "admin/shop-submissions/" + OfficeId(request); break;
        case "admin-decision":
          uri = "admin/shop-submissions/" + OfficeId(request) + "/decisions";
          method = HttpMethod.Post; encoded = true; break;
        case "admin-restrict":
          uri = "admin/shops/" + OfficeId(request) + "/restrictions";
          method = HttpMethod.Post; encoded = true; break;
        case "admin-audit":
          uri = "admin/audit-events" + OfficeQuery(request, false, false);
          break;
        case "catalog":
          // OfficeQuery always starts with "?page=", so ids is appended with "&". Its
          // 1979-character cap applies before escaping.
          uri = "catalog/shops" + OfficeQuery(request, false, true);
          string ids = Value(request, "ids") as string;
          if (ids != null) {
            if (ids.Length > 1979) throw new ArgumentException("关注列表过长。");
            uri += "&ids=" + Uri.EscapeDataString(ids);
          }
          break;
        case "catalog-media":
          uri = "catalog/media/" + OfficeId(request);
          break;
        case "work-query":
        case "work-command":
          // Both work actions POST. For example, "work-command" with record "chat-send" goes to
          // work/command/chat-send and needs a key and a body.
          encoded = action == "work-command";
          var allowed = encoded ? WorkCommands : WorkQueries;
          if (!allowed.Contains(reference)) throw new ArgumentException("无效的工作区请求。");
          uri = "work/" + (encoded ? "command/" : "query/") + reference;
          method = HttpMethod.Post;
          // A file is written only for the "exports" query with saveFile set to boolean true.
          saveFile = !encoded && reference == "exports"
            && Equals(Value(request, "saveFile"), true);
          break;
        default: throw new ArgumentException("客户端不支持该工作台操作。");
      }
      // Captured before the await so a forget that arrives during the call can be detected
      // afterwards.
      int observedMemoryRevision = loginMemoryRevision;
      using (var call = new HttpRequestMessage(method, new Uri(officeEndpoint, uri))) {
        // Only login, register, catalog and catalog-media go out without a token. Every other
        // action requires exactly 64 hex digits.
        if (action != "login" && action != "register" && action != "catalog"
          && action != "catalog-media") {
          var token = Value(request, "token") as string;
          if (token == null || token.Length != 64 || !Array.TrueForAll(token.ToCharArray(), Uri.IsHexDigit))
            throw new ArgumentException("请先登录工作台。");
          call.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (encoded) {
          // The key must be a 32-hex-digit GUID without dashes. It is re-rendered in that same
          // form for the header.
          if (!Guid.TryParseExact(Value(request, "key") as string, "N", out var key))
            throw new ArgumentException("工作台请求编号无效。");
          call.Headers.Add("Idempotency-Key", key.ToString("N"));
        }
        // A body is required for every POST except logout, and for PATCH through encoded. Logout
        // is sent with no content.
        if ((method == HttpMethod.Post && action != "logout") || encoded) {
          var body = Value(request, "body") as Dictionary<string, object>;
          if (body == null) throw new ArgumentException("工作台请求缺少内容。");
          call.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
        }
        using (var response = await http.SendAsync(call)) {
          var type = response.Content.Headers.ContentType;
          // A missing or non-JSON content type decodes to null, which makes ok false even on a 2xx
          // status. A JSON array leaves data null, and Value tolerates that.
          object decoded = type != null && type.MediaType == "application/json"
            ? json.DeserializeObject(await response.Content.ReadAsStringAsync()) : null;
          var data = decoded as Dictionary<string, object>;
          int status = (int)response.StatusCode;
          bool ok = response.IsSuccessStatusCode && decoded != null;
          // The remembered login is updated only if all of these hold: the login succeeded, the
          // bridge is alive, the browser is still on "#office-login", no forget happened since the
          // snapshot, the response has a session and a string token, and rememberPassword is a
          // boolean. True saves the submitted credentials and false deletes the file. A failure
          // here is added to the reply data and does not fail the login.
          if (ok && action == "login" && !disposed
            && browser.Source.EndsWith("#office-login", StringComparison.Ordinal)
            && observedMemoryRevision == loginMemoryRevision && Value(data, "session") != null
            && Value(data, "token") is string && Value(request, "rememberPassword") is bool) {
            try {
              if (Equals(Value(request, "rememberPassword"), true))
                SaveRememberedLogin(Value(request, "body") as Dictionary<string, object>);
              else File.Delete(rememberedLoginPath);
            } catch {
              data["loginMemoryError"] = "本机无法更新记住密码设置，请稍后重试。";
            }
          }
          // The CSV text is not returned to the page. It is replaced by whether the dialog saved
          // it.
          if (ok && saveFile) decoded = new { saved = SaveCsv(Value(data, "csv") as string) };
          // Used only when the response has no "error" string. On success, Reply discards the
          // error anyway.
          string fallback = status == 404 ? "当前服务器尚未开放工作台服务。"
            : (status == 429 ? "操作过于频繁，请稍后重试。" : "工作台暂时不可用，请稍后重试。");
          Reply(id, ok, ok ? decoded : null, Value(data, "error") as string ?? fallback, status,
            Value(data, "code") as string, Value(data, "traceId") as string);
        }
      }
    }

    /// <summary>
    /// "read" returns the stored account and password, or null when no file exists. "forget" bumps
    /// the revision before deleting. Any exception becomes one generic error.
    /// </summary>
    private void ReplyLoginMemory(string id, string action) {
      try {
        switch (action) {
          case "read": Reply(id, true, ReadRememberedLogin(), null); break;
          case "forget":
            loginMemoryRevision++;
            File.Delete(rememberedLoginPath);
            Reply(id, true, null, null);
            break;
          default: Reply(id, false, null, "无效的记住密码操作。"); break;
        }
      } catch {
        Reply(id, false, null, "无法访问本机保存的密码，请手动输入。");
      }
    }

    /// <summary>
    /// Files over 8192 bytes are rejected before reading. CurrentUser scope ties decryption to the
    /// same Windows user. The decrypted buffer is zeroed after parsing, even when parsing fails.
    /// </summary>
    private object ReadRememberedLogin() {
      if (!File.Exists(rememberedLoginPath)) return null;
      if (new FileInfo(rememberedLoginPath).Length > 8192) throw new InvalidDataException();
      byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(rememberedLoginPath),
        null, DataProtectionScope.CurrentUser);
      try {
        var saved = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
        return new {
          account = Value(saved, "account") as string,
          password = Value(saved, "password") as string
        };
      } finally {
        Array.Clear(plain, 0, plain.Length);
      }
    }

    /// <summary>
    /// Requires an account of 1–40 and a password of 1–128 characters. The encrypted bytes are
    /// written to a .tmp file and then replaced or moved into place, so a failed write does not
    /// truncate the existing file. The finally block zeroes the plaintext and removes any leftover
    /// temp file.
    /// </summary>
    private void SaveRememberedLogin(Dictionary<string, object> body) {
      string account = Value(body, "account") as string;
      string password = Value(body, "password") as string;
      if (string.IsNullOrEmpty(account) || account.Length > 40
        || string.IsNullOrEmpty(password) || password.Length > 128) throw new InvalidDataException();
      byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(new { account, password }));
      string temporary = rememberedLoginPath + ".tmp";
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(rememberedLoginPath));
        File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        if (File.Exists(rememberedLoginPath)) File.Replace(temporary, rememberedLoginPath, null);
        else File.Move(temporary, rememberedLoginPath);
      } finally {
        Array.Clear(plain, 0, plain.Length);
        File.Delete(temporary);
      }
    }

    /// <summary>
    /// Accepts 1 to 120000 characters. Returns false when the user cancels and true after writing
    /// UTF-8 with a byte-order mark. The dialog is modal on the calling thread.
    /// </summary>
    private static bool SaveCsv(string csv) {
      if (string.IsNullOrEmpty(csv) || csv.Length > 120000)
        throw new ArgumentException("导出文件已过期或超出限制。");
      using (var dialog = new SaveFileDialog {
        Filter = "CSV 文件 (*.csv)|*.csv", FileName = "mirimex-导出.csv",
        AddExtension = true, DefaultExt = "csv", RestoreDirectory = true, OverwritePrompt = true
      }) {
        if (dialog.ShowDialog() != DialogResult.OK) return false;
        if (!Path.GetExtension(dialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase))
          throw new ArgumentException("请选择 .csv 文件。");
        File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(true));
        return true;
      }
    }

    /// <summary>
    /// Ordinal comparison makes these names case-sensitive.
    /// </summary>
    private static readonly HashSet<string> WorkQueries = new HashSet<string>(StringComparer.Ordinal) {
      "overview", "orders", "order", "voice", "schedule", "earnings", "tickets", "ticket", "chat",
      "evidence", "media", "governance", "finance", "people", "configuration", "account", "activity",
      "exports"
    };
    private static readonly HashSet<string> WorkCommands = new HashSet<string>(StringComparer.Ordinal) {
      "order-create", "order-action", "schedule-save", "hide-offer", "test-payment", "refund-request",
      "finance-action", "settlement-request", "test-channel", "ticket-create", "ticket-action",
      "chat-send", "chat-read", "ticket-note", "evidence-add", "media-add", "sanction-propose",
      "sanction-action", "appeal-create", "appeal-review", "people-action", "staff-create",
      "staff-grants", "config-save", "account-save", "application-create", "application-review",
      "export-create", "adjustment-create"
    };

    /// <summary>
    /// "record" must parse as a dash-less GUID. Re-rendering it means only 32 hex digits reach the
    /// URL path.
    /// </summary>
    private static string OfficeId(Dictionary<string, object> request) {
      if (!Guid.TryParseExact(Value(request, "record") as string, "N", out var value))
        throw new ArgumentException("工作台记录编号无效。");
      return value.ToString("N");
    }

    /// <summary>
    /// The page must be absent, which defaults to 1, or a boxed int from 1 to 10000, so a string
    /// "2" is rejected. For page 3, no state and keyword "ab c", the result is
    /// "?page=3&amp;state=pending&amp;keyword=ab%20c".
    /// </summary>
    private static string OfficeQuery(Dictionary<string, object> request, bool state, bool keyword) {
      object value = Value(request, "page");
      if (value != null && (!(value is int) || (int)value < 1 || (int)value > 10000))
        throw new ArgumentException("无效的页码。");
      string query = "?page=" + (value ?? 1);
      if (state) query += "&state=" + OfficeParameter(request, "state", "pending");
      if (keyword) query += "&keyword=" + OfficeParameter(request, "keyword", "");
      return query;
    }

    private static string OfficeParameter(Dictionary<string, object> request, string key, string fallback) {
      string value = Value(request, key) as string ?? fallback;
      // The 40-character limit is checked on the unescaped value.
      if (value.Length > 40) throw new ArgumentException("筛选内容过长。");
      return Uri.EscapeDataString(value);
    }

    /// <summary>
    /// Returns null both for a missing key and for a null dictionary, so callers can chain lookups
    /// on absent data.
    /// </summary>
    private static object Value(Dictionary<string, object> data, string key) {
      object value;
      return data == null || !data.TryGetValue(key, out value) ? null : value;
    }

    /// <summary>
    /// POSTs "body" to the lobby endpoint. 404 and 429 become ArgumentException with user-facing
    /// text. Other failure statuses throw HttpRequestException. A successful body must be a JSON
    /// object.
    /// </summary>
    private async Task<Dictionary<string, object>> Forward(Dictionary<string, object> request) {
      var body = Value(request, "body") as Dictionary<string, object>;
      if (body == null) throw new ArgumentException("开黑请求格式不正确。");
      using (var content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json")) {
        using (var response = await http.PostAsync(endpoint, content)) {
          if (response.StatusCode == HttpStatusCode.NotFound)
            throw new ArgumentException("乐鱼电竞公网开黑服务尚未开通。");
          if (response.StatusCode == (HttpStatusCode)429)
            throw new ArgumentException("连接操作太频繁，请稍后重试。");
          response.EnsureSuccessStatusCode();
          return json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
        }
      }
    }

    private async Task OpenVoiceStream(string id, Dictionary<string, object> request) {
      string streamId = Value(request, "streamId") as string;
      string token = Value(request, "token") as string, roomId = Value(request, "roomId") as string;
      Guid ignored;
      // streamId, token and roomId must each be a dash-less GUID.
      if (!Guid.TryParseExact(streamId, "N", out ignored) || !Guid.TryParseExact(token, "N", out ignored)
        || !Guid.TryParseExact(roomId, "N", out ignored))
        throw new ArgumentException("语音会话信息无效。");
      if (voiceStream != null) voiceStream.Stop();
      using (var session = new VoiceStreamClient(streamId)) {
        // The session is registered before connecting, so a later open or Dispose can supersede it
        // while the connect is pending.
        voiceStream = session;
        bool opened = false;
        try {
          await session.Connect(voiceEndpoint, token, roomId);
          // If superseded or disposed during Connect, the method returns without replying. A
          // failed Connect propagates to Receive's error reply.
          if (disposed || voiceStream != session) return;
          opened = true;
          Reply(id, true, new { stream = "stream" }, null);
          await session.Run((player, samples) => {
            // Frames are posted without an id, and only while this session is still current.
            if (voiceStream == session) Post(new { voiceStream = new { streamId, player, samples } });
          });
        } finally {
          // Only the current session clears itself. It announces "ended" only if it had been
          // reported open.
          if (voiceStream == session) {
            voiceStream = null;
            if (opened) Post(new { voiceStream = new { streamId, ended = true } });
          }
        }
      }
    }

    /// <summary>
    /// Sends unsolicited messages with no id. An InvalidOperationException from the post is ignored
    /// rather than raised.
    /// </summary>
    private void Post(object data) {
      if (disposed) return;
      try { browser.PostWebMessageAsJson(json.Serialize(data)); }
      catch (InvalidOperationException) {}
    }

    /// <summary>
    /// On success the error is forced to null, and a failure without text gets a default. A status
    /// of 0 and null code and traceId mean the reply did not come from an office response.
    /// </summary>
    private void Reply(string id, bool ok, object data, string error,
      int status = 0, string code = null, string traceId = null) {
      if (disposed || id == null) return;
      try {
        browser.PostWebMessageAsJson(json.Serialize(new {
          id, ok, data, error = ok ? null : error ?? "大厅暂时不可用。",
          status, code, traceId
        }));
      } catch (InvalidOperationException) {}
    }

    /// <summary>
    /// Repeat calls do nothing. Setting disposed first means handlers that resume after an await
    /// send nothing.
    /// </summary>
    public void Dispose() {
      if (disposed) return;
      disposed = true;
      if (voiceStream != null) voiceStream.Stop();
      browser.WebMessageReceived -= Receive;
      http.Dispose();
    }
  }
}
