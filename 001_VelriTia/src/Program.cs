/*
 * Starts the desktop signer. Main reads the command line and either opens a viewer address for
 * each existing file and exits, or takes a machine-wide mutex so that only one instance runs. The
 * application context then starts the web server on port 443 with the routes table before it
 * builds the main form. If the server fails and the user aborts, IsInitialized stays false and
 * Main exits without running the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VelriTia.Host;
using TalleZo.Requirements;
using Microsoft.Win32;
using TalleZo;

namespace VelriTia
{
    static class Program
    {
        /// <summary>
        /// Suffix of the Global\ mutex name; the Global prefix makes the mutex visible across
        /// sessions.
        /// </summary>
        private const string appGuid = "67edade7-2d78-44aa-8e59-6017e41c6f4c";
        public static VelriTiaApplicationContext VelriTiaApplication { get; private set; }

        /// <summary>
        /// Returns the imzalayici folder under roaming application data, creating it first if it is
        /// missing.
        /// </summary>
        public static string GetAppDataPath()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "imzalayici");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            return appDataPath;
        }

        /// <summary>
        /// Reuses the GUID on the first line of appid.dat when that line parses. A missing, empty
        /// or unparsable file is overwritten with a new GUID. If the write fails, the method
        /// returns Guid.Empty without storing anything, so the next call tries again.
        /// </summary>
        public static Guid GetInstallationId()
        {
            const string fileName = "appid.dat";
            Guid? result = null;
            var appDataPath = GetAppDataPath();
            var appIdPath = Path.Combine(appDataPath, fileName);
            if (File.Exists(appIdPath) && Guid.TryParse(File.ReadLines(appIdPath).FirstOrDefault(), out Guid appId))
            {
                return appId;
            }
            try
            {
                var newGuid = Guid.NewGuid();
                File.WriteAllText(appIdPath, newGuid.ToString());
                result = newGuid;
            }
            catch
            {
                result = Guid.Empty;
            }
            return (Guid)result;
        }
        /// <summary>
        /// Treats -startup as the first argument as a Startup launch. Otherwise each argument
        /// naming an existing file is UTF-8 Base64-encoded into a viewer address, and the process
        /// exits without a server. For example, with args a.pdf and missing.pdf, where only a.pdf
        /// exists, one address is opened; args with no existing file mean a Normal launch.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            TalleZo.Licence.SetLicence("LICENCE-KEY-PLACEHOLDER");
            #region Oyunlar
            OpenReasons openReason = OpenReasons.Normal;
            if (args != null && args.Length != 0)
            {
                if (args[0] == "-startup")
                {
                    openReason = OpenReasons.Startup;
                }
                else
                {
                    var files = args.Where(x => File.Exists(x)).ToList();
                    files.ForEach(path =>
                    {
                        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
                        Process.Start("https://app.signer.example/viewer/localfile/" + encoded);
                        openReason = OpenReasons.OpenFile;
                    });
                }
            }
            if (OpenReasons.OpenFile == openReason)
            {
                return;
            }
            #endregion
            // WaitOne(0) tests the mutex without waiting. A second instance shows a message only
            // on a Normal launch and exits silently on Startup.
            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                if (!mutex.WaitOne(0, false))
                {
                    if (openReason == OpenReasons.Normal)
                    {
                        MessageBox.Show("İmzalayıcı uygulamasının bir kopyası zaten çalışıyor.");
                    }
                    return;
                }
                VelriTiaApplication = new VelriTiaApplicationContext(openReason);
                // IsInitialized is false only after Abort, and ImzalayiciForm is a MainForm
                // whenever it is true, so the cast succeeds.
                if (VelriTiaApplication.IsInitialized)
                {
                    var form = VelriTiaApplication.ImzalayiciForm as MainForm;
                    form.CheckWebServerStatus();
                    Application.Run(VelriTiaApplication);
                }
                else
                {
                    Application.Exit();
                }
            }
        }
    }

    internal class VelriTiaApplicationContext : ApplicationContext
    {
        public WebServer ws;
        public Form ImzalayiciForm { get; private set; }
        private const int firstPort = 443;
        public bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Checks ws for null first, because ws stays null when the WebServer constructor throws
        /// and the user picks Ignore.
        /// </summary>
        public bool IsWebServerRunning { get { return ws != null && ws.IsRunning; } }

        /// <summary>
        /// The server starts before any form exists. Rendering defaults are set before MainForm is
        /// created, because SetCompatibleTextRenderingDefault throws once a window exists. A
        /// Startup launch keeps the form hidden and shows a 3000 ms tray balloon.
        /// </summary>
        public VelriTiaApplicationContext(OpenReasons reason)
        {
            IsInitialized = false;
            if (!InitializeHost())
            {
                ExitThread();
                return;
            }
            RequiremenetsHandler.SetRequirements(true);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            mainForm.FormClosed += Form_FormClosed;
            if (OpenReasons.Normal == reason)
            {
                mainForm.Show();
            }
            if (reason == OpenReasons.Startup)
            {
                mainForm.notifyIcon.ShowBalloonTip(3000);
            }
            ImzalayiciForm = mainForm;
            IsInitialized = true;
        }

        /// <summary>
        /// Forces TLS 1.2 for outgoing ServicePointManager connections. On failure, Abort returns
        /// false, Retry recurses into a new attempt, and Ignore returns true, so the application
        /// continues without a running server.
        /// </summary>
        public bool InitializeHost()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            try
            {
                ws = new WebServer(firstPort, routes);
                ws.Run();
                return true;
            }
            catch (Exception ex)
            {
                var result = MessageBox.Show("İmza sunucusu başlatılamadı.\r\n\r\n" + ex.Message, "İmzalayıcı", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Error);
                if (result == DialogResult.Abort)
                    return false;
                else if (result == DialogResult.Retry)
                    return InitializeHost();
                return true;
            }
        }

        /// <summary>
        /// Closing the main form ends the whole application.
        /// </summary>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so routes is ready when
        /// InitializeHost passes it to WebServer. The empty path maps to Inspection.
        /// </summary>
        private Route[] routes = {
                new Route("", VelriTia.Host.Actions.Inspection),
                new Route("terminals", VelriTia.Host.Actions.Terminals),
                new Route("certificates", VelriTia.Host.Actions.Certificates),
                new Route("x509certificate", VelriTia.Host.Actions.X509Certificate),
                new Route("terminalsandcertificates", VelriTia.Host.Actions.TerminalsAndCertificates),
                new Route("getfiledigest", VelriTia.Host.Actions.GetFileDigest),
                new Route("getsignaturevalue", VelriTia.Host.Actions.GetSignatureValue),
                new Route("cades/sign", VelriTia.Host.Actions.Cades.Sign),
                new Route("cades/signserial", VelriTia.Host.Actions.Cades.SignSerial),
                new Route("cades/signparallel", VelriTia.Host.Actions.Cades.SignParallel),
                new Route("cades/signdigest", VelriTia.Host.Actions.Cades.SignDigest),
                new Route("pades/sign", VelriTia.Host.Actions.Pades.Sign),
                new Route("pades/signunmerged", VelriTia.Host.Actions.Pades.SignUnmerged),
                new Route("pades/bulk", VelriTia.Host.Actions.Pades.Bulk),
                new Route("pades/bulkresult", VelriTia.Host.Actions.Pades.BulkResult),
                new Route("pades/failedfiles", VelriTia.Host.Actions.Pades.BulkFailedFilesResult),
                new Route("xades/sign", VelriTia.Host.Actions.Xades.Sign),
                new Route("xades/signserial", VelriTia.Host.Actions.Xades.SignSerial),
                new Route("xades/signremote", VelriTia.Host.Actions.Xades.SignXmlRemote),
                new Route("xades/signguarantee", VelriTia.Host.Actions.Xades.SignGuarantee),
                new Route("xades/signguaranteeserial", VelriTia.Host.Actions.Xades.SignGuaranteeSerial),
                new Route("mime/createmime", VelriTia.Host.Actions.Mime.CreateMime),
                new Route("mime/createsmime", VelriTia.Host.Actions.Mime.CreateSMime),
                new Route("mime/signmime", VelriTia.Host.Actions.Mime.SignMime),
                new Route("verify/localfile", VelriTia.Host.Actions.Verify.LocalFile),
                new Route("verify/cades", VelriTia.Host.Actions.Verify.Cades),
                new Route("extract/localfile", VelriTia.Host.Actions.Extract.LocalFile),
                new Route("extract/cades", VelriTia.Host.Actions.Extract.Cades),
                new Route("filesystem/subdirectories", VelriTia.Host.Actions.FileSystem.SubDirectories),
            };
    }
}
