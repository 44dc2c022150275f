// Stand-in for the Alvito lobby service and the client update feed, for this machine only: lobby RPC
// at /lobby/v1/rpc, the office API under /api/v1/, the voice relay at /lobby/v1/voice and, from the
// folder named by --updates, the signed update feed under /updates/ (UpdatePrivateKey.xml is the
// private half of src/UpdatePublicKey.xml; a release replaces both).
// Start: dotnet run --project stubs/LobbyService -- --urls http://127.0.0.1:5080 --updates <folder>
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
app.UseWebSockets();
var tokens = new ConcurrentDictionary<string, string>();
var voices = new ConcurrentDictionary<WebSocket, (string Room, SemaphoreSlim Sending)>();
string? updates = app.Configuration["updates"] is string folder ? Path.GetFullPath(folder) : null;

app.MapPost("/lobby/v1/rpc", async (HttpRequest request) =>
  Results.Json(new { ok = true, data = await JsonNode.ParseAsync(request.Body) }));

app.Map("/api/v1/{**path}", async (HttpRequest request, string path) => {
  JsonNode? body = request.HasJsonContentType() ? await JsonNode.ParseAsync(request.Body) : null;
  if (path == "auth/login" || path == "auth/register") {
    string? account = body?["account"]?.ToString(), password = body?["password"]?.ToString();
    if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password))
      return Results.Json(new { error = "请输入账号和密码。", code = "credentials_required" }, statusCode: 400);
    string issued = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    tokens[issued] = account;
    return Results.Json(new { session = new { account }, token = issued });
  }
  string authorization = request.Headers.Authorization.ToString();
  string token = authorization.StartsWith("Bearer ") ? authorization[7..] : "";
  if (!path.StartsWith("catalog/") && !tokens.ContainsKey(token))
    return Results.Json(new { error = "登录已失效，请重新登录。", code = "unauthorized",
      traceId = Guid.NewGuid().ToString("N") }, statusCode: 401);
  if (path == "auth/logout") tokens.TryRemove(token, out _);
  if (path == "work/query/exports") return Results.Json(new { csv = Csv(body as JsonObject) });
  return Results.Json(new { method = request.Method, path = request.Path.Value, query = request.QueryString.Value,
    idempotencyKey = (string?)request.Headers["Idempotency-Key"], body });
});

app.Map("/lobby/v1/voice", async (HttpContext context) => {
  var headers = context.Request.Headers;
  string? room = headers["X-Alrevan-Room"], voice = headers["X-Alrevan-Voice"];
  if (!context.WebSockets.IsWebSocketRequest || !headers.Authorization.ToString().StartsWith("Bearer ")
    || string.IsNullOrEmpty(room) || string.IsNullOrEmpty(voice)) {
    context.Response.StatusCode = 401;
    return;
  }
  using var socket = await context.WebSockets.AcceptWebSocketAsync("alrevan-voice-v2");
  voices[socket] = (room, new SemaphoreSlim(1));
  byte[] sender = Encoding.ASCII.GetBytes(voice), message = new byte[1 + sender.Length + 4096];
  message[0] = (byte)sender.Length;
  sender.CopyTo(message, 1);
  int count = 0;
  try {
    while (true) {
      var received = await socket.ReceiveAsync(message.AsMemory(1 + sender.Length + count), default);
      if (received.MessageType != WebSocketMessageType.Binary || (received.Count == 0 && !received.EndOfMessage)) break;
      count += received.Count;
      if (!received.EndOfMessage || count == 0) continue;
      foreach (var (other, (otherRoom, sending)) in voices) {
        if (other == socket || otherRoom != room) continue;
        await sending.WaitAsync();
        try { await other.SendAsync(message.AsMemory(0, 1 + sender.Length + count), WebSocketMessageType.Binary, true, default); }
        catch (WebSocketException) { }
        finally { sending.Release(); }
      }
      count = 0;
    }
  } catch (WebSocketException) {
  } finally {
    voices.TryRemove(socket, out _);
  }
});

app.MapGet("/updates/{name}", (string name) => {
  var installers = (updates == null ? [] : Directory.GetFiles(updates))
    .Select(file => Regex.Match(Path.GetFileName(file), @"^alrevan-windows-x64-(\d+\.\d+\.\d+\.\d+)\.exe$"))
    .Where(match => match.Success).ToList();
  if (name != "windows-x64.json") {
    return installers.Any(match => match.Value == name)
      ? Results.File(Path.Combine(updates!, name), "application/octet-stream") : Results.NotFound();
  }
  if (installers.Count == 0) return Results.NotFound();
  var newest = installers.MaxBy(match => Version.Parse(match.Groups[1].Value))!;
  byte[] installer = File.ReadAllBytes(Path.Combine(updates!, newest.Value));
  string version = newest.Groups[1].Value, sha256 = Convert.ToHexStringLower(SHA256.HashData(installer));
  using var key = RSA.Create();
  key.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UpdatePrivateKey.xml")));
  string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(
    version + "\n" + installer.Length + "\n" + sha256 + "\n"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
  return Results.Json(new { version, length = installer.Length, sha256, signature });
});

app.Run();

static string Csv(JsonObject? fields) {
  static string Cell(string? text) => "\"" + (text ?? "").Replace("\"", "\"\"") + "\"";
  fields ??= new JsonObject();
  return string.Join(",", fields.Select(field => Cell(field.Key))) + "\r\n"
    + string.Join(",", fields.Select(field => Cell(field.Value?.ToString()))) + "\r\n";
}
