// Stand-in, compiled off Windows only, for the Edge WebView2 browser core (Microsoft.Web.WebView2.Core),
// with only the members that ClientWindow and LobbyBridge call. It runs no script and has no network:
// an address loads only when a WebResourceRequested handler answers it with 200.
// The page side: once a page has loaded, each line on standard input is something the page does
// (Act); PostAsPage posts as the page and MessageToPage hands on what the client posts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
  public class WebView2RuntimeNotFoundException : Exception { }

  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
  public enum CoreWebView2PermissionKind { Microphone, Autoplay }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2WebResourceRequestSourceKinds { All }
  public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsWebMessageEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsSwipeNavigationEnabled { get; set; }
    public bool IsNonClientRegionSupportEnabled { get; set; }
  }

  public class CoreWebView2Environment {
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
      // Both folders are ignored and this never throws WebView2RuntimeNotFoundException, unlike
      // WebView2, which throws it when no runtime is installed.
      return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(
      Stream content, int statusCode, string reasonPhrase, string headers) {
      // Content, reason phrase and headers are dropped, and only the status code is kept.
      return new CoreWebView2WebResourceResponse { StatusCode = statusCode };
    }
  }

  public class CoreWebView2WebResourceResponse { public int StatusCode { get; internal set; } }

  public class CoreWebView2WebResourceRequest {
    public string Uri { get; internal set; }
    public string Method { get; internal set; }
  }

  public class CoreWebView2WebResourceRequestedEventArgs {
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
  }

  public class CoreWebView2NavigationStartingEventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NavigationCompletedEventArgs {
    public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }

  public class CoreWebView2WebMessageReceivedEventArgs {
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
  }

  public class CoreWebView2ProcessFailedEventArgs {
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs { public bool Handled { get; set; } }

  public class CoreWebView2DownloadStartingEventArgs { public bool Cancel { get; set; } }

  public class CoreWebView2PermissionRequestedEventArgs {
    public string Uri { get; internal set; }
    public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public CoreWebView2PermissionState State { get; set; }
    public bool SavesInProfile { get; set; }
  }

  public class CoreWebView2 {
    static int readingInput;
    readonly WinForms.WebView2 control;
    readonly List<Regex> filters = new List<Regex>();

    internal CoreWebView2(WinForms.WebView2 control) { this.control = control; }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string Source { get; private set; } = "about:blank";

#pragma warning disable CS0067 // the events that only a script or a browser process raises
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore CS0067
    // The page side: each message that the client posts, as the page would receive it.
    public event Action<string> MessageToPage;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
      // The script never runs and the id is empty, unlike WebView2, which runs the script on each
      // new document and returns its id.
      return Task.FromResult(string.Empty);
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
      CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) {
      // The context and source kinds are ignored, unlike WebView2, which limits the filter to
      // them.
      filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
    }

    public void Navigate(string uri) {
      // Both navigation events are raised inside this call, unlike WebView2, where Navigate
      // returns first and the events follow asynchronously.
      var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
      NavigationStarting?.Invoke(this, starting);
      var completed = new CoreWebView2NavigationCompletedEventArgs {
        WebErrorStatus = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown
      };
      string address = uri.Split('#')[0];
      if (!starting.Cancel && filters.Exists(filter => filter.IsMatch(address))) {
        var request = new CoreWebView2WebResourceRequestedEventArgs {
          Request = new CoreWebView2WebResourceRequest { Uri = address, Method = "GET" }
        };
        WebResourceRequested?.Invoke(this, request);
        completed.IsSuccess = request.Response != null && request.Response.StatusCode == 200;
      }
      if (completed.IsSuccess) SetSource(uri);
      NavigationCompleted?.Invoke(this, completed);
      if (completed.IsSuccess && control != null && Interlocked.Exchange(ref readingInput, 1) == 0)
        new Thread(ReadInput) { IsBackground = true }.Start();
    }

    public void PostWebMessageAsJson(string webMessageAsJson) {
      // The message also goes to standard output and to the control's text, where WebView2 only
      // delivers it to the page's script.
      Console.WriteLine(webMessageAsJson);
      control?.Show(webMessageAsJson);
      MessageToPage?.Invoke(webMessageAsJson);
    }

    // The page side: the page at the address source posts a message.
    public void PostAsPage(string source, string webMessageAsJson) {
      OnUiThread(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs {
        Source = source, WebMessageAsJson = webMessageAsJson
      }));
    }

    // The page side: a fragment moves the page, an https address is a navigation that the page
    // starts, anything else is a web message that the page posts.
    void Act(string line) {
      if (line.StartsWith("#", StringComparison.Ordinal)) OnUiThread(() => SetSource(Source.Split('#')[0] + line));
      else if (line.StartsWith("https://", StringComparison.Ordinal)) OnUiThread(() => Navigate(line));
      else PostAsPage(Source, line);
    }

    void ReadInput() {
      string line;
      while ((line = Console.In.ReadLine()) != null)
        if ((line = line.Trim()).Length > 0) Act(line);
    }

    void SetSource(string uri) {
      Source = uri;
      control?.Show(uri);
    }

    void OnUiThread(Action action) {
      if (control == null) action();
      else control.OnUiThread(action);
    }
  }
}
