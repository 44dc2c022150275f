using System;
using System.Threading;
using System.Windows.Forms;

namespace Alvito {
  internal static class Program {
    [STAThread]
    static void Main() {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);


      bool createdNew;
      using (var single = new Mutex(true, @"Local\Alvito.Client", out createdNew)) {
        if (!createdNew) {
          MessageBox.Show("客户端已启动。请从任务栏或右下角的隐藏图标打开。", "蓝帆社区",
                          MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        try {
          using (var app = new ClientWindow()) {
            Application.Run(app);
          }
        } finally {
          single.ReleaseMutex();
        }
      }
    }
  }
}
