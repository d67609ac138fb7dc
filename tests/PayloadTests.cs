/*
 * Calls the program's private static extraction step through reflection and checks that it writes
 * the page, script and WebView2 libraries into a folder, stamps that folder, and returns the same
 * folder when called again.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace WelteTo.Tests
{
    public class PayloadTests
    {
        [Fact]
        public void ExtractUnpacksThePageAndTheWebView2FilesWithItsStamp()
        {
            // Extract is non-public, so it is found through the assembly holding Json and invoked
            // with no instance or arguments.
            MethodInfo extract = typeof(Json).Assembly.GetType("WelteTo.Program").GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
            string folder = (string)extract.Invoke(null, null);
            Assert.True(File.Exists(Path.Combine(folder, "web", "index.html")));
            Assert.True(File.Exists(Path.Combine(folder, "web", "app.js")));
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                Assert.True(File.Exists(Path.Combine(folder, name)), name);
            Assert.EndsWith(File.ReadAllText(Path.Combine(folder, ".done")), Path.GetFileName(folder));
            Assert.Equal(folder, (string)extract.Invoke(null, null));
        }
    }
}
