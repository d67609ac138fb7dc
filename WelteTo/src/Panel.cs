/*
 * Runs a WebView2 panel for a CorelDRAW host process and passes messages between its local web
 * page and native handlers. The panel is either a standalone form or a borderless child window
 * inside a given container window. The page is served from the resources web folder under a
 * virtual https host, and outside navigations, popups, permissions and requests are refused.
 * Receive sends page messages to licensing, update, document-host, image and font-matching
 * handlers and answers each one through Deliver. Temporary capture folders are tracked per session
 * and removed by Clean. Timers close the panel when the host process exits or the container window
 * disappears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelteTo {
internal sealed class Panel:Form {
    /// <summary>
    /// hostProcess is the parent process id. It is polled for exit, names the WebView2 user data
    /// folder and is passed to the updater.
    /// </summary>
    private readonly string resources;private readonly int hostProcess;
    private readonly License license=new License("welteto-cdr",Path.Combine(Program.Home,"license.json"));
    private readonly FontMatcher matcher;private readonly CdrHost host;
    /// <summary>
    /// works maps a session name ("overlay" or "restore") to the temporary folder holding that
    /// session's capture.
    /// </summary>
    private readonly WebView2 web=new WebView2();private readonly Dictionary<string,string> works=new Dictionary<string,string>();
    /// <summary>
    /// lifetime checks the host process every 1.5 seconds. follow re-fits the panel to its
    /// container every 250 ms and is only started in docked mode.
    /// </summary>
    private readonly System.Windows.Forms.Timer lifetime=new System.Windows.Forms.Timer{Interval=1500},follow=new System.Windows.Forms.Timer{Interval=250};
    /// <summary>
    /// busy marks a running exclusive operation. closing is set at FormClosed and stops Deliver.
    /// started keeps docked startup from running twice.
    /// </summary>
    private bool busy,closing,started;
    private IntPtr dock;
    private string lastSize;
    const long WS_CHILD=0x40000000,WS_POPUP=0x80000000,WS_CLIPCHILDREN=0x2000000,WS_CLIPSIBLINGS=0x4000000,WS_CAPTION=0xc00000,WS_THICKFRAME=0x40000;
    [DllImport("user32.dll")]private static extern bool IsWindow(IntPtr window);[DllImport("user32.dll")]private static extern bool GetClientRect(IntPtr window,out RECT rect);
    [DllImport("user32.dll")]private static extern bool MoveWindow(IntPtr window,int x,int y,int width,int height,bool repaint);
    [StructLayout(LayoutKind.Sequential)]private struct RECT{public int Left,Top,Right,Bottom;}
    public Panel(string resources,string hostPath,int parentPid,IntPtr dockWindow){
        // A container handle is kept only if it is still a live window; otherwise the panel runs
        // standalone.
        this.resources=resources;this.hostProcess=parentPid;dock=dockWindow!=IntPtr.Zero&&IsWindow(dockWindow)?dockWindow:IntPtr.Zero;
        this.host=new CdrHost(hostPath,parentPid);matcher=new FontMatcher(null);
        Text="字醒 · CorelDRAW 版";ClientSize=new Size(400,720);MinimumSize=new Size(360,500);StartPosition=FormStartPosition.CenterScreen;ShowInTaskbar=true;
        web.Dock=DockStyle.Fill;Controls.Add(web);
        // Only the standalone panel initializes here. A docked panel starts from OnHandleCreated
        // instead.
        Shown+=async delegate{if(dock!=IntPtr.Zero)return;try{await Initialize();}catch(Exception ex){MessageBox.Show("面板无法启动："+ex.Message+"\n请安装 Microsoft Edge WebView2 Runtime。","字醒");Close();}};
        // GetProcessById throws ArgumentException when no process has that id, which is treated
        // the same as an exited host.
        lifetime.Tick+=delegate{bool gone;try{using(Process p=Process.GetProcessById(hostProcess))gone=p.HasExited;}catch(ArgumentException){gone=true;}if(gone){Program.Log("coreldraw-exited");Quit();}};
        lifetime.Start();
        if(dock!=IntPtr.Zero){
            // Docked mode makes the form a non-top-level, borderless window at the container's
            // origin, so Follow can size it to the container.
            TopLevel=false;FormBorderStyle=FormBorderStyle.None;MinimumSize=Size.Empty;Location=Point.Empty;
            follow.Tick+=delegate{Follow();};
        }
        // If a Receive call still holds busy, temporary files are left alone here; that call's
        // finally block runs Clean once it sees closing.
        FormClosed+=delegate{closing=true;lifetime.Stop();follow.Stop();web.Dispose();if(!busy)Clean();if(dock!=IntPtr.Zero)Application.ExitThread();};
    }
    public bool Docked{get{return dock!=IntPtr.Zero;}}
    private void Quit(){
        try{Close();
        }catch(Exception ex){Program.Log("quit "+ex.GetType().Name);}
        if(dock!=IntPtr.Zero)Application.ExitThread();
    }

    /// <summary>
    /// When docked, the window is created as a child of the container. Child and clipping styles
    /// are added, popup, caption and sizing-frame styles are removed, and the extended-style bits
    /// in the mask are cleared. Standalone parameters are returned unchanged.
    /// </summary>
    protected override CreateParams CreateParams{get{
        CreateParams p=base.CreateParams;
        if(dock!=IntPtr.Zero){
            p.Parent=dock;
            p.Style=(int)((p.Style|WS_CHILD|WS_CLIPCHILDREN|WS_CLIPSIBLINGS)&~(WS_POPUP|WS_CAPTION|WS_THICKFRAME));
            p.ExStyle&=~0x00040080;
        }
        return p;
    }}
    protected override void OnHandleCreated(EventArgs e){
        base.OnHandleCreated(e);
        // Follow runs once before WebView2 exists so the child window is sized and shown first.
        if(dock==IntPtr.Zero||started)return;started=true;Follow();follow.Start();
        // BeginInvoke defers setup until handle creation has finished. On failure the docked panel
        // logs and shows the error but does not close itself, unlike the standalone path.
        BeginInvoke(new Action(async()=>{Program.Log("visible="+Visible+" bounds="+Bounds);try{
            await Initialize();Program.Log("webview-ready");}
        catch(Exception ex){Program.Log("webview-error "+ex);MessageBox.Show("面板无法启动："+ex.Message+"\n请安装 Microsoft Edge WebView2 Runtime。","字醒");}
        }));
    }
    private void Follow(){
        // A destroyed container ends the panel. An unreadable client rectangle just skips this
        // tick.
        if(dock==IntPtr.Zero)return;if(!IsWindow(dock)){Program.Log("container-gone");Quit();return;}RECT r;if(!GetClientRect(dock,out r))return;
        int width=r.Right-r.Left,height=r.Bottom-r.Top;
        // The size is logged only when it changes, so a steady 400x720 container writes one line.
        string size=width+"x"+height;if(size!=lastSize){lastSize=size;Program.Log("container "+size);}
        // The window is moved only when the container has a positive area and the bounds differ,
        // so a 0x0 container leaves the panel as it was.
        if(width>0&&height>0&&(Left!=0||Top!=0||Width!=width||Height!=height))MoveWindow(Handle,0,0,width,height,true);
        if(!Visible)Visible=true;
    }
    private async Task Initialize(){
        CoreWebView2Environment.SetLoaderDllFolderPath(resources);
        // Each host process id gets its own user data folder, so panels for different CorelDRAW
        // processes do not share one profile folder.
        string userData=Path.Combine(Program.Home,"WebView2",hostProcess.ToString());
        var env=await CoreWebView2Environment.CreateAsync(null,userData);
        await web.EnsureCoreWebView2Async(env);
        web.CoreWebView2.SetVirtualHostNameToFolderMapping("welteto.local",Path.Combine(resources,"web"),CoreWebView2HostResourceAccessKind.DenyCors);
        web.CoreWebView2.Settings.AreDevToolsEnabled=false;web.CoreWebView2.Settings.IsStatusBarEnabled=false;
        web.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
        // Only absolute https URLs on welteto.local may be navigated to; anything else, including
        // relative or malformed URIs, is cancelled.
        web.CoreWebView2.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){Uri u;if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!="welteto.local")e.Cancel=true;};
        web.CoreWebView2.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
        web.CoreWebView2.PermissionRequested+=delegate(object sender,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;};
        // Every request passes through the handler below. welteto.local, data: URIs and blobs from
        // the local origin go through; all others get an empty 403 response.
        web.CoreWebView2.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);
        web.CoreWebView2.WebResourceRequested+=delegate(object sender,CoreWebView2WebResourceRequestedEventArgs e){
                Uri u;if(Uri.TryCreate(e.Request.Uri,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.Host=="welteto.local")return;
                if(e.Request.Uri.StartsWith("data:")||e.Request.Uri.StartsWith("blob:https://welteto.local/"))return;
                e.Response=env.CreateWebResourceResponse(new MemoryStream(),403,"Blocked","");
        };
        // Messages whose source is not the local page are ignored.
        web.CoreWebView2.WebMessageReceived+=async delegate(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(!e.Source.StartsWith("https://welteto.local/",StringComparison.Ordinal))return;await Receive(e.WebMessageAsJson);};
        web.CoreWebView2.Navigate("https://welteto.local/index.html");
    }
    /// <summary>
    /// A null session cleans every session, while a name cleans only that one. Keys are copied
    /// first because entries are removed during the loop. An entry is dropped even if its folder
    /// could not be deleted.
    /// </summary>
    private void Clean(string session=null){
        foreach(string key in new List<string>(works.Keys)){
            if(session!=null&&key!=session)continue;
            try{Directory.Delete(works[key],true);}catch(IOException){}catch(UnauthorizedAccessException){}
            works.Remove(key);
        }
        // With a null session the pattern becomes "*.png" and clears every published copy;
        // "overlay" gives "overlay*.png".
        try{string folder=Path.Combine(resources,"web","__work");if(Directory.Exists(folder))foreach(string file in Directory.GetFiles(folder,session+"*.png")){try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}}}
        catch(IOException){}
    }
    /// <summary>
    /// The JSON is Base64-encoded so it can sit inside a single-quoted script literal without
    /// escaping. BeginInvoke is needed because match progress arrives from a thread-pool thread.
    /// </summary>
    private void Deliver(object value){
        if(closing||IsDisposed)return;
        string json=Json.Encode(value);
        string encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        BeginInvoke(new Action(delegate{if(!closing)web.CoreWebView2.ExecuteScriptAsync("window.__weltetoDeliver('"+encoded+"')");}));
    }
    /// <summary>
    /// Writes a readable summary of one match to match.log. The result is round-tripped through
    /// Json so anonymous objects become plain dictionaries that can be indexed.
    /// </summary>
    private static void MatchLog(Dictionary<string,object> request,object result,TimeSpan elapsed){
        try{
            var dict=Json.Object(Json.Encode(result));
            object[] lines=Json.Array(request,"lines");
            var sb=new StringBuilder();
            // brief formats at most the first five candidates as "name|family score", with the
            // score given to three decimals in invariant culture.
            Func<object,string> brief=delegate(object v){
                return string.Join("  ",System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)v),5),delegate(object o){
                    var d=(Dictionary<string,object>)o;return Json.String(d,"name")+"|"+Json.String(d,"family")+" "+Convert.ToDouble(d["score"]).ToString("0.000",System.Globalization.CultureInfo.InvariantCulture);}));
            };
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" "+Program.Version+" fonts="+dict["resolved"]+"/"+dict["requested"]+" seconds="+elapsed.TotalSeconds.ToString("0.0")+(request.ContainsKey("photo")?" photo":""));
            foreach(Dictionary<string,object> row in Json.Array(dict,"lines")){
                // A result index past the request's lines shows empty text instead of throwing.
                int index=Convert.ToInt32(row["index"]);string line=index<lines.Length?Json.String((Dictionary<string,object>)lines[index],"text"):"";
                sb.AppendLine(" ["+index+"] "+line+" compared="+row["count"]);
                sb.AppendLine("   "+brief(row["candidates"]));
                object parts;
                if(row.TryGetValue("segments",out parts)&&parts!=null)
                {
                    foreach(Dictionary<string,object> part in (System.Collections.IEnumerable)parts)
                    {
                        object main,mainScore;
                        part.TryGetValue("currentFontOnly",out main);part.TryGetValue("scoreWithCurrentFont",out mainScore);
                        // A segment is tagged "main" when currentFontOnly is true, and its
                        // similarity to the current font is shown only when present.
                        sb.AppendLine("   part "+Json.String(part,"script")+(Equals(main,true)?" main":"")+" \""+Json.String(part,"text")+"\""+(mainScore!=null?" mainSimilarity="+Convert.ToDouble(mainScore).ToString("0.000",System.Globalization.CultureInfo.InvariantCulture):"")+": "+brief(part["choices"]));
                    }
                }
            }
            string dir=Program.Home;Directory.CreateDirectory(dir);string path=Path.Combine(dir,"match.log");
            // Once the log passes 512 KB it is deleted and restarted with this entry.
            if(File.Exists(path)&&new FileInfo(path).Length>512*1024)File.Delete(path);
            File.AppendAllText(path,sb.ToString(),Encoding.UTF8);
        }catch(Exception ex){Program.Log("match-log "+ex.Message);}
    }
    /// <summary>
    /// Messages without an id or a dictionary payload are dropped without a reply. Every other
    /// message gets one final reply carrying its id, with ok true or false. A match request may
    /// send "progress" replies before that.
    /// </summary>
    private async Task Receive(string raw){
        string id=null;bool ownsBusy=false;
        try{
            var message=Json.Object(raw);id=Json.String(message,"id");string method=Json.String(message,"method");object param;
            if(id==null||!message.TryGetValue("payload",out param)||!(param is Dictionary<string,object>))return;
            var p=(Dictionary<string,object>)param;
            // Shop, website, update-ping and update requests are answered before the busy check,
            // so they still work while an exclusive operation runs.
            if(method=="shop"||method=="website"){Deliver(new{id=id,ok=true,result=new Dictionary<string,object>{{"opened",method=="shop"?License.OpenShop():License.OpenWebsite()}}});return;}
            object hosted;
            if(method=="host"&&Json.String(p,"action")=="ping"&&p.TryGetValue("payload",out hosted)&&hosted is Dictionary<string,object>&&Json.String((Dictionary<string,object>)hosted,"weltetoUpdate")!=null){
                Deliver(new{id=id,ok=true,result=Updater.Request(Json.String((Dictionary<string,object>)hosted,"weltetoUpdate"),"welteto-cdr",Program.Version,hostProcess,"CorelDRAW")});return;
            }
            if(method=="update"){
                string action=Json.String(p,"action");object result=action=="check"?(await license.CheckUpdate(Program.Version)):(action=="open"?(object)new Dictionary<string,object>{{"opened",license.OpenUpdate()}}:null);
                if(result==null)throw new Exception("不支持的更新操作。");Deliver(new{id=id,ok=true,result=result});return;
            }
            // A second exclusive request is rejected while one runs. ownsBusy makes sure the
            // rejected call does not clear the flag in finally.
            if(busy)throw new Exception("请等待当前操作完成。");
            busy=true;ownsBusy=true;
            object result2;
            // "overlay" is kept; any other value, including a missing one, becomes "restore".
            string session=Json.String(p,"session")=="overlay"?"overlay":"restore",work;
            // && binds tighter than ||, so the action list applies only to host. Image, match and
            // document-changing host actions need a usable license, while ping, fonts, license and
            // cleanup do not.
            if(method=="image"||method=="match"||method=="host"&&Array.IndexOf(new[]{"capture","rebuild","mergeText","splitText"},Json.String(p,"action"))>=0){
                if(!license.Usable())throw new Exception(Json.String(license.Status(),"state")=="expired"?"免费试用已结束，请在面板顶部输入激活码。":"请先在面板顶部开始免费试用或输入激活码。");
            }
            if(method=="license"){
                string action=Json.String(p,"action");
                if(action=="status"){license.RefreshIfDue();result2=license.Status();}
                else if(action=="trial")result2=await license.StartTrial();
                else if(action=="activate")result2=await license.Activate(Json.String(p,"code"));
                else if(action=="deactivate")result2=await license.Deactivate();
                else throw new Exception("不支持的授权操作。");
            }else if(method=="cleanup"){Clean(p.TryGetValue("all",out hosted)&&Equals(hosted,true)?null:session);result2=new object();}
            else if(method=="host"){
                string action=Json.String(p,"action");
                if(Array.IndexOf(new[]{"ping","fonts","capture","rebuild","mergeText","splitText"},action)<0)throw new Exception("文档操作无效。");
                if(!p.TryGetValue("payload",out hosted)||!(hosted is Dictionary<string,object>))throw new Exception("操作参数无效。");
                var hostPayload=(Dictionary<string,object>)hosted;
                // A capture discards the session's previous folder, creates a new GUID-named temp
                // folder and tells the host the mode and where to write selection.png.
                if(action=="capture"){Clean(session);work=Path.Combine(Path.GetTempPath(),"welteto-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);works[session]=work;hostPayload["mode"]=session;hostPayload["path"]=Path.Combine(work,"selection.png");}
                var hostStarted=DateTime.Now;
                string json=Json.Encode(hostPayload);
                // Payloads longer than 400 characters are cut to 400 plus an ellipsis in the log.
                Program.Log("host-start "+action+" "+(json.Length>400?json.Substring(0,400)+"…":json));
                try{result2=await host.Execute(action,hostPayload);}
                catch(Exception ex){Program.Log("host-error "+action+" "+(int)(DateTime.Now-hostStarted).TotalMilliseconds+"ms "+ex.Message);throw;}
                Program.Log("host-end "+action+" "+(int)(DateTime.Now-hostStarted).TotalMilliseconds+"ms");
                // The standalone panel brings itself to the front after actions that change the
                // document.
                if(dock==IntPtr.Zero&&(action=="capture"||action=="rebuild"||action=="mergeText"||action=="splitText"))Activate();
            }else if(method=="image"){
                // An image request needs an earlier capture for the same session whose file still
                // exists.
                if(!works.TryGetValue(session,out work)||!File.Exists(Path.Combine(work,"selection.png")))throw new Exception("识别记录已失效。");
                string folder=Path.Combine(resources,"web","__work");Directory.CreateDirectory(folder);
                foreach(string file in Directory.GetFiles(folder,session+"-*.png"))try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}
                // The capture is copied into the served folder so the page can load it over the
                // virtual host. The tick-based name gives a new URL each time, and the session's
                // older copies are deleted first.
                string name=session+"-"+DateTime.Now.Ticks+".png";File.Copy(Path.Combine(work,"selection.png"),Path.Combine(folder,name),true);
                result2=new{src="https://welteto.local/__work/"+name};
            }else if(method=="match"){
                if(!works.TryGetValue(session,out work))throw new Exception("识别记录已失效。");string image=Path.Combine(work,"selection.png");
                var t0=DateTime.Now;Program.Log("match-start lines="+Json.Array(p,"lines").Length);
                // Matching runs off the UI thread. Progress values are sent under the same id with
                // ok set to "progress".
                result2=await Task.Run(()=>(object)matcher.Match(image,p,delegate(object value){Deliver(new{id=id,ok="progress",result=value});}));
                Program.Log("match-end "+(int)(DateTime.Now-t0).TotalSeconds+"s");
                MatchLog(p,result2,DateTime.Now-t0);
            }else throw new Exception("不支持的原生操作。");
            // The final reply. An exception anywhere above instead sends ok=false with its
            // message, as long as the id was read.
            Deliver(new{id=id,ok=true,result=result2});
        }catch(Exception ex){if(id!=null)Deliver(new{id=id,ok=false,error=ex.Message});}
        finally{if(ownsBusy)busy=false;if(closing)Clean();}
    }
}
}
