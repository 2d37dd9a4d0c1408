/*
 * Checks a server for newer versions of the Amouzesh application and of this updater. It replaces
 * the updater itself when a newer one's hash matches, and downloads and launches the application's
 * update. btnCheckForUpdate_Click fetches VerInfo.txt into txtContent and compares versions. It
 * must run before btnGetUpdate_Click, because the download's completion handler checks the file
 * against the hash held in txtContent. The field wc carries the asynchronous application download,
 * and its progress and completion handlers drive the progress bar and log. Every file is named by
 * a relative path, so it is read from and written to the current working directory.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace updater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The shared WebClient's events are subscribed once here, so every later download through
        /// wc reports to the same two handlers.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            wc.DownloadProgressChanged += wc_DownloadProgressChanged;
            wc.DownloadFileCompleted += Wc_DownloadFileCompleted;
        }
        /// <summary>
        /// Lines of VerInfo.txt as used below: index 0 is the server application version, 1 the
        /// hash of the application update, 2 the server updater version and 3 the hash of the new
        /// updater.
        /// </summary>
        private String[] txtContent;
        private WebClient wc = new WebClient();
        private void btnExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Starts the download without blocking the UI. btnGetUpdate stays disabled until a failure
        /// path in the completion or progress handler enables it again.
        /// </summary>
        private void btnGetUpdate_Click(object sender, EventArgs e)
        { 
            btnGetUpdate.Enabled = false;
            pbUpdate.Value = 0;
            pbUpdate.Visible = true;

            // These ServicePointManager settings are process-wide, so they apply to every later
            // request, not only this one.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            wc.DownloadFileAsync(new Uri(ConfigurationManager.AppSettings["UpdateUrl"] + "Release.exe"),"Amouzesh_Update.exe");

        }

        /// <summary>
        /// A failed or cancelled download re-enables the button. A hash mismatch only logs a
        /// message and leaves the downloaded file on disk.
        /// </summary>
        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                btnGetUpdate.Enabled = true;
                txtLog.AppendText("\r\nدانلود فایل با مشکل مواجه شد.\r\nلطفاً مجدداً تلاش نمایید.");
                return;
            }

            txtLog.AppendText("\r\n\r\nآپدیت دانلود شد.\r\n در حال بررسی صحت فایل .... \r\nلطفاً تا اتمام عملیات منتظر بمانید.");
            
            if (txtContent[1] == Get_File_Hash("Amouzesh_Update.exe"))
            {
                // The bar's Maximum is 110 while ProgressPercentage reaches at most 100, so the
                // bar fills completely only here, after the hash matches.
                pbUpdate.Value = pbUpdate.Maximum;
                txtLog.AppendText("\r\nصحت فایل تایید شد.\r\n انجام بروز رسانی ...");
                UpdateApp();
            }
            else
            {
                txtLog.AppendText("\r\nفایل دانلود شده نامعتبر است.\r\nمجددا تلاش نمایید..\r\n");
            }
        }

        /// <summary>
        /// Asks every running process named Amouzesh to close its main window and waits, with no
        /// time limit and on the UI thread, for each one to exit. Only then does it launch the
        /// downloaded file.
        /// </summary>
        private void UpdateApp()
        {
            foreach (var process in Process.GetProcessesByName("Amouzesh"))
            {
                process.CloseMainWindow();
                process.WaitForExit();
            }

            Process.Start("Amouzesh_Update.exe");
        }

        /// <summary>
        /// BitConverter gives text like "0A-1F-..." for the 20-byte SHA-1 digest. Removing the
        /// dashes leaves 40 uppercase hex characters, which are also written to the log.
        /// </summary>
        private string Get_File_Hash(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                var sha = new SHA1Managed();
                var checksum = BitConverter.ToString(sha.ComputeHash(stream));
                checksum = checksum.Replace("-", "");
                txtLog.AppendText("\r\n\r\nهش فایل :\r\n" + checksum + "\r\n");
                return checksum;

            }
        }
        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // While the client is busy, the percentage is copied to the bar. A progress event with
            // no download in flight resets the UI and cancels instead.
            if (wc.IsBusy)
            {
                pbUpdate.Value = e.ProgressPercentage;
                return;
            }

            btnGetUpdate.Enabled = true;
            pbUpdate.Visible = false;
            wc.CancelAsync();
            txtLog.AppendText("\r\nدانلود فایل با مشکل مواجه شد.\r\nلطفاً مجدداً تلاش نمایید.");
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            
        }

        private void btnCheckForUpdate_Click(object sender, EventArgs e)
        {
            txtLog.Text = "";
            pbUpdate.Value = 0;
            
            string serverVersion = "";
            string serverUpdaterVersion = "";
            string installedUpdaterVersion = "";
            string installedVersion = "";
            
            txtLog.Text += "دریافت اطلاعات از اینترنت\r\n";

            WebClient myWebClient = new WebClient();

            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // On a WebException any earlier VerInfo.txt is deleted, so the check below rejects the
            // result instead of reading stale data.
            try
            {
                myWebClient.DownloadFile(ConfigurationManager.AppSettings["UpdateUrl"] + "AmUp", "VerInfo.txt");
            }
            catch (WebException)
            {
                File.Delete("VerInfo.txt");
            }

            FileInfo fi = new FileInfo("VerInfo.txt");
            if(!fi.Exists || !(fi.Length > 0))
            {
                txtLog.AppendText("\r\nاطلاعات دریافتی معتبر نیست.\r\nلطفاً مجددا تلاش نمایید.");
                return;
            }

            txtLog.AppendText("بررسی اطلاعات دریافتی و تطبیق با نسخه جاری ...\r\n");

            txtContent = File.ReadAllLines("VerInfo.txt");
            serverVersion = txtContent[0];
            serverUpdaterVersion = txtContent[2];

            
            // new Version below throws if either file version string is null or malformed.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo("Amouzesh.exe");
            installedUpdaterVersion = FileVersionInfo.GetVersionInfo("updater.exe").FileVersion;
            installedVersion = fvi.FileVersion;

            txtLog.Text += "نسخه نرم\u200Cافزار فعلی : " + installedVersion + "\r\n";
            txtLog.Text += "نسخه نرم\u200Cافزار سرور : " + serverVersion + "\r\n";
            
            Version installedVer = new Version(installedVersion);
            Version serverVer = new Version(serverVersion);
            Version serverUpdaterVer = new Version(serverUpdaterVersion);
            Version installedUpdaterVer = new Version(installedUpdaterVersion);

            if (installedUpdaterVer.CompareTo(serverUpdaterVer) < 0)
            {
                WebClient wcupdater = new WebClient();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                txtLog.AppendText("\r\nبرای نرم افزار آپدیت نسخه جدیدی منتشر شده است. این نسخه دانلود و جایگزین خواهد شد.\r\n");
                try
                {
                    wcupdater.DownloadFile(ConfigurationManager.AppSettings["UpdateUrl"] + "updater.exe", "NewUpdater");
                }
                catch (WebException)
                {
                    txtLog.AppendText("\r\nدانلود فایل با مشکل مواجه شد.\r\n");
                }
                // A failed download may leave no NewUpdater, so existence is tested before
                // hashing. A file whose hash does not match is deleted.
                if (File.Exists("NewUpdater") && txtContent[3] == Get_File_Hash("NewUpdater"))
                {
                    if (File.Exists("Updater.old"))
                    {
                        File.Delete("Updater.old");
                    }

                    // File.Move throws if the target exists, which is why any earlier Updater.old
                    // is removed first. The running updater.exe is renamed, the new copy takes its
                    // name, and Application.Restart launches it.
                    File.Move("updater.exe", "Updater.old");
                    File.Copy("NewUpdater", "updater.exe");

                    this.Hide();
                    Application.Restart();
                } else
                {
                    File.Delete("NewUpdater");
                }
            }

            // The application check runs only after the updater check, and only when the updater
            // did not restart.
            if (installedVer.CompareTo(serverVer) < 0)
            {
                
                txtLog.AppendText("\r\nنسخه جدیدتری از نرم\u200Cافزار منتشر شده است.\r\n می\u200Cتوانید آنرا نصب نمایید ...\r\n");
                btnGetUpdate.Enabled = true;
                    
                // An earlier download whose hash still matches is installed without downloading
                // again. Otherwise the file is deleted and the user must download it anew.
                if (File.Exists("Amouzesh_Update.exe"))
                {
                    txtLog.AppendText("\r\nیک نسخه از فایل آپدیت روی سیستم شما موجود می باشد\r\nبررسی صحت فایل موجود ...");
                    if (txtContent[1] == Get_File_Hash("Amouzesh_Update.exe"))
                    {
                        txtLog.AppendText("\r\nفایل آپدیت دانلود شده معتبر است.\r\nلطفاً تا پایان بروزرسانی منتظر بمانید.");
                        btnGetUpdate.Enabled = false;
                        UpdateApp();
                    }
                    else
                    {
                        txtLog.AppendText("\r\nفایل دانلود شده معتبر نیست.\r\nلطفاً جهت دانلود از اینترنت اقدام نمایید.");
                        // Forces a collection and waits for pending finalizers before the file is
                        // deleted.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        File.Delete("Amouzesh_Update.exe");
                        btnGetUpdate.Enabled = true;
                    }

                } else
                {
                    txtLog.AppendText("\r\nلطفاً جهت دانلود از اینترنت اقدام نمایید.");
                    btnGetUpdate.Enabled = true;
                }

            } else
            {
                // Reached when the installed version is equal to or newer than the server's.
                txtLog.AppendText("نسخه در حال استفاده به روز می باشد.\r\nنیازی به آپدیت نرم افزار وجود ندارد.");
            }



        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            
        }
    }
}
