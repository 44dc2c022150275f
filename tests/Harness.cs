/*
 * Shared pieces of the client tests. LobbyService starts the built service from stubs/LobbyService
 * as a separate dotnet process on a free loopback port, owns its update folder and points
 * ALVITO_UPDATE_FEED at it; xUnit makes one for the whole "client" collection. Page wraps a
 * CoreWebView2, posting messages as the page and queueing what the client posts back.
 * RunningClient starts Program.Main on one shared STA thread, one start at a time, and waits until
 * the window's WebView2 has an https page before tests use it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Alvito.Tests {
  [CollectionDefinition("client")]
  public class ClientCollection : ICollectionFixture<LobbyService> { }

  // The stand-in lobby service and update feed (stubs/LobbyService) on a free loopback port.
  public sealed class LobbyService : IDisposable {
    /// <summary>
    /// The field initializer runs before the constructor body, so this folder already exists when
    /// its path is passed to the process.
    /// </summary>
    readonly Process process;
    public readonly string Address;
    public readonly string Updates = Folder();

    // A new empty folder under the temporary folder.
    public static string Folder() {
      // The random name makes each call a new folder; CreateDirectory returns it, so the full path
      // comes back in one step.
      return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    public LobbyService() {
      // Port 0 makes the system pick a free port; the listener is stopped at once so the service
      // can bind that port.
      var free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      Address = "http://127.0.0.1:" + port;
      string output = AppDomain.CurrentDomain.BaseDirectory;
      // From the test output folder four levels up, then into the service's build of the same
      // configuration: with output in tests/bin/Debug/<framework>, the parent's name is Debug.
      string service = Path.GetFullPath(Path.Combine(output, "../../../../stubs/LobbyService/bin",
        new DirectoryInfo(output).Parent.Name, "net10.0/LobbyService.dll"));
      var start = new ProcessStartInfo("dotnet",
        "\"" + service + "\" --urls " + Address + " --updates \"" + Updates + "\"") { UseShellExecute = false };
      // ASP.NET maps this variable to Logging:LogLevel:Default, so the service logs only warnings
      // and errors into the test output.
      start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
      process = Process.Start(start);
      // This sets the variable for this test process only, so clients started here reach the
      // service's /updates/ route.
      Environment.SetEnvironmentVariable("ALVITO_UPDATE_FEED", Address + "/updates/");
      // Polls once every 100 ms until a connection succeeds; the filter stops catching after 300
      // failures (about 30 seconds), so a service that never starts fails the fixture instead of
      // hanging.
      for (int tries = 0; ; tries++) {
        try { using (new TcpClient("127.0.0.1", port)) return; }
        catch (SocketException) when (tries < 300) { Thread.Sleep(100); }
      }
    }

    public string Endpoint { get { return Address + "/lobby/v1/rpc"; } }

    // Leaves the feed with this one installer, or with none.
    public void Publish(string version, byte[] installer) {
      // Clearing first leaves at most one installer; with a null version the folder stays empty
      // and the manifest request gets 404.
      foreach (string file in Directory.GetFiles(Updates)) File.Delete(file);
      if (version != null) File.WriteAllBytes(Path.Combine(Updates, "alrevan-windows-x64-" + version + ".exe"), installer);
    }

    public void Dispose() {
      // The process is killed before its update folder is deleted.
      process.Kill();
      process.Dispose();
      Directory.Delete(Updates, true);
    }
  }

  // The page side of a stand-in CoreWebView2: posts as the page and reads what the client posts.
  sealed class Page {
    public const string Home = "https://app.alvito.example/index.html";
    /// <summary>
    /// Messages the client posts from any thread wait here until Next or Quiet takes them.
    /// </summary>
    readonly BlockingCollection<string> posted = new BlockingCollection<string>();
    public readonly CoreWebView2 Core;

    public Page(CoreWebView2 core) {
      Core = core;
      core.MessageToPage += posted.Add;
    }

    // A stand-in CoreWebView2 at the app page, served as ClientWindow serves it.
    public static Page AtApp(string fragment) {
      // Blocks on the task, so the page is ready when AtApp returns.
      CoreWebView2Environment environment = CoreWebView2Environment.CreateAsync(null, null).Result;
      var core = new CoreWebView2(null);
      core.AddWebResourceRequestedFilter("https://app.alvito.example/*", CoreWebView2WebResourceContext.All,
        CoreWebView2WebResourceRequestSourceKinds.All);
      // Every request under the app address gets an empty 200 response, so navigating to Home plus
      // a fragment succeeds.
      core.WebResourceRequested += (sender, args) =>
        args.Response = environment.CreateWebResourceResponse(null, 200, "OK", "");
      core.Navigate(Home + fragment);
      return new Page(core);
    }

    /// <summary>
    /// Posting from the current Source makes the message come from the app page; a test that needs
    /// another origin calls Core.PostAsPage itself.
    /// </summary>
    public void Post(string json) { Core.PostAsPage(Core.Source, json); }

    public Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> wanted = null) {
      string message;
      // Waits up to 15 seconds for each message; messages the filter rejects are dropped, not put
      // back, so a later Next cannot see them.
      while (posted.TryTake(out message, 15000)) {
        var value = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
        if (wanted == null || wanted(value)) return value;
      }
      throw new TimeoutException("the client posted nothing more");
    }

    /// <summary>
    /// True when nothing is posted within the time; a message that does arrive is consumed.
    /// </summary>
    public bool Quiet(int milliseconds) {
      string message;
      return !posted.TryTake(out message, milliseconds);
    }
  }

  // The client as Program.Main starts it, once its page has loaded. Every start runs on one UI thread,
  // as in the program: Mono's Windows Forms hands async continuations to the first UI thread.
  sealed class RunningClient : IDisposable {
    /// <summary>
    /// Initialised once, on first use of RunningClient, so every instance queues onto the same UI
    /// thread.
    /// </summary>
    static readonly BlockingCollection<ManualResetEventSlim> starts = StartUiThread();
    readonly ManualResetEventSlim exited = new ManualResetEventSlim();
    public readonly ClientWindow Window;
    public readonly Page Page;

    static BlockingCollection<ManualResetEventSlim> StartUiThread() {
      var queue = new BlockingCollection<ManualResetEventSlim>();
      var thread = new Thread(() => {
        // Main runs to its end before the next queued start is taken, so only one client runs at a
        // time; its event is set after it returns.
        foreach (ManualResetEventSlim exited in queue.GetConsumingEnumerable()) {
          // Main is found as a non-public static method and called with no arguments.
          typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
          exited.Set();
        }
      }) { IsBackground = true };
      // Windows Forms needs a single-threaded apartment on its UI thread.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return queue;
    }

    public RunningClient() {
      // Queueing the event is what starts Main on the UI thread.
      starts.Add(exited);
      for (int tries = 0; Page == null; tries++) {
        Assert.True(tries < 300, "the client's page did not load");
        Thread.Sleep(100);
        Window = Application.OpenForms.OfType<ClientWindow>().FirstOrDefault();
        if (Window == null || !Window.IsHandleCreated) continue;
        CoreWebView2 core = On(() => Window.Controls.OfType<WebView2>().Single().CoreWebView2);
        if (core != null && core.Source.StartsWith("https://")) Page = new Page(core);
      }
    }

    // Reads the window on its UI thread once what the page did before has been handled.
    public T On<T>(Func<T> read) {
      // The empty Invoke returns only after the UI thread has run the work queued before it, so
      // what that work queued in turn runs ahead of the read.
      Window.Invoke(new Action(() => { }));
      return (T)Window.Invoke(read);
    }

    /// <summary>
    /// False if Main has not returned within 10 seconds.
    /// </summary>
    public bool Exited() { return exited.Wait(10000); }

    public void Dispose() {
      // A test that did not end the client asks the page to exit, so Main returns and the UI
      // thread is free for the next start.
      if (!exited.IsSet) Page.Post("\"window:exit\"");
      Exited();
    }
  }
}
