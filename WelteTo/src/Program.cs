/*
 * Launches a panel attached to a running CorelDRAW process. Main finds the CorelDRW.exe process,
 * either from the command line or as the newest one in this session, and checks its executable
 * path. A named mutex allows one panel per process. Extract unpacks the embedded payload zip into
 * a folder named after its hash, and Tidy removes older asset folders. An AssemblyResolve hook
 * loads WebView2 from that folder, and Run matches DPI awareness to the dock window before running
 * Panel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace WelteTo {
    static class Program {
        public const string Version = "1.1.7";
        [DllImport("user32.dll", SetLastError=true)]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);
        [DllImport("user32.dll")]
        static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")]
        static extern IntPtr GetParent(IntPtr window);
        public static string Home { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteTo-CDR"); } }
        /// <summary>
        /// Once the log passes 262144 bytes (256 KiB) it is deleted and started fresh. IO and
        /// access errors are swallowed so logging cannot break the caller.
        /// </summary>
        public static void Log(string line) { try { string home=Home; Directory.CreateDirectory(home); string path=Path.Combine(home,"panel.log"); if(File.Exists(path)&&new FileInfo(path).Length>262144) File.Delete(path); File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+" "+Version+" "+line+"\r\n"); } catch(IOException) { } catch(UnauthorizedAccessException) { } }
        [STAThread]
        static void Main(string[] args) {
            // Update mode is checked first and exits with the worker's result, skipping logging,
            // the exception hooks and the parent checks.
            if (args.Length >= 4 && args[0] == "--welteto-update") { Environment.Exit(Updater.Worker(args)); return; }
            Log("start " + string.Join(" ", args));
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log("ui-exception " + (e.Exception == null ? null : e.Exception.ToString())); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log("fatal " + (e.ExceptionObject == null ? null : e.ExceptionObject.ToString())); };
            try {
                int parentId; string parentPath; IntPtr dock = IntPtr.Zero;
                if (args.Length == 0) {
                    // Processes whose properties cannot be read are dropped by the catch. The
                    // newest by start time is chosen.
                    var parents = Process.GetProcessesByName("CorelDRW")
                        .Where(delegate(Process x){ try { return x.SessionId == Process.GetCurrentProcess().SessionId && x.MainWindowHandle != IntPtr.Zero; } catch(Exception) { return false; } })
                        .OrderByDescending(delegate(Process x){ return x.StartTime; }).ToList();
                    if (parents.Count == 0) throw new Exception("请先打开 CorelDRAW，再打开字醒。");
                    parentId = parents[0].Id; parentPath = parents[0].MainModule.FileName;
                } else {
                    // Only exactly 4 or 6 arguments are accepted: --parent id --host path,
                    // optionally followed by --dock handle.
                    if (! (args.Length == 4 && args[0] == "--parent" && args[2] == "--host") && ! (args.Length == 6 && args[0] == "--parent" && args[2] == "--host" && args[4] == "--dock")) throw new Exception("请从 CorelDRAW 打开字醒。");
                    parentId = int.Parse(args[1]);
                    if (args.Length == 6) dock = new IntPtr(long.Parse(args[5]));
                    parentPath = Path.GetFullPath(args[3]);
                }
                string actual = Process.GetProcessById(parentId).MainModule.FileName;
                // Both tests ignore case. With no arguments the path came from the same process,
                // so only the file-name test can fail.
                if (!string.Equals(actual, parentPath, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(parentPath).Equals("CorelDRW.exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("CorelDRAW 启动信息无效。");
                // The mutex is named per parent id. A second launch for the same process logs and
                // returns, while the first launch holds the mutex until Run returns.
                bool owner; using (Mutex gate=new Mutex(true, "Local\\WelteToCDR-"+parentId, out owner)) { if(!owner) { Log("already-running"); return; } string resources=Extract();
                    // This handler must be attached before Run is called. Other assembly names
                    // return null and fall through to normal loading.
                    AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs eventArgs) {
                        string name=new System.Reflection.AssemblyName(eventArgs.Name).Name;
                        if (name=="Microsoft.Web.WebView2.Core"||name=="Microsoft.Web.WebView2.WinForms") return System.Reflection.Assembly.LoadFrom(Path.Combine(resources, name+".dll"));
                        return null;
                    };
                    Run(resources, parentPath, parentId, dock);
                }
            } catch(Exception e) { Log("main-error " + (e == null ? null : e.ToString())); MessageBox.Show(e.Message,"字醒",MessageBoxButtons.OK,MessageBoxIcon.Error); }
        }
        static string Extract() {
            string root=Path.Combine(Home, Version); Directory.CreateDirectory(root);
            using(Stream input=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WelteTo.Payload")) {
                string stamp;
                // The folder stamp is the first 16 hex digits of the payload's SHA-256, so a
                // changed payload gets a new folder. Hashing reads the stream to its end, which is
                // why Position is reset before each Unpack.
                using(SHA256 sha=SHA256.Create()) stamp=BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").Substring(0,16);
                string dir=Path.Combine(root,"assets-"+stamp);
                // Concurrent launches can share one folder. The code makes up to 40 tries, 250 ms
                // apart (about 10 s); a finished folder is reused, and an IOException causes a
                // wait before the next try.
                for(int i=0;i<40;i++) { if(Unpacked(dir,stamp)) { Tidy(root,dir); return dir; } try { input.Position=0; Unpack(input,dir); File.WriteAllText(Path.Combine(dir,".done"),stamp); Tidy(root,dir); return dir; } catch(IOException e) { Log("extract-busy " + e.Message); Thread.Sleep(250); } }
                // If the folder stays busy, the payload is unpacked into a copy suffixed with this
                // process id. Tidy is not run on this path.
                string alternate=Path.Combine(root,"assets-"+stamp+"-"+Process.GetCurrentProcess().Id);
                input.Position=0;
                Unpack(input,alternate);
                File.WriteAllText(Path.Combine(alternate,".done"),stamp);
                return alternate;
            }
        }
        /// <summary>
        /// The .done marker is written only after Unpack succeeds, so a half-written folder never
        /// matches the stamp.
        /// </summary>
        static bool Unpacked(string root,string stamp) { try { string marker=Path.Combine(root,".done"); return File.Exists(marker) && File.ReadAllText(marker)==stamp; } catch(IOException) { return false; } }
        static void Unpack(Stream stream,string root) {
            Directory.CreateDirectory(root);
            // leaveOpen is true so the payload stream survives for the next attempt.
            using(ZipArchive archive=new ZipArchive(stream, ZipArchiveMode.Read, true)) foreach(ZipArchiveEntry item in archive.Entries) {
                string target=Path.GetFullPath(Path.Combine(root, item.FullName));
                // The trailing separator keeps a sibling such as root2 from passing the prefix
                // test.
                if(!target.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("插件包路径无效。");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using(Stream from=item.Open()) using(FileStream to=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)) from.CopyTo(to);
            }
        }
        static void Tidy(string home,string keep) {
            foreach(string directory in Directory.GetDirectories(home,"assets*")) {
                if(string.Equals(directory,keep,StringComparison.OrdinalIgnoreCase) || directory.EndsWith(".trash",StringComparison.OrdinalIgnoreCase)) continue;
                // Renaming works as an in-use test: a folder with locked files fails the move and
                // is kept.
                string target=directory+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".trash";
                try { Directory.Move(directory,target); } catch(IOException) { continue; } catch(UnauthorizedAccessException) { continue; }
                try { Directory.Delete(target,true); } catch(IOException) { } catch(UnauthorizedAccessException) { }
            }
            // Deletion is retried for every .trash folder, including ones left by earlier runs.
            foreach(string directory in Directory.GetDirectories(home,"*.trash")) {
                try { Directory.Delete(directory,true); } catch(IOException) { } catch(UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// NoInlining keeps Run compiled on its own, so the types it uses are resolved only when
        /// Run is called, after the AssemblyResolve handler exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Run(string resources, string host, int parent, IntPtr dock) {
            if (dock != IntPtr.Zero) {
                try {
                    // Container awareness 2 (per-monitor) maps to context -4 (per-monitor v2), 1
                    // (system) maps to -2, and anything else maps to -1 (unaware), so the panel
                    // scales like the window it docks into.
                    int awareness=GetAwarenessFromDpiAwarenessContext(GetWindowDpiAwarenessContext(dock));
                    bool prepared=SetProcessDpiAwarenessContext(awareness==2?new IntPtr(-4):awareness==1?new IntPtr(-2):new IntPtr(-1));
                    Log("dpi container="+awareness+" set="+prepared+" error="+Marshal.GetLastWin32Error());
                } catch(EntryPointNotFoundException) { Log("dpi unsupported"); }
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Panel panel=new Panel(resources,host,parent,dock); if(panel.Docked) { IntPtr handle=panel.Handle; Log("docked handle="+handle+" parent="+GetParent(handle)+" container="+dock); } Application.Run(panel); }
    }

}
