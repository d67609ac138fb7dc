/*
 * Embeds a native child window in a WPF user control and starts a separate executable from this
 * assembly's folder, so that process can draw into the panel. DockerUI only sets a PanelHost as
 * its content. When WPF builds the host, PanelHost creates the window, then launches the
 * executable with three values: the current process id, the host executable path and the new
 * window handle. WPF calls DestroyWindowCore to remove the window when the host is torn down.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;

namespace WelteTo.Cdr
{
    public class DockerUI : UserControl
    {
        public DockerUI(object app)
        {
            Content = new PanelHost();
        }
    }

    sealed class PanelHost : HwndHost
    {
        const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowExW(int ex, string cls, string name, int style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);

        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr window);

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // The "static" window class gives a plain child window. 360x600 is only the starting
            // size; the window is a child of the parent handle WPF provides.
            IntPtr hwnd = CreateWindowExW(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS,
                0, 0, 360, 600, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            try
            {
                // This is the process that loaded the add-in. Its id and main module path become
                // the --parent and --host arguments.
                var host = System.Diagnostics.Process.GetCurrentProcess();
                string exePath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "WelteToCDR.exe");
                // The executable is looked for only next to this assembly. If it is absent, a
                // message box is shown and the panel stays empty.
                if (System.IO.File.Exists(exePath))
                {
                    // The handle is sent as a decimal number. For process 1234 and handle 0x1A0,
                    // for example, the arguments end with "--parent 1234 --host "<path>" --dock
                    // 416".
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = "--parent " + host.Id + " --host \"" + host.MainModule.FileName + "\" --dock " + hwnd.ToInt64(),
                        UseShellExecute = false,
                        WorkingDirectory = System.IO.Path.GetDirectoryName(exePath)
                    });
                }
                else
                {
                    System.Windows.MessageBox.Show("字醒安装不完整：找不到 WelteToCDR.exe。请重新安装。", "字醒");
                }
            }
            catch (Exception ex)
            {
                // Any launch failure is reported here, and the window is still returned. WPF gets
                // a valid handle even when the panel has no content.
                System.Windows.MessageBox.Show("字醒面板无法启动：" + ex.Message, "字醒");
            }

            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef window)
        {
            // This destroys only the window made in BuildWindowCore. Nothing here stops the
            // launched process.
            DestroyWindow(window.Handle);
        }
    }
}
