/*
 * Talks over HTTP to a licence and update service at a configured base address. Each licence
 * action goes through Call. It posts JSON with the product, a hashed machine id and the version.
 * Then, under the lock, it updates the in-memory grant and the refusal reason and rewrites the
 * state file. Usable and Status read that grant, and RefreshIfDue, Deactivate and Status read the
 * state file. Update checks fetch the service's description of the newest version, compare dotted
 * versions and remember the page that OpenUpdate then opens.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace WelteTo
{
    // The licence and update service's client. Only the service grants: a grant lives in this
    // process until the expiry the service gave. The state file keeps the service's token and the
    // last state for display, never a grant.
    public sealed class License
    {
        private readonly string product, statePath;
        private readonly object gate = new object();
        /// <summary>
        /// The last answer that granted; null until one arrives and after a deactivate or a refused
        /// refresh.
        /// </summary>
        private Dictionary<string, object> grant;
        private string reason, updatePage;
        /// <summary>
        /// MinValue makes the first RefreshIfDue due at once.
        /// </summary>
        private DateTime checkedAt = DateTime.MinValue;

        public License(string product, string statePath)
        {
            this.product = product;
            this.statePath = statePath;
        }

        // The service's address is the appSettings value "server"; none is shipped.
        private static string Server()
        {
            string server = ConfigurationManager.AppSettings["server"];
            if (string.IsNullOrEmpty(server)) throw new Exception("未配置授权服务地址。");
            // Trailing slashes are trimmed so the paths appended later join with a single slash.
            return server.TrimEnd('/');
        }

        private static string Machine()
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).Replace("-", "").Substring(0, 32);
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, the same scale as the service's "expires".
        /// </summary>
        private static double Now() { return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        private static double Expires(Dictionary<string, object> answer)
        {
            // A missing or non-numeric expiry, or a null grant, counts as 0, which is always past.
            try { return Json.Number(answer, "expires"); } catch (FormatException) { return 0; }
        }

        private Dictionary<string, object> Saved()
        {
            // A missing, unreadable or unparsable file gives an empty state.
            try { return Json.Object(File.ReadAllText(statePath, Encoding.UTF8)) ?? new Dictionary<string, object>(); }
            catch (Exception) { return new Dictionary<string, object>(); }
        }

        private void Save(Dictionary<string, object> state)
        {
            // Only IO and access errors are swallowed here, so a failed write leaves the previous
            // file in place.
            try { Directory.CreateDirectory(Path.GetDirectoryName(statePath)); File.WriteAllText(statePath, Json.Encode(state), Encoding.UTF8); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public bool Usable()
        {
            lock (gate)
            {
                string state = Json.String(grant, "state");
                // A null grant has no state and so is never usable.
                return (state == "trial" || state == "active") && Expires(grant) > Now();
            }
        }

        public Dictionary<string, object> Status()
        {
            lock (gate)
            {
                // The grant's state comes first. Without a grant, the saved file can only make the
                // state "expired"; anything else there shows as "none".
                string state = Json.String(grant, "state") ?? (Json.String(Saved(), "state") == "expired" ? "expired" : "none");
                // Monitor locks are reentrant, so Usable can take gate again here.
                if ((state == "trial" || state == "active") && !Usable()) state = "expired";
                var status = new Dictionary<string, object> { { "product", product }, { "state", state }, { "machine", Machine() } };
                // The expiry is reported for any grant, even a lapsed one.
                if (grant != null) status["expires"] = Expires(grant);
                if (reason != null) status["reason"] = reason;
                return status;
            }
        }

        // Asks the service again at most every six hours, and only with a token it handed out.
        public void RefreshIfDue()
        {
            string token = Json.String(Saved(), "token");
            if (token == null || (DateTime.UtcNow - checkedAt).TotalHours < 6) return;
            // The time is stamped before the call, so a failed attempt also waits six hours.
            checkedAt = DateTime.UtcNow;
            // Wait returns false after 20 seconds without cancelling the call; a fault arrives as
            // an AggregateException and is only logged.
            try { Call("refresh", new Dictionary<string, object> { { "token", token } }).Wait(20000); }
            catch (Exception e) { Program.Log("license-refresh " + e.Message); }
        }

        public Task<Dictionary<string, object>> StartTrial() { return Call("trial", new Dictionary<string, object>()); }

        public Task<Dictionary<string, object>> Activate(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) throw new Exception("请输入激活码。");
            return Call("activate", new Dictionary<string, object> { { "code", code.Trim() } });
        }

        public Task<Dictionary<string, object>> Deactivate()
        {
            // Without a saved token the request carries a null token and the service decides.
            return Call("deactivate", new Dictionary<string, object> { { "token", Json.String(Saved(), "token") } });
        }

        // What comes back is the status, with the service's reason as "error" when it refused.
        private async Task<Dictionary<string, object>> Call(string action, Dictionary<string, object> body)
        {
            // These keys are written into the caller's dictionary, overwriting any of the same
            // name.
            body["product"] = product;
            body["machine"] = Machine();
            body["version"] = Program.Version;
            string url = Server() + "/license/" + action;
            // Not back onto the caller's thread: RefreshIfDue waits for this on the UI thread.
            Dictionary<string, object> answer = Json.Object(await Task.Run(() => Send("POST", url, Json.Encode(body))).ConfigureAwait(false));
            // An empty body, a 404, or a body that is not a JSON object all end here.
            if (answer == null) throw new Exception("授权服务没有有效回复。");
            // Only a JSON true grants; "true", 1 or a missing "ok" count as refusal.
            bool granted = Equals(answer.ContainsKey("ok") ? answer["ok"] : null, true);
            lock (gate)
            {
                Dictionary<string, object> saved = Saved();
                reason = granted ? null : Json.String(answer, "reason") ?? "授权服务拒绝了这个请求。";
                // A granted deactivate drops the grant and the token. Any other grant keeps the
                // old token when the answer has none. A refused refresh drops the grant but keeps
                // the token. A refused trial, activation or deactivation changes only the reason.
                if (granted && action == "deactivate") { grant = null; saved.Remove("token"); saved["state"] = "none"; }
                else if (granted) { grant = answer; saved["token"] = Json.String(answer, "token") ?? Json.String(saved, "token"); saved["state"] = Json.String(answer, "state"); }
                else if (action == "refresh") { grant = null; saved["state"] = Json.String(answer, "state") == "expired" ? "expired" : "none"; }
                Save(saved);
            }
            // Status takes the lock itself; it shows the state after this call unless another call
            // finishes in between.
            Dictionary<string, object> status = Status();
            if (!granted) status["error"] = reason;
            return status;
        }

        // The body of the answer, also of one with an error status; null when the service has
        // nothing there (404).
        private static string Send(string method, string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // The 15-second limit applies to opening the request stream and to getting the
            // response.
            request.Timeout = 15000;
            request.ContentType = "application/json; charset=utf-8";
            try
            {
                // GET requests pass a null body and send none.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    using (Stream output = request.GetRequestStream()) output.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                // No response means the service was not reached at all, for example a DNS failure,
                // a refused connection or a timeout.
                if (response == null) throw new Exception("连不上授权服务，请检查网络后重试。");
                // Error statuses other than 404 still return their body, so Call can read the
                // service's "ok" and "reason".
                using (response) return response.StatusCode == HttpStatusCode.NotFound ? null : Read(response);
            }
        }

        private static string Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        // The service's description of the newest version: {version, page, package: {url, sha256,
        // size, parts}}, or null when it has none.
        public async Task<Dictionary<string, object>> UpdateInfo()
        {
            string url = Server() + "/update/" + product;
            Dictionary<string, object> info = Json.Object(await Task.Run(() => Send("GET", url, null)).ConfigureAwait(false));
            // A description without a version string, a 404 or an unreadable body gives null.
            return Json.String(info, "version") == null ? null : info;
        }

        public async Task<object> CheckUpdate(string current)
        {
            Dictionary<string, object> info = await UpdateInfo();
            string latest = Json.String(info, "version");
            // Info is null only when latest is null; newer is then false, and the package test
            // below is never reached.
            bool newer = latest != null && CompareVersions(latest, current) > 0;
            // The page is stored only for a newer version; otherwise the one from an earlier check
            // remains. It may be null, and OpenUpdate then falls back to the download path.
            if (newer) updatePage = Json.String(info, "page");
            // Automatic is true only when a newer version comes with a "package" object.
            return new Dictionary<string, object> { { "current", current }, { "latest", latest ?? current }, { "newer", newer }, { "automatic", newer && info.ContainsKey("package") && info["package"] is Dictionary<string, object> } };
        }

        public bool OpenUpdate() { return Open(() => updatePage ?? Server() + "/download/" + product); }
        public static bool OpenShop() { return Open(() => Server() + "/shop"); }
        public static bool OpenWebsite() { return Open(() => Server() + "/"); }

        /// <summary>
        /// The address is built inside the try, so a missing server setting is logged and gives
        /// false instead of throwing.
        /// </summary>
        private static bool Open(Func<string> address)
        {
            try { Process.Start(new ProcessStartInfo(address()) { UseShellExecute = true }); return true; }
            catch (Exception e) { Program.Log("open " + e.Message); return false; }
        }

        // Orders dotted versions part by part as numbers; a missing part counts as 0.
        public static int CompareVersions(string a, string b)
        {
            // "1.10" is newer than "1.9" because 10 > 9. "1.2" equals "1.2.0", and a part like
            // "2b" that is not a whole number counts as 0.
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p, q;
                if (i >= x.Length || !int.TryParse(x[i], out p)) p = 0;
                if (i >= y.Length || !int.TryParse(y[i], out q)) q = 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }
    }
}
