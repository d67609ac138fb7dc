using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelteTo
{
    /// <summary>
    /// Drives CorelDRAW through its automation interface.
    /// </summary>
    public sealed partial class CdrHost
    {
        /// <summary>Returns the CorelDRAW application object, launching it if needed.</summary>
        private dynamic App()
        {
            if (app != null)
            {
                try
                {
                    // Reading a property probes the cached object; if the COM call fails, the
                    // cache is dropped and binding starts over.
                    int alive = app.VersionMajor;
                    return app;
                }
                catch (Exception) { app = null; }
            }
            // Only the CorelDRAW that launched us may be driven. Refuse outright
            // once that process is gone.
            try
            {
                using (var owner = Process.GetProcessById(parent))
                {
                    // GetProcessById throws ArgumentException when no such process runs, so an
                    // exited owner takes the same path and gives one message.
                    if (owner.HasExited) throw new ArgumentException();
                }
            }
            catch (ArgumentException)
            {
                throw new Exception("CorelDRAW 已退出。");
            }

            dynamic bound = null;
            string progId = "CorelDRAW.Application." + major;
            // A COMException here means no running instance is registered, and the code falls
            // through to creating one.
            try { bound = Marshal.GetActiveObject(progId); } catch (COMException) { }
            // The plain ProgID names whichever version is the default on this
            // machine, which is the wrong one whenever more than one is installed.
            if (bound == null)
            {
                // The version-independent ProgID is only a fallback; the version check below still
                // rejects a mismatch.
                Type t = Type.GetTypeFromProgID(progId) ??
                         Type.GetTypeFromProgID("CorelDRAW.Application");
                if (t == null) throw new Exception("系统中找不到 CorelDRAW 的脚本接口，请用 CorelDRAW 安装程序修复后重试。");
                bound = Activator.CreateInstance(t);
            }

            // Another running CorelDRAW may have answered; reject it when its
            // window belongs to a different process.
            uint pid = 0;
            try
            {
                GetWindowThreadProcessId(new IntPtr((int)bound.AppWindow.Handle), out pid);
            }
            catch (Exception) { }
            if (pid != 0 && (int)pid != parent)
            {
                Marshal.ReleaseComObject(bound);
                throw new Exception("连接到了另一个 CorelDRAW 窗口，请只保留一个 CorelDRAW 后重试。");
            }

            if ((int)bound.VersionMajor != major)
            {
                Marshal.ReleaseComObject(bound);
                throw new Exception("CorelDRAW 版本与启动信息不符。");
            }
            app = bound;
            return bound;
        }

        /// <summary>
        /// Runs <paramref name="work"/> on the active document with its unit set to
        /// points, restoring the document's unit afterwards.
        /// </summary>
        private object InDocument(Func<object, object> work)
        {
            dynamic app = App();
            if ((int)app.Documents.Count == 0) throw new Exception("请先打开 CorelDRAW 文档。");
            dynamic doc = app.ActiveDocument;
            int units = doc.Unit;
            doc.Unit = Points;
            try { return work(doc); }
            finally { try { doc.Unit = units; } catch (Exception) { } }
        }
    }
}
