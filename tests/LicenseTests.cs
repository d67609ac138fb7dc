/*
 * Exercises License and Updater against a LicenseServer started once on port 47811. That server is
 * shared by every test in the class and serves update packages from one temp folder. Licence calls
 * come back refused, and the client must keep its licence unusable. Update checks compare numeric
 * versions of the packages placed in that folder. The last test fakes a status file from an update
 * worker whose process has already exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Stubs;
using Xunit;

namespace WelteTo.Tests
{
    public class LicenseTests
    {
        // The stand-in runs where the tests' App.config points the program's "server" setting.
        static readonly string Packages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welteto-updates-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Lazy starts the server on first use only, and the same instance is reused for the life
        /// of the test run; it is never disposed.
        /// </summary>
        static readonly Lazy<LicenseServer> Server = new Lazy<LicenseServer>(() => { var s = new LicenseServer(47811, Packages); s.Start(); return s; });

        /// <summary>
        /// Reading Server.Value starts the server before any request. The client's licence file
        /// sits in the packages folder, named after the product.
        /// </summary>
        static License Client(string product)
        {
            Assert.NotNull(Server.Value);
            return new License(product, Path.Combine(Packages, product + ".json"));
        }

        [Fact]
        public async System.Threading.Tasks.Task TrialAndActivationAreRefusedAndTheLicenceStaysUnusable()
        {
            License license = Client("welteto-cdr");
            Dictionary<string, object> trial = await license.StartTrial();
            // The server's refusal reason reaches the caller unchanged as the error member.
            Assert.Equal(LicenseServer.Refusal, trial["error"]);
            Dictionary<string, object> activation = await license.Activate("ABCD-1234");
            Assert.Equal(LicenseServer.Refusal, activation["error"]);
            Assert.False(license.Usable());
            Assert.Equal("none", Json.String(license.Status(), "state"));
            // A blank key is refused with an exception rather than an error dictionary.
            await Assert.ThrowsAsync<Exception>(() => license.Activate("  "));
        }

        [Fact]
        public async System.Threading.Tasks.Task TheUpdateCheckReportsANewerPackageAndNoneWhenThereIsNone()
        {
            // Package 1.1.0 is older than the current 1.1.7, so no newer version is reported. A
            // product with no packages gets null update info from the server's 404.
            File.WriteAllText(Path.Combine(Packages, "update-a-1.1.0.zip"), "old");
            var older = (Dictionary<string, object>)await Client("update-a").CheckUpdate("1.1.7");
            Assert.False((bool)older["newer"]);
            Assert.Null(await Client("update-none").UpdateInfo());

            byte[] package = { 1, 2, 3, 4, 5 };
            // 1.10.0 must win over 1.2.0 and 1.1.7. The server orders by System.Version, so 10 >
            // 2; a plain string order would pick 1.2.0.
            File.WriteAllBytes(Path.Combine(Packages, "update-a-1.10.0.zip"), package);
            File.WriteAllText(Path.Combine(Packages, "update-a-1.2.0.zip"), "middle");
            var newer = (Dictionary<string, object>)await Client("update-a").CheckUpdate("1.1.7");
            Assert.True((bool)newer["newer"]);
            Assert.Equal("1.10.0", newer["latest"]);
            var info = (Dictionary<string, object>)(await Client("update-a").UpdateInfo())["package"];
            // The size and the lowercase hex SHA-256 describe the 5-byte package itself.
            Assert.Equal(5, Json.Number(info, "size"));
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant(), Json.String(info, "sha256"));
        }

        [Fact]
        public void AnUpdateWorkerThatIsGoneIsReportedAsAnError()
        {
            string product = "welteto-test-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteTo-Update", product);
            Directory.CreateDirectory(folder);
            int gone;
            // Starting a short process and waiting for it to exit yields the id of a process that
            // is no longer running.
            using (Process exited = Process.Start(new ProcessStartInfo("mono", "--version") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                exited.StandardOutput.ReadToEnd(); exited.WaitForExit(); gone = exited.Id;
            }
            // The status file claims an active download by that exited process.
            File.WriteAllText(Path.Combine(folder, "status.json"), Json.Encode(new { stage = "downloading", pid = gone, time = 0 }));
            // Status reports the dead worker as an error stage and still includes the current
            // version passed in; stop is refused for it.
            var status = (Dictionary<string, object>)Updater.Request("status", product, "1.1.7", 1, "CorelDRAW");
            Assert.Equal("error", status["stage"]);
            Assert.Equal("1.1.7", status["current"]);
            Assert.Throws<Exception>(() => Updater.Request("stop", product, "1.1.7", 1, "CorelDRAW"));
            Directory.Delete(folder, true);
        }
    }
}
