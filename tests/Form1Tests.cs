/*
 * Drives Form1 end to end through its buttons against a local HTTP server that serves files from
 * one shared temp host folder. The static constructor hosts a copy of the release and starts a
 * background listener thread once for the whole class. Each test then gets a fresh working folder
 * holding updater.exe and Amouzesh.exe, plus a shown form. Tests rewrite the hosted AmUp file,
 * Release.exe or updater.exe, press buttons, and then check the log text, the button states and
 * the files left in the folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using updater;
using Xunit;

namespace tests
{
    // Each test runs in its own folder (updater.exe, Amouzesh.exe) against an HttpListener serving HostDir.
    public class Form1Tests : IDisposable
    {
        static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// HostDir is shared by every test in the class, so each test writes its own AmUp before
        /// pressing a button.
        /// </summary>
        static readonly string HostDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// These are the bytes of the built Amouzesh.exe; tests host them as Release.exe and
        /// compare downloads and hashes against them.
        /// </summary>
        static readonly byte[] Release = File.ReadAllBytes(Path.Combine(Build, "Amouzesh.exe"));
        static readonly HttpListener Listener = new HttpListener();
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so this form is created before the
        /// current directory moves to the test folder.
        /// </summary>
        private readonly Form1 form = new Form1();

        static Form1Tests()
        {
            File.WriteAllBytes(Path.Combine(HostDir, "Release.exe"), Release);
            Listener.Prefixes.Add(ConfigurationManager.AppSettings["UpdateUrl"]);
            Listener.Start();
            // The thread is a background thread so its endless serve loop does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Serve()
        {
            while (true)
            {
                var context = Listener.GetContext();
                // The URL path without its leading slash names a file in HostDir; for example, a
                // request for /AmUp reads HostDir/AmUp.
                var path = Path.Combine(HostDir, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // A missing file gets a 404 with an empty body, which tests use to make a
                    // check or a download fail.
                    context.Response.StatusCode = 404;
                }
                // Close sends the response in both branches, so every request is answered.
                context.Response.Close();
            }
        }

        public Form1Tests()
        {
            // The copies below and every relative path the tests use resolve against this per-test
            // folder, so this step must come first.
            Directory.SetCurrentDirectory(folder);
            File.Copy(Path.Combine(Build, "updater.exe"), "updater.exe");
            File.Copy(Path.Combine(Build, "Amouzesh.exe"), "Amouzesh.exe");
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            // The recursive delete also removes anything the form wrote into the folder, such as
            // Amouzesh_Update.exe or Updater.old.
            Directory.Delete(folder, true);
        }

        static string Hash(byte[] bytes)
        {
            // The hash is uppercase hex SHA-1 with no separators: BitConverter gives pairs like
            // "0A-1B", and removing the dashes leaves "0A1B".
            return BitConverter.ToString(new SHA1Managed().ComputeHash(bytes)).Replace("-", "");
        }

        static void Host(params string[] amUp)
        {
            // Each value goes on its own line; Host() with no arguments leaves an empty AmUp file.
            File.WriteAllLines(Path.Combine(HostDir, "AmUp"), amUp);
        }

        private string Log
        {
            get { return form.Controls["txtLog"].Text; }
        }

        /// <summary>
        /// PerformClick runs the click handler synchronously, so an exception it throws reaches the
        /// caller, which the updater-replacement test relies on.
        /// </summary>
        private void Press(string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        // Async download results arrive through the message loop.
        private void PumpUntilLogHas(string text)
        {
            // Polls every 10 ms for up to 10 seconds while DoEvents delivers queued completions;
            // the Assert afterwards turns a timeout into a failure.
            for (var watch = Stopwatch.StartNew(); !Log.Contains(text) && watch.ElapsedMilliseconds < 10000; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            Assert.Contains(text, Log);
        }

        // A started exe runs shortly as "mono <file>": watch the running processes for it.
        static bool Runs(string file)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(1))
            {
                // /proc also holds entries that are not processes, and processes can end at any
                // moment, so read failures are ignored and the scan repeats for up to 5 seconds.
                foreach (var process in Directory.GetDirectories("/proc"))
                {
                    try
                    {
                        if (File.ReadAllText(process + "/cmdline").Contains(file))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // the process ended meanwhile
                    }
                }
            }
            return false;
        }

        [Fact]
        public void StartShowsCheckEnabledAndGetUpdateDisabled()
        {
            Assert.True(form.Controls["btnCheckForUpdate"].Enabled);
            Assert.False(form.Controls["btnGetUpdate"].Enabled);
            Assert.False(form.Controls["pbUpdate"].Visible);
        }

        [Fact]
        public void CheckComparesInstalledVersionWithHost()
        {
            // An empty AmUp here and a missing one at the end must both give the same message.
            Host();
            Press("btnCheckForUpdate");
            Assert.Contains("اطلاعات دریافتی معتبر نیست", Log);

            Host("1.0.0.0", Hash(Release), "1.0.0.0");
            Press("btnCheckForUpdate");
            Assert.Contains("نسخه در حال استفاده به روز می باشد", Log);
            Assert.False(form.Controls["btnGetUpdate"].Enabled);

            Host("1.2.0.0", Hash(Release), "1.0.0.0");
            Press("btnCheckForUpdate");
            Assert.Contains("1.0.0.0", Log);
            Assert.Contains("1.2.0.0", Log);
            Assert.True(form.Controls["btnGetUpdate"].Enabled);

            File.Delete(Path.Combine(HostDir, "AmUp"));
            Press("btnCheckForUpdate");
            Assert.Contains("اطلاعات دریافتی معتبر نیست", Log);
        }

        [Fact]
        public void GetUpdateDownloadsChecksAndStartsRelease()
        {
            Host("1.2.0.0", Hash(Release), "1.0.0.0");
            Press("btnCheckForUpdate");
            // Deleting Release.exe after the check makes the download hit a 404, while Get Update
            // is already enabled.
            File.Delete(Path.Combine(HostDir, "Release.exe"));
            Press("btnGetUpdate");
            PumpUntilLogHas("دانلود فایل با مشکل مواجه شد");

            File.WriteAllBytes(Path.Combine(HostDir, "Release.exe"), Release);
            // The watcher starts before the click because the started program may exit before a
            // later scan could see it.
            var started = Task.Run(() => Runs("Amouzesh_Update.exe"));
            Press("btnGetUpdate");
            PumpUntilLogHas("صحت فایل تایید شد");
            Assert.Equal(Release, File.ReadAllBytes("Amouzesh_Update.exe"));
            var progress = (ProgressBar)form.Controls["pbUpdate"];
            Assert.Equal(progress.Maximum, progress.Value);
            Assert.True(started.Result);
        }

        [Fact]
        public void SecondTryAfterInvalidDownloadReportsOnce()
        {
            const string invalid = "فایل دانلود شده نامعتبر است";
            // This hash line never matches, so every download fails verification.
            Host("1.2.0.0", "NOT THE HASH", "1.0.0.0");
            Press("btnCheckForUpdate");
            Press("btnGetUpdate");
            PumpUntilLogHas(invalid);
            Press("btnCheckForUpdate");
            Press("btnGetUpdate");
            PumpUntilLogHas(invalid);
            // Splitting on the message gives two pieces only when the message occurs exactly once
            // in the final log.
            Assert.Equal(2, Log.Split(new[] { invalid }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void CheckReplacesUpdaterOnlyWithValidNewerOne()
        {
            var installed = File.ReadAllBytes("updater.exe");
            var newer = Encoding.ASCII.GetBytes("newer updater");
            // The third and fourth lines describe a newer updater; with no updater.exe hosted yet,
            // fetching it fails.
            Host("1.0.0.0", Hash(Release), "1.1.0.0", "NOT THE HASH");
            Press("btnCheckForUpdate");
            Assert.Contains("دانلود فایل با مشکل مواجه شد", Log);

            File.WriteAllBytes(Path.Combine(HostDir, "updater.exe"), newer);
            Press("btnCheckForUpdate");
            // A hosted updater whose hash does not match leaves no NewUpdater file and leaves the
            // installed updater.exe unchanged.
            Assert.False(File.Exists("NewUpdater"));
            Assert.Equal(installed, File.ReadAllBytes("updater.exe"));

            Host("1.0.0.0", Hash(Release), "1.1.0.0", Hash(newer));
            // The test host has no entry assembly to restart.
            Assert.Throws<NotSupportedException>(() => Press("btnCheckForUpdate"));
            // With the matching hash, the new bytes replace updater.exe and the previous bytes are
            // kept as Updater.old.
            Assert.Equal(newer, File.ReadAllBytes("updater.exe"));
            Assert.Equal(installed, File.ReadAllBytes("Updater.old"));
        }

        [Fact]
        public void CheckInstallsOnlyValidEarlierDownload()
        {
            Host("1.2.0.0", Hash(Release), "1.0.0.0");
            // An earlier download that fails verification is deleted and Get Update stays enabled.
            File.WriteAllText("Amouzesh_Update.exe", "not the release");
            Press("btnCheckForUpdate");
            Assert.Contains("فایل دانلود شده معتبر نیست", Log);
            Assert.False(File.Exists("Amouzesh_Update.exe"));
            Assert.True(form.Controls["btnGetUpdate"].Enabled);

            File.WriteAllBytes("Amouzesh_Update.exe", Release);
            // Once the earlier download holds the release bytes, the check starts it without
            // downloading and disables Get Update.
            var started = Task.Run(() => Runs("Amouzesh_Update.exe"));
            Press("btnCheckForUpdate");
            Assert.Contains("فایل آپدیت دانلود شده معتبر است", Log);
            Assert.True(started.Result);
            Assert.False(form.Controls["btnGetUpdate"].Enabled);
        }

        [Fact]
        public void ExitClosesTheForm()
        {
            Press("btnExit");
            Assert.True(form.IsDisposed);
        }
    }
}
