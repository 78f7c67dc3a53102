/*
 * Starts a launch script found next to the executable and returns without waiting for it. A
 * PowerShell script is preferred, a batch file is the fallback, and an error box appears if
 * neither exists or starting fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DianlingLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string ps1 = Path.Combine(baseDir, "start-dianling.ps1");
                string bat = Path.Combine(baseDir, "启动点灵.bat");

                if (File.Exists(ps1))
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "powershell.exe";
                    // Bypass lets the script run under a restrictive execution policy, and quoting
                    // keeps spaces in the install path intact.
                    psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\"";
                    psi.WorkingDirectory = baseDir;
                    // CreateNoWindow only takes effect without shell execution, so no console
                    // window appears.
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    Process.Start(psi);
                    return;
                }

                if (File.Exists(bat))
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = bat;
                    psi.WorkingDirectory = baseDir;
                    // A batch file is not an executable image, so the shell opens it through its
                    // file association.
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                    return;
                }

                MessageBox.Show("找不到启动脚本。请重新安装点灵。", "点灵",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "点灵", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
