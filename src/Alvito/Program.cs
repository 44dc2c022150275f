/*
 * Runs one client window per session, guarded by a named mutex, and picks the window's constructor
 * by whether a lobby endpoint environment variable is set.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Alvito {
  internal static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      bool createdNew;
      // Local\ scopes the mutex to this session, and initiallyOwned lets the first process hold it
      // at once.
      using (var single = new Mutex(true, @"Local\Alvito.Client", out createdNew)) {
        if (!createdNew) {
          MessageBox.Show("客户端已启动。请从任务栏或右下角的隐藏图标打开。", "蓝帆社区",
                          MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        try {
          string lobby = Environment.GetEnvironmentVariable("ALVITO_LOBBY_ENDPOINT");
          // A value that isn't a valid URI makes new Uri throw before any window exists.
          using (var app = lobby == null ? new ClientWindow() : new ClientWindow(Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvitoTeam", "ClientData"),
              new Uri(lobby), true)) {
            Application.Run(app);
          }
        } finally {
          // Only the owning process gets here.
          single.ReleaseMutex();
        }
      }
    }
  }
}
