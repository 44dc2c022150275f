// Stand-ins, compiled off Windows only, for the DPI members that Mono's Windows Forms lacks:
// in namespace Alvito they win over System.Windows.Forms, so ClientWindow binds to them unchanged.
namespace Alvito {
  class Form : System.Windows.Forms.Form {
    public new int DeviceDpi { get { return 96; } }
    protected virtual void OnDpiChanged(DpiChangedEventArgs e) { }
  }

  class DpiChangedEventArgs : System.ComponentModel.CancelEventArgs { }
}
