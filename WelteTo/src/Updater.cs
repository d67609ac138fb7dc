/*
 * Coordinates the host and a separate worker process through one folder per product under local
 * application data. There status.json records the current stage and worker.log collects worker
 * messages. Request runs in the host: it reads the status, reports a stale active stage as an
 * error, and on "start" launches a copy of the running executable in detached form. Worker runs in
 * that copy and moves through checking, downloading, verifying, ready, installing and done or
 * error. Each stage is written to status.json with the writer's pid and time, which is how Request
 * sees progress and notices a worker that died.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WelteTo
{
    // Self-update separated from the host process. The host only launches a small
    // worker (a copy of this app) and keeps working. The worker downloads the package, verifies
    // size + SHA-256, waits for the host process to exit, and then runs the package's
    // install.ps1, elevated.
    public static class Updater
    {
        /// <summary>
        /// CreateProcessW is called directly so that creation flags such as breakaway from a job
        /// can be passed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessW(string app, StringBuilder line, IntPtr pa, IntPtr ta,
            bool inherit, uint flags, IntPtr env, string dir, ref StartupInfo si, out ProcessInfo pi);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Laid out like the native STARTUPINFOW; only the size is set, and all other fields stay
        /// zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int StructSize;
            public string reserved, desktop, title;
            public int XPosition, YPosition, xSize, ySize, xChars, yChars, fill, flags;
            public short show, reserved2;
            public IntPtr reserved3, StdInputHandle, stdOut, stdErr;
        }
        /// <summary>
        /// Filled by CreateProcessW; Spawn closes both handles at once and keeps neither.
        /// </summary>
        private struct ProcessInfo
        {
            public IntPtr process, thread;
            public int pid, tid;
        }

        /// <summary>
        /// Stages during which a worker should still be running; "error" and "done" are final and
        /// absent here.
        /// </summary>
        private static readonly string[] Active = { "starting", "checking", "downloading", "verifying", "ready", "installing" };

        private static string Folder(string product)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelteTo-Update", product);
        }
        private static string StatusFile(string product) { return Path.Combine(Folder(product), "status.json"); }

        /// <summary>
        /// A missing, unreadable or non-object file gives an empty dictionary, which callers see as
        /// stage "".
        /// </summary>
        private static Dictionary<string, object> Read(string product)
        {
            try
            {
                if (!File.Exists(StatusFile(product))) return new Dictionary<string, object>();
                return Json.Object(File.ReadAllText(StatusFile(product), Encoding.UTF8)) ?? new Dictionary<string, object>();
            }
            catch (Exception) { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Seconds since the Unix epoch; Request compares these to give a fresh "starting" record
        /// 20 seconds.
        /// </summary>
        private static double Now() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        /// <summary>
        /// Replaces the whole status with the given keys plus pid and time. The "starting" record
        /// from Request carries the host's pid, while later records carry the worker's pid.
        /// </summary>
        private static void Write(string product, Dictionary<string, object> status)
        {
            Directory.CreateDirectory(Folder(product));
            status["pid"] = Process.GetCurrentProcess().Id;
            status["time"] = Now();
            // The text is written to a .tmp file first and then moved over status.json, so readers
            // see either the old or the new record.
            string temp = StatusFile(product) + ".tmp";
            File.WriteAllText(temp, Json.Encode(status), Encoding.UTF8);
            // Short retry while the status file is locked.
            for (int i = 0; i < 20; i++)
            {
                // Up to 20 attempts 50 ms apart (about 1 s) while the file is locked; if all fail,
                // the previous status stays in place.
                try { if (File.Exists(StatusFile(product))) File.Delete(StatusFile(product)); File.Move(temp, StatusFile(product)); break; }
                catch (IOException) { Thread.Sleep(50); }
            }
        }
        /// <summary>
        /// Logging failures are swallowed so that logging never aborts an update.
        /// </summary>
        private static void Log(string product, string line)
        {
            try
            {
                Directory.CreateDirectory(Folder(product));
                File.AppendAllText(Path.Combine(Folder(product), "worker.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + "\r\n", Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A pid of zero or less, or one that cannot be looked up, counts as not running.
        /// </summary>
        private static bool Alive(int pid)
        {
            if (pid <= 0) return false;
            try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (Exception) { return false; }
        }

        private static double Num(Dictionary<string, object> o, string k)
        {
            // Missing, null, string and bool values read as 0; numbers are converted with
            // invariant culture.
            object v; if (o == null || !o.TryGetValue(k, out v) || v == null || v is string || v is bool) return 0;
            return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Returns the status the host should show.
        public static object Request(string action, string product, string current, int host, string app)
        {
            Dictionary<string, object> status = Read(product);
            string stage = Json.String(status, "stage") ?? "";
            // A "starting" record stays active for 20 s by time alone. E.g. written at t=100, it
            // is active at t=115, and at t=125 it needs its pid to be alive.
            bool starting = stage == "starting" && Now() - Num(status, "time") < 20;
            bool active = Array.IndexOf(Active, stage) >= 0 && (starting || Alive((int)Num(status, "pid")));
            // A worker that vanished mid-update is reported as an error in the returned copy only;
            // the file itself is not rewritten here.
            if (!active && Array.IndexOf(Active, stage) >= 0)
            {
                status["stage"] = "error";
                status["error"] = "更新进程意外停止，请重试或点「下载页」手动更新。";
            }
            status["supported"] = true;
            status["current"] = current;
            // "status" only reports. Any action other than "status" or "start" throws.
            if (action == "status") return status;
            if (action != "start") throw new Exception("不支持的更新操作。");
            // A worker that is still running is never launched twice; its current status is
            // returned instead.
            if (active) return status;

            // Launch a detached copy of this exe as the worker.
            string self = Process.GetCurrentProcess().MainModule.FileName;
            string dir = Folder(product);
            Directory.CreateDirectory(dir);
            // The copy lives in the update folder, so the worker never runs from the files the
            // installer will replace.
            string worker = Path.Combine(dir, "updater.exe");
            // If a previous worker still holds its copy we cannot overwrite it; use a distinct name.
            try { File.Copy(self, worker, true); }
            catch (IOException) { worker = Path.Combine(dir, "updater-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe"); File.Copy(self, worker, true); }
            // The worker reads the service's address from its own config, so the settings go with it.
            if (File.Exists(self + ".config")) File.Copy(self + ".config", worker + ".config", true);
            // Written before the launch so that a poll right afterwards already sees "starting"
            // and does not start a second worker.
            Write(product, new Dictionary<string, object> { { "stage", "starting" } });
            // Worker reads args[1] to args[4] in this order: product, host pid, current version
            // and app name. Only the path and the app name are quoted, so product and current must
            // contain no spaces.
            string line = "\"" + worker + "\" --welteto-update " + product + " " + host + " " + current + " \"" + app + "\"";
            if (!Spawn(worker, line))
            {
                // A failed launch is recorded as an error, so later status polls show it, and it
                // is also thrown to the caller.
                Write(product, new Dictionary<string, object> { { "stage", "error" }, { "error", "无法启动更新进程。" } });
                throw new Exception("无法启动更新进程。");
            }
            return new Dictionary<string, object> { { "stage", "starting" }, { "supported", true } };
        }

        /// <summary>
        /// Returns true on the first combination of flags that starts the process. If the job
        /// forbids breakaway, the first attempt fails and the second one runs without that bit.
        /// </summary>
        private static bool Spawn(string exe, string line)
        {
            // DETACHED_PROCESS | CREATE_NEW_PROCESS_GROUP, first also with CREATE_BREAKAWAY_FROM_JOB,
            // so the worker survives the host.
            uint[] trials = { 0x01000000 | 0x200 | 0x08, 0x08 | 0x200 };
            foreach (uint flags in trials)
            {
                // The size field is required by the API; the struct is otherwise zeroed.
                StartupInfo si = new StartupInfo { StructSize = Marshal.SizeOf(typeof(StartupInfo)) };
                ProcessInfo pi;
                // A fresh StringBuilder on each attempt because CreateProcessW may write into the
                // command-line buffer. The worker starts in its own folder.
                if (CreateProcessW(exe, new StringBuilder(line), IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero,
                    Path.GetDirectoryName(exe), ref si, out pi))
                { CloseHandle(pi.thread); CloseHandle(pi.process); return true; }
            }
            return false;
        }

        /// <summary>
        /// args[0] is the --welteto-update flag. Returns 0 once the installer succeeds. Every
        /// failure goes through fail, which logs, writes an error status and returns 1.
        /// </summary>
        public static int Worker(string[] args)
        {
            string product = args[1];
            int host = int.Parse(args[2]);
            string current = args[3];
            string app = args.Length > 4 ? args[4] : "";
            // fail captures this variable, so errors recorded after the update info is read
            // include the offered version.
            string version = null;

            Func<string, int> fail = delegate(string msg)
            {
                Log(product, "error " + msg);
                Write(product, new Dictionary<string, object> { { "stage", "error" }, { "version", version ?? "" }, { "error", msg } });
                return 1;
            };

            try
            {
                Log(product, "start host=" + host + " current=" + current);
                Write(product, new Dictionary<string, object> { { "stage", "checking" } });
                // Adds TLS 1.2 to the enabled protocols without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // License is used here only for UpdateInfo; its file path points at "unused.json"
                // in the update folder.
                License client = new License(product, Path.Combine(Folder(product), "unused.json"));
                Dictionary<string, object> update;
                try { update = client.UpdateInfo().GetAwaiter().GetResult(); }
                catch (Exception) { return fail("连不上更新服务器，请检查网络后重试。"); }
                if (update == null) return fail("服务器上没有新版本。");

                version = Json.String(update, "version");
                // Only a strictly newer version continues; an equal or older one ends as an error
                // with an "already latest" message.
                if (License.CompareVersions(version, current) <= 0) return fail("已经是最新版本。");

                object pkg;
                update.TryGetValue("package", out pkg);
                Dictionary<string, object> package = pkg as Dictionary<string, object>;
                if (package == null) return fail("这个版本暂时没有自动更新包，请点「下载页」手动更新。");
                string url = Json.String(package, "url");
                string sha = (Json.String(package, "sha256") ?? "").ToLowerInvariant();
                long size = (long)Num(package, "size");
                // A package needs an https URL, a 64-character SHA-256 hex string and a size from
                // 1 byte to 600 MiB (629145600 bytes); anything else sends the user to the manual
                // download page.
                if (url == null || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    sha.Length != 64 || size <= 0 || size > 600 * 1024 * 1024)
                    return fail("这个版本暂时没有自动更新包，请点「下载页」手动更新。");

                string dir = Folder(product);
                string target = Path.Combine(dir, "package.zip");
                string dest = Path.Combine(dir, "staged");

                Write(product, new Dictionary<string, object> { { "stage", "downloading" }, { "version", version }, { "done", 0 }, { "total", size } });
                // A part count outside 1 to 64 falls back to 1. With 3 parts the files url.001,
                // url.002 and url.003 are appended in order; a single part uses url itself.
                int parts = (int)Num(package, "parts");
                if (parts < 1 || parts > 64) parts = 1;
                try
                {
                    using (FileStream stream = File.Create(target))
                    {
                        byte[] buffer = new byte[65536];
                        // done runs across all parts, so the size limit applies to the
                        // concatenated total.
                        long done = 0;
                        int read;
                        DateTime progress = DateTime.Now;
                        for (int i = 1; i <= parts; i++)
                        {
                            string at = parts == 1 ? url : url + "." + i.ToString("000");
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(at);
                            request.Timeout = 30000;
                            request.ReadWriteTimeout = 60000;
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            using (Stream input = response.GetResponseStream())
                            {
                                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    stream.Write(buffer, 0, read);
                                    done += read;
                                    // Stops as soon as the data exceeds the declared size rather
                                    // than reading on to the end.
                                    if (done > size) throw new IOException("下载的安装包比预期大。");
                                    // Progress is written at most about every 400 ms, so the
                                    // status file is not rewritten for each 64 KiB buffer.
                                    if ((DateTime.Now - progress).TotalMilliseconds > 400)
                                    {
                                        progress = DateTime.Now;
                                        Write(product, new Dictionary<string, object> { { "stage", "downloading" }, { "version", version }, { "done", done }, { "total", size } });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { Log(product, "download " + e.Message); return fail("下载中断，请检查网络后重试。"); }

                Write(product, new Dictionary<string, object> { { "stage", "verifying" }, { "version", version } });
                string actual;
                using (SHA256 hash = SHA256.Create())
                using (FileStream stream = File.OpenRead(target))
                {
                    byte[] digest = hash.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder();
                    // Lowercase hex, matching the expected hash, which was lowercased when read.
                    foreach (byte x in digest) builder.Append(x.ToString("x2"));
                    actual = builder.ToString();
                }
                // Both checks must pass: a short download fails on length even before the hash is
                // compared, and the file is then deleted.
                if (new FileInfo(target).Length != size || actual != sha)
                {
                    try { File.Delete(target); } catch (Exception) { }
                    return fail("安装包校验不通过（可能下载不完整或被篡改），没有安装。请重试或点「下载页」。");
                }

                // An earlier staged tree is removed first, because ExtractToDirectory fails when a
                // file already exists.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                try { ZipFile.ExtractToDirectory(target, dest); }
                catch (Exception) { return fail("安装包解压失败。"); }
                string installer = null;
                // Takes the first install.ps1 that GetFiles returns anywhere in the extracted
                // tree.
                foreach (string candidate in Directory.GetFiles(dest, "install.ps1", SearchOption.AllDirectories))
                { installer = candidate; break; }
                if (installer == null) return fail("安装包里没有安装程序，没有安装。");

                Write(product, new Dictionary<string, object> { { "stage", "ready" }, { "version", version } });
                Log(product, "ready, waiting for host");

                // Wait for the host process to exit so its files are no longer in use.
                while (Alive(host)) Thread.Sleep(1000);
                // A further pause after the host exits, before the installer touches its files.
                Thread.Sleep(1500);
                Log(product, "host gone");

                Write(product, new Dictionary<string, object> { { "stage", "installing" }, { "version", version } });
                // UseShellExecute with the "runas" verb asks for elevation. The script receives
                // -Quiet, -NoElevate and -Answer y and runs hidden from its own folder.
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + installer + "\" -Quiet -NoElevate -Answer y")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(installer)
                };
                int code;
                // Blocks until the installer ends; a declined elevation prompt arrives as the
                // Win32Exception below.
                try { using (Process p = Process.Start(info)) { p.WaitForExit(); code = p.ExitCode; } }
                catch (System.ComponentModel.Win32Exception e)
                {
                    Log(product, "elevate " + e.NativeErrorCode);
                    return fail("没有获得管理员权限，未安装。下次打开" + app + "可以再点「立即更新」，或点「下载页」手动更新。");
                }
                Log(product, "installer exit " + code);
                // A nonzero exit code is reported as an error, and the message says the earlier
                // version was kept.
                if (code != 0) return fail("安装程序没有完成（代码 " + code + "），已保留原来的版本。可点「下载页」手动更新。");

                // Cleanup of the package and staged tree is best-effort and does not change the
                // result.
                try { File.Delete(target); Directory.Delete(dest, true); } catch (Exception) { }
                // The final record keeps the previous version under "from".
                Write(product, new Dictionary<string, object> { { "stage", "done" }, { "version", version }, { "from", current } });
                return 0;
            }
            catch (Exception e)
            {
                // The full exception is logged, while the status shows only its message.
                Log(product, "crash " + e);
                return fail("自动更新出错：" + e.Message);
            }
        }
    }
}
