/*
 * Runs the whole client through RunningClient and checks what its window does for page messages.
 * One test loads the office login view, changes the back colour by theme, reports a close request,
 * hides to the tray and exits. One presses a key with xdotool while another window has the focus
 * and expects push-to-talk reports only while a key is set. One checks for updates against
 * versions published on the fixture's feed. Each test sets ALVITO_LOBBY_ENDPOINT before starting
 * the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace Alvito.Tests {
  [Collection("client")]
  public class WindowTests {
    readonly LobbyService service;

    public WindowTests(LobbyService service) { this.service = service; }

    static Dictionary<string, object> Inner(Dictionary<string, object> message, string key) {
      return (Dictionary<string, object>)message[key];
    }

    [Fact]
    public void OfficePreviewLoadsTheEmbeddedPageAndAnswersItsWindowMessages() {
      // Set before RunningClient, because Main starts inside its constructor.
      Environment.SetEnvironmentVariable("ALVITO_LOBBY_ENDPOINT", service.Endpoint);
      using (var client = new RunningClient()) {
        Assert.Equal("https://app.alvito.example/index.html#office-login", client.Page.Core.Source);
        Assert.Equal("乐鱼社区 · 三端完整联调", client.On(() => client.Window.Text));
        client.Page.Post("\"window:theme:auth\"");
        Assert.Equal(Color.FromArgb(217, 201, 232), client.On(() => client.Window.BackColor));
        client.Page.Post("\"window:theme:default\"");
        Assert.Equal(Color.FromArgb(20, 20, 22), client.On(() => client.Window.BackColor));
        client.Page.Post("\"window:close\"");
        // Close does not end the client; it posts windowCloseRequested, and the filter skips other
        // messages in between.
        Assert.Equal(true, client.Page.Next(message => message.ContainsKey("windowCloseRequested"))["windowCloseRequested"]);
        client.Page.Post("\"window:tray\"");
        // Tray only hides the window; Main keeps running until exit.
        Assert.False(client.On(() => client.Window.Visible));
        client.Page.Post("\"window:exit\"");
        // After exit Main returns, so Dispose finds the event set and posts nothing more.
        Assert.True(client.Exited());
      }
    }

    static void Key(string action) {
      // xdotool sends the q key to whichever window has the focus, not to the client.
      using (Process xdotool = Process.Start("xdotool", action + " q")) xdotool.WaitForExit();
    }

    [Fact]
    public void PushToTalkKeyIsReportedWhileAnotherWindowHasTheFocus() {
      Environment.SetEnvironmentVariable("ALVITO_LOBBY_ENDPOINT", service.Endpoint);
      using (var client = new RunningClient()) {
        // 81 is the Windows virtual-key code of Q; On waits until the UI thread has applied the
        // key before xdotool presses it.
        client.Page.Post("\"voice-key:81\"");
        client.On(() => 0);
        Key("keydown");
        var pressed = Inner(client.Page.Next(message => message.ContainsKey("voicePushToTalk")), "voicePushToTalk");
        Assert.Equal(81, pressed["vk"]);
        Assert.Equal(true, pressed["down"]);
        Key("keyup");
        Assert.Equal(false, Inner(client.Page.Next(message => message.ContainsKey("voicePushToTalk")), "voicePushToTalk")["down"]);
        // Key 0 turns push-to-talk off, so no report may come within 500 ms of the next press.
        client.Page.Post("\"voice-key:0\"");
        client.On(() => 0);
        Key("keydown");
        Assert.True(client.Page.Quiet(500));
        Key("keyup");
      }
    }

    [Fact]
    public void UpdateCheckReportsTheFeedsVersionAgainstTheClients() {
      // A null value removes the variable, since this test needs only the update feed.
      Environment.SetEnvironmentVariable("ALVITO_LOBBY_ENDPOINT", null);
      service.Publish("1.0.0.0", new byte[16]);
      using (var client = new RunningClient()) {
        foreach (string expected in new[] { "当前已是最新版本。", "在线更新适用于安装版。请从官网下载并安装一次。" }) {
          client.Page.Post("\"update:check\"");
          // Each check posts a busy status first and then its result with busy false.
          var checking = Inner(client.Page.Next(message => message.ContainsKey("updateStatus")), "updateStatus");
          Assert.Equal("正在检查更新…", checking["status"]);
          Assert.Equal(true, checking["busy"]);
          var answered = Inner(client.Page.Next(message => message.ContainsKey("updateStatus")), "updateStatus");
          Assert.Equal(expected, answered["status"]);
          Assert.Equal(false, answered["busy"]);
          service.Publish("9.0.0.0", new byte[16]);
        }
      }
    }
  }
}
