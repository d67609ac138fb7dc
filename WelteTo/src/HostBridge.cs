/*
 * Runs a named action with a JSON payload inside a running Illustrator through COM automation. The
 * constructor loads two script files and reads the host executable's major version. That version
 * chooses the ProgID and filters Running Object Table entries. Execute starts its own STA thread,
 * checks that the parent process is still alive, connects, and builds one script from the guard,
 * the main source and a dispatch call. It runs the script through DoJavaScript, retrying a few
 * times while Illustrator is busy, and turns the JSON reply into the task's result or exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace WelteTo
{
    /// <summary>
    /// The document boundary is Illustrator's own script interface — COM automation is its
    /// native, supported interface. Illustrator 2020 (24) and later is required.
    /// </summary>
    public sealed class HostBridge
    {
        /// <summary>
        /// Text of host/main.jsx; it is only inlined into a script when the engine lacks the
        /// matching build marker.
        /// </summary>
        private readonly string source;
        /// <summary>
        /// Text of host/guard.jsx, which is prepended to every script so that WelteToCheckHost can
        /// run before any dispatch.
        /// </summary>
        private readonly string guard;
        private readonly string hostExecutable;
        /// <summary>
        /// Major part of the host executable's file version, e.g. 24 for 24.x. It is used in the
        /// ProgID, in IsThisIllustrator and in the guard call.
        /// </summary>
        private readonly int major;
        /// <summary>
        /// Process id of the host; Execute fails its task when this process has exited.
        /// </summary>
        private readonly int parent;

        /// <summary>
        /// Native Running Object Table and bind-context entry points, used only by
        /// FromRunningObjects when ProgID lookup fails.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx context);

        public HostBridge(string resources, string host, int parentPid)
        {
            // Missing script files throw here, before the version check, so a bad resources path
            // surfaces first.
            source = File.ReadAllText(Path.Combine(resources, "host", "main.jsx"));
            guard = File.ReadAllText(Path.Combine(resources, "host", "guard.jsx"));
            hostExecutable = Path.GetFullPath(host);
            major = FileVersionInfo.GetVersionInfo(host).FileMajorPart;
            parent = parentPid;
            // Rejecting older hosts here means no bridge object exists for them, so Execute never
            // runs against one.
            if (major < 24) throw new Exception("字醒 Windows 版支持 Illustrator 2020（24）及以上版本。");
        }

        /// <summary>
        /// Returns a live automation object that the caller owns and must release; Execute does so
        /// in its finally block.
        /// </summary>
        private object Connect()
        {
            // Version-specific first, then the generic registration.
            foreach (string progId in new[] { "Illustrator.Application." + major, "Illustrator.Application" })
            {
                // GetActiveObject throws COMException when nothing is registered under that
                // ProgID, so the next candidate is tried.
                try { return Marshal.GetActiveObject(progId); }
                catch (COMException) { continue; }
            }
            // Illustrator placed in the Running Object Table but not found by its class name.
            object found = FromRunningObjects();
            if (found != null) return found;
            throw new Exception(
                "无法连接 Illustrator（系统中找不到 Illustrator 的脚本接口）。请先关闭 Illustrator，右键「以管理员身份运行」打开一次后再重试；若仍不行，请用 Creative Cloud 修复或重新安装 Illustrator。");
        }

        /// <summary>
        /// Ask the Running Object Table for an Illustrator automation object. Only objects whose
        /// identity actually names Illustrator and this release are accepted.
        /// </summary>
        private object FromRunningObjects()
        {
            IRunningObjectTable table;
            IBindCtx context;
            // A nonzero HRESULT from either call gives null, and Connect then throws its own
            // message.
            if (GetRunningObjectTable(0, out table) != 0 || CreateBindCtx(0, out context) != 0) return null;
            IEnumMoniker monikers;
            table.EnumRunning(out monikers);
            if (monikers == null) return null;
            // One-element buffer because Next is asked for one moniker at a time; it returns 0
            // (S_OK) while one was fetched.
            IMoniker[] one = new IMoniker[1];
            try
            {
                while (monikers.Next(1, one, IntPtr.Zero) == 0)
                {
                    IMoniker moniker = one[0];
                    object candidate = null;
                    try
                    {
                        string name;
                        moniker.GetDisplayName(context, null, out name);
                        // Only display names beginning with "!{" are bound; every other entry is
                        // skipped without creating an object.
                        if (name == null || !name.StartsWith("!{")) continue;
                        if (table.GetObject(moniker, out candidate) != 0 || candidate == null) continue;
                        if (!IsThisIllustrator(candidate)) continue;
                        // Clearing candidate stops the finally block from releasing the object
                        // being returned; the moniker is still released.
                        object keep = candidate;
                        candidate = null;
                        return keep;
                    }
                    catch (Exception) { continue; }
                    finally
                    {
                        if (candidate != null && Marshal.IsComObject(candidate)) Marshal.ReleaseComObject(candidate);
                        Marshal.ReleaseComObject(moniker);
                    }
                }
            }
            finally
            {
                // The enumerator, bind context and table are released on every path, including the
                // early return of a match.
                Marshal.ReleaseComObject(monikers);
                Marshal.ReleaseComObject(context);
                Marshal.ReleaseComObject(table);
            }
            return null;
        }

        /// <summary>
        /// Reads Name and Version by late binding. It accepts when Name contains "Illustrator" in
        /// any case and the part of Version before the first dot equals major, e.g. "24.1.2" with
        /// major 24. Any failure, including a missing property, counts as not a match.
        /// </summary>
        private bool IsThisIllustrator(object o)
        {
            try
            {
                Type type = o.GetType();
                string iname = type.InvokeMember("Name", BindingFlags.GetProperty, null, o, null) as string;
                string iversion = type.InvokeMember("Version", BindingFlags.GetProperty, null, o, null) as string;
                return iname != null && iname.IndexOf("Illustrator", StringComparison.OrdinalIgnoreCase) >= 0
                    && iversion != null && iversion.Split('.')[0] == major.ToString();
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns at once; the task completes on the worker thread. Each call connects anew and
        /// releases its COM object when done.
        /// </summary>
        public Task<object> Execute(string action, Dictionary<string, object> payload)
        {
            TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
            Thread worker = new Thread(delegate()
            {
                object app = null;
                try
                {
                    // GetProcessById also throws when the parent no longer exists, which fails the
                    // task the same way.
                    using (Process host = Process.GetProcessById(parent))
                        if (host.HasExited) throw new Exception("Illustrator 已退出。");
                    app = Connect();
                    // The action name becomes a quoted script string literal for the dispatch
                    // call.
                    string method = Json.Encode(action);
                    // After percent-escaping, the payload text holds only unreserved ASCII
                    // characters and %XX sequences before it is embedded in the script. It is
                    // escaped in pieces, as the full framework refuses longer texts; a piece never
                    // ends between the two halves of a surrogate pair.
                    string text = Json.Encode(payload);
                    System.Text.StringBuilder escaped = new System.Text.StringBuilder();
                    for (int at = 0, take; at < text.Length; at += take)
                    {
                        // Pieces are at most 16384 chars. With 20000 chars the first piece is
                        // 16384, or 16383 if char 16383 is a high surrogate, so the pair stays
                        // together in the next piece.
                        take = Math.Min(16384, text.Length - at);
                        if (char.IsHighSurrogate(text[at + take - 1]) && at + take < text.Length) take--;
                        escaped.Append(Uri.EscapeDataString(text.Substring(at, take)));
                    }
                    // The escaped text is encoded once more so that it enters the script as a
                    // quoted string argument.
                    string data = Json.Encode(escaped.ToString());
                    string exe = Json.Encode(hostExecutable);
                    // The guard script checks the host executable and Illustrator version first.
                    string script = "#targetengine \"welteto-windows\"\n" + guard + "\nWelteToCheckHost(" + major + "," + exe + ");\n" +
                        "if(typeof TextReviveWindowsBuild==='undefined'||TextReviveWindowsBuild!=='2.4.8'){\n" + source + "\nvar TextReviveWindowsBuild='2.4.8';}\n" +
                        "TextRevive.dispatch(" + method + "," + data + ");";
                    // Line and paragraph separators are escaped so the script source stays valid.
                    script = script.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                    string result = null;
                    // Counts retries: up to 5 retries 300 ms apart, so at most 6 calls and about
                    // 1.5 s of waiting.
                    int attempts = 0;
                    while (true)
                    {
                        try
                        {
                            // Late-bound call; the two Type.Missing values leave DoJavaScript's
                            // optional parameters at their defaults through OptionalParamBinding.
                            result = (string)app.GetType().InvokeMember("DoJavaScript",
                                BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding, null, app,
                                new object[] { script, Type.Missing, Type.Missing });
                            break;
                        }
                        catch (TargetInvocationException ex)
                        {
                            COMException com = ex.InnerException as COMException;
                            // RPC_E_CALL_REJECTED / RPC_E_SERVERCALL_RETRYLATER: Illustrator is busy. Back off.
                            if (com != null && (com.ErrorCode == unchecked((int)0x80010001) || com.ErrorCode == unchecked((int)0x8001010A)) && attempts < 5)
                            {
                                Thread.Sleep(300);
                                attempts++;
                                continue;
                            }
                            // Other failures, or a busy error after the fifth retry, rethrow the
                            // inner COM exception rather than the reflection wrapper.
                            throw ex.InnerException ?? ex;
                        }
                    }
                    Dictionary<string, object> response = Json.Object(result);
                    // The reply must carry ok as the boolean true; otherwise its "error" text, or
                    // a default message, fails the task.
                    if (!response.ContainsKey("ok") || !(response["ok"] is bool) || (bool)response["ok"] != true)
                        throw new Exception(Json.String(response, "error") ?? "Illustrator 文档操作未完成。");
                    // A reply without data resolves to a plain new object rather than null.
                    completion.SetResult(response.ContainsKey("data") ? response["data"] : new object());
                }
                catch (Exception ex) { completion.SetException(ex); }
                finally { if (app != null && Marshal.IsComObject(app)) Marshal.ReleaseComObject(app); }
            });
            worker.IsBackground = true;
            // The COM work runs on an STA thread; as a background thread it does not keep the
            // process alive.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            return completion.Task;
        }
    }
}
