// Stand-in for the maker's licence and update service, which can't be had here. It listens on
// loopback only. Every licence call (trial, activate, refresh, deactivate) is refused with a
// reason. Update information is worked out from the packages in its folder, named
// <product>-<version>.zip: the newest one, its size and SHA-256; none when the folder holds none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        public const string Refusal = "授权服务替身不发放任何授权。";
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix, folder;

        public LicenseServer(int port, string folder)
        {
            prefix = "http://127.0.0.1:" + port + "/";
            this.folder = folder;
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            using (var server = new LicenseServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("licence and update stand-in on " + server.prefix + " serving " + Path.GetFullPath(args[1]));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    try { Handle(context); } catch (Exception) { context.Response.Abort(); }
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length == 2 && parts[0] == "license")
            {
                Reply(context, 403, new Dictionary<string, object> { { "ok", false }, { "state", "none" }, { "reason", Refusal } });
                return;
            }
            if (parts.Length == 2 && parts[0] == "update")
            {
                FileInfo newest = Newest(parts[1]);
                if (newest == null) { Reply(context, 404, new Dictionary<string, object>()); return; }
                string hash;
                using (SHA256 sha = SHA256.Create()) using (Stream input = newest.OpenRead())
                    hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                Reply(context, 200, new Dictionary<string, object>
                {
                    { "version", Version(parts[1], newest).ToString() }, { "page", prefix + "files/" },
                    { "package", new Dictionary<string, object> { { "url", prefix + "files/" + newest.Name }, { "sha256", hash }, { "size", newest.Length }, { "parts", 1 } } }
                });
                return;
            }
            string file = parts.Length == 2 && parts[0] == "files" ? Path.Combine(folder, Path.GetFileName(parts[1])) : null;
            if (file == null || !File.Exists(file)) { Reply(context, 404, new Dictionary<string, object>()); return; }
            byte[] data = File.ReadAllBytes(file);
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private FileInfo Newest(string product)
        {
            if (!Directory.Exists(folder)) return null;
            return new DirectoryInfo(folder).GetFiles(product + "-*.zip").Where(f => Version(product, f) != null)
                .OrderByDescending(f => Version(product, f)).FirstOrDefault();
        }

        private static Version Version(string product, FileInfo file)
        {
            Version version;
            return System.Version.TryParse(Path.GetFileNameWithoutExtension(file.Name).Substring(product.Length + 1), out version) ? version : null;
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        public void Dispose() { listener.Close(); }
    }
}
