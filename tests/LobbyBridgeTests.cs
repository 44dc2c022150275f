/*
 * Drives LobbyBridge through a Page, as the app page would. Open makes a page at the app address
 * and binds a bridge to it with the app address as its page, a temporary user-data folder and the
 * fixture's RPC endpoint. The page posts JSON requests carrying an id and an op, and each test
 * reads the bridge's replies in order with Next. xUnit builds a new instance for each test and
 * disposes it after, so every test gets its own folder and bridges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Alvito.Tests {
  [Collection("client")]
  public class LobbyBridgeTests : IDisposable {
    readonly LobbyService service;
    /// <summary>
    /// Remembered sign-ins are written here, as RememberedLogin.dat.
    /// </summary>
    readonly string userData = LobbyService.Folder();
    readonly List<LobbyBridge> bridges = new List<LobbyBridge>();

    public LobbyBridgeTests(LobbyService service) { this.service = service; }

    public void Dispose() {
      // Bridges are disposed before their user-data folder is deleted.
      bridges.ForEach(bridge => bridge.Dispose());
      Directory.Delete(userData, true);
    }

    Page Open(string fragment) {
      Page page = Page.AtApp(fragment);
      bridges.Add(new LobbyBridge(page.Core, Page.Home, userData, new Uri(service.Endpoint)));
      return page;
    }

    static Dictionary<string, object> Data(Dictionary<string, object> reply) {
      // Results sit under "data"; for lobby-rpc the service echoes the posted body, so
      // Data(reply)["room"] is the room that was sent.
      return (Dictionary<string, object>)reply["data"];
    }

    static string Id() { return Guid.NewGuid().ToString("N"); }

    /// <summary>
    /// The service's login issues 32 random bytes as a 64-character lowercase hex token;
    /// rememberPassword decides whether the bridge saves the sign-in.
    /// </summary>
    static string Login(Page page, bool remember) {
      page.Post("{\"id\":\"login\",\"op\":\"office-api\",\"action\":\"login\",\"body\":{\"account\":\"kai\"," +
        "\"password\":\"pw-1\"},\"rememberPassword\":" + (remember ? "true" : "false") + "}");
      return (string)Data(page.Next())["token"];
    }

    [Fact]
    public void LobbyRpcIsForwardedOnlyFromTheAppPage() {
      Page page = Open("");
      // A request from another origin goes first, yet the first reply must be the one to "1".
      page.Core.PostAsPage("https://other.example/index.html", "{\"id\":\"other\",\"op\":\"lobby-rpc\",\"body\":{}}");
      page.Post("{\"id\":\"1\",\"op\":\"lobby-rpc\",\"body\":{\"room\":\"r1\"}}");
      var reply = page.Next();
      Assert.Equal("1", reply["id"]);
      Assert.Equal(true, reply["ok"]);
      Assert.Equal("r1", Data(reply)["room"]);
      // An op the bridge does not know is answered with an error, not forwarded.
      page.Post("{\"id\":\"2\",\"op\":\"teleport\"}");
      Assert.Equal("客户端不支持该开黑操作。", page.Next()["error"]);
    }

    [Fact]
    public void OfficeCallsCarryTheTokenAndKeyAndReportRefusals() {
      Page page = Open("#office-login");
      string token = Login(page, false);
      // work-query with record "orders" becomes /api/v1/work/query/orders, which the service
      // echoes back as path.
      page.Post("{\"id\":\"q\",\"op\":\"office-api\",\"action\":\"work-query\",\"record\":\"orders\",\"token\":\"" +
        token + "\",\"body\":{\"page\":1}}");
      Assert.Equal("/api/v1/work/query/orders", Data(page.Next())["path"]);
      string key = Id();
      // The key reaches the service as the Idempotency-Key header, which it echoes.
      page.Post("{\"id\":\"c\",\"op\":\"office-api\",\"action\":\"work-command\",\"record\":\"order-create\",\"token\":\"" +
        token + "\",\"key\":\"" + key + "\",\"body\":{}}");
      Assert.Equal(key, Data(page.Next())["idempotencyKey"]);
      // "abc" is refused by the bridge with its own message, while the 64-character token below
      // reaches the service and comes back as its 401 with status, error and code.
      page.Post("{\"id\":\"t\",\"op\":\"office-api\",\"action\":\"work-query\",\"record\":\"orders\",\"token\":\"abc\",\"body\":{}}");
      Assert.Equal("请先登录工作台。", page.Next()["error"]);
      // Record "vault" is refused with the bridge's own message before any request is sent.
      page.Post("{\"id\":\"r\",\"op\":\"office-api\",\"action\":\"work-query\",\"record\":\"vault\",\"token\":\"" +
        token + "\",\"body\":{}}");
      Assert.Equal("无效的工作区请求。", page.Next()["error"]);
      page.Post("{\"id\":\"u\",\"op\":\"office-api\",\"action\":\"work-query\",\"record\":\"orders\",\"token\":\"" +
        new string('a', 64) + "\",\"body\":{}}");
      var refused = page.Next();
      Assert.Equal(false, refused["ok"]);
      Assert.Equal(401, refused["status"]);
      Assert.Equal("登录已失效，请重新登录。", refused["error"]);
      Assert.Equal("unauthorized", refused["code"]);
    }

    [Fact]
    public void RememberedSignInIsKeptReadAndForgottenFromTheLoginPage() {
      Page page = Open("#office-login");
      // 64 is the hex length of the service's 32-byte token.
      Assert.Equal(64, Login(page, true).Length);
      string saved = Path.Combine(userData, "RememberedLogin.dat");
      Assert.True(File.Exists(saved));
      page.Post("{\"id\":\"read\",\"op\":\"login-memory\",\"action\":\"read\"}");
      var remembered = Data(page.Next());
      Assert.Equal("kai", remembered["account"]);
      Assert.Equal("pw-1", remembered["password"]);
      // The same read from the #lobby view is refused: saved passwords are managed only from the
      // login page.
      page.Core.PostAsPage(Page.Home + "#lobby", "{\"id\":\"read\",\"op\":\"login-memory\",\"action\":\"read\"}");
      Assert.Equal("请在登录页管理保存的密码。", page.Next()["error"]);
      // Forget must delete the saved file, which the last assertion checks.
      page.Post("{\"id\":\"forget\",\"op\":\"login-memory\",\"action\":\"forget\"}");
      Assert.Equal(true, page.Next()["ok"]);
      Assert.False(File.Exists(saved));
    }

    [Fact]
    public void VoiceFramesReachTheOtherStreamInTheRoomUntilStopped() {
      // Two pages, each with its own bridge, join one room through the same service.
      Page talker = Open(""), listener = Open("");
      string room = Id(), talking = Id(), listening = Id();
      foreach (var (page, stream) in new[] { (talker, talking), (listener, listening) }) {
        // Each stream opens with a fresh token and the shared room; the service relays binary
        // frames to every other socket in the same room.
        page.Post("{\"id\":\"open\",\"op\":\"voice-stream-open\",\"streamId\":\"" + stream + "\",\"token\":\"" + Id() +
          "\",\"roomId\":\"" + room + "\"}");
        Assert.Equal(true, page.Next()["ok"]);
      }
      string samples = Convert.ToBase64String(Enumerable.Range(0, 640).Select(i => (byte)i).ToArray());
      talker.Post("{\"id\":\"send\",\"op\":\"voice-stream-send\",\"streamId\":\"" + talking + "\",\"samples\":\"" + samples + "\"}");
      // The listener's event names its own stream, and player is the talker's streamId.
      var heard = (Dictionary<string, object>)listener.Next()["voiceStream"];
      Assert.Equal(listening, heard["streamId"]);
      Assert.Equal(talking, heard["player"]);
      Assert.Equal(samples, heard["samples"]);
      // Stream id "x" is refused with the bridge's own message.
      listener.Post("{\"id\":\"bad\",\"op\":\"voice-stream-open\",\"streamId\":\"x\",\"token\":\"" + Id() +
        "\",\"roomId\":\"" + room + "\"}");
      Assert.Equal("语音会话信息无效。", listener.Next()["error"]);
      foreach (var (page, stream) in new[] { (talker, talking), (listener, listening) }) {
        // Stopping a stream posts a voiceStream message with ended set for that stream.
        page.Post("{\"id\":\"stop\",\"op\":\"voice-stream-stop\",\"streamId\":\"" + stream + "\"}");
        var ended = (Dictionary<string, object>)page.Next()["voiceStream"];
        Assert.Equal(stream, ended["streamId"]);
        Assert.Equal(true, ended["ended"]);
      }
    }
  }
}
