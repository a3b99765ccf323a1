/*
 * Installs the app for the current user by downloading a zip archive, extracting it into a folder
 * under local application data, adding desktop and Start menu shortcuts and launching the
 * extracted executable. A small fixed dialog shows progress while the work runs on a background
 * thread. That thread reports back through SetStatus and Fail, which both marshal onto the UI
 * thread. The steps run in a fixed order: download, stop running copies, wipe the old folder,
 * extract, verify, create shortcuts, launch, close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal class SetupForm : Form
{
    private const string ZipUrl  = "https://downloads.example/app/releases/windows/latest.zip";
    private const string AppName = "Art-Analytics";
    private const string ExeName = "aa.exe";
    private const string DirName = "ArtAnalytics";

    private readonly ProgressBar _bar;
    private readonly Label       _status;
    /// <summary>
    /// Both paths are assigned in Run on the worker thread before any step that reads them.
    /// </summary>
    private string _installDir;
    private string _zipPath;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }

    /// <summary>
    /// Only builds the dialog; installation starts later, from the Shown event, so the window is
    /// visible before work begins.
    /// </summary>
    private SetupForm()
    {
        Text            = "Установка Art-Analytics";
        Width           = 470;
        Height          = 190;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;

        _status = new Label { Left = 22, Top = 24, Width = 420, Height = 40, Text = "Подготовка…" };
        _bar    = new ProgressBar { Left = 22, Top = 74, Width = 420, Height = 26, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
        Controls.Add(_status);
        Controls.Add(_bar);

        Shown += OnShown;
    }

    /// <summary>
    /// Callable from any thread, including WebClient progress callbacks, because it re-posts itself
    /// to the UI thread. A negative percent switches to marquee. Higher values are capped, so 130
    /// shows as 100.
    /// </summary>
    private void SetStatus(string text, int percent)
    {
        if (InvokeRequired) { BeginInvoke((Action)(() => SetStatus(text, percent))); return; }
        _status.Text = text;
        if (percent >= 0)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Min(100, percent);
        }
        else
        {
            _bar.Style = ProgressBarStyle.Marquee;
        }
    }

    /// <summary>
    /// Runs on the background thread; any exception from any step ends here and is reported through
    /// Fail instead of crashing the process.
    /// </summary>
    private void Run()
    {
        try
        {
            // Set before the first request so the download can negotiate TLS 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;
            // If the system proxy cannot be read, the error is swallowed and the download goes
            // ahead with the default proxy settings.
            try
            {
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                if (WebRequest.DefaultWebProxy != null)
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            catch { }

            _installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                DirName);
            _zipPath = Path.Combine(Path.GetTempPath(), "aa_setup_dl.zip");

            // 1) скачать
            SetStatus("Загрузка приложения…", 0);
            Download();

            // 2) распаковать
            SetStatus("Установка…", -1);
            // Running copies are stopped first so their files are not locked during the delete. If
            // the delete still fails, extraction with -Force overwrites what remains.
            KillRunning();
            if (Directory.Exists(_installDir))
            {
                try { Directory.Delete(_installDir, true); } catch { }
            }
            Directory.CreateDirectory(_installDir);
            ExtractZip(_zipPath, _installDir);
            try { File.Delete(_zipPath); } catch { }

            var exe = Path.Combine(_installDir, ExeName);
            // Checked after extraction so an archive without the executable fails before any
            // shortcut points at a missing file.
            if (!File.Exists(exe))
                throw new Exception("В архиве не найден " + ExeName);

            // 3) ярлыки и запуск
            SetStatus("Создание ярлыков…", 100);
            CreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), AppName + ".lnk"),
                exe, _installDir);

            var startMenu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            Directory.CreateDirectory(startMenu);
            CreateShortcut(Path.Combine(startMenu, AppName + ".lnk"), exe, _installDir);

            SetStatus("Запуск…", 100);
            Process.Start(new ProcessStartInfo
            {
                FileName         = exe,
                WorkingDirectory = _installDir,
                UseShellExecute  = true
            });
            // A short pause before closing; Close is posted to the UI thread because this code
            // runs on the worker.
            Thread.Sleep(700);
            BeginInvoke((Action)Close);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Blocks the calling thread until DownloadFileCompleted signals the event. The environment
    /// variable AA_SETUP_URL overrides the built-in address. On error the innermost message is
    /// surfaced, with the original exception kept as the inner exception.
    /// </summary>
    private void Download()
    {
        using (var wc = new WebClient())
        {
            var done = new ManualResetEvent(false);
            Exception err = null;
            wc.DownloadProgressChanged += (s, e) =>
                SetStatus("Загрузка приложения… " + e.ProgressPercentage + "%", e.ProgressPercentage);
            wc.DownloadFileCompleted += (s, e) =>
            {
                err = e.Error;
                done.Set();
            };
            wc.DownloadFileAsync(new Uri(Environment.GetEnvironmentVariable("AA_SETUP_URL") ?? ZipUrl), _zipPath);
            done.WaitOne();
            if (err != null)
            {
                var inner = err;
                while (inner.InnerException != null) inner = inner.InnerException;
                throw new Exception(inner.Message, err);
            }
        }
    }

    /// <summary>
    /// Delegates extraction to PowerShell's Expand-Archive with both paths wrapped in single
    /// quotes.
    /// </summary>
    private static void ExtractZip(string zip, string dest)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"Expand-Archive -LiteralPath '"
                      + QuotePs(zip) + "' -DestinationPath '" + QuotePs(dest) + "' -Force\"",
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardError  = true
        };
        using (var p = Process.Start(psi))
        {
            // Stderr is read to the end before WaitForExit so a full pipe cannot stall the child
            // process.
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception("Не удалось распаковать архив.\n" + err);
        }
    }

    /// <summary>
    /// Doubles single quotes for a PowerShell single-quoted literal, e.g. C:\it's becomes C:\it''s;
    /// null passes through unchanged.
    /// </summary>
    private static string QuotePs(string value)
    {
        return value == null ? value : value.Replace("'", "''");
    }

    /// <summary>
    /// Matches processes by the name aa, the executable name without its extension, and waits up to
    /// 3 seconds for each one to exit. All errors are ignored.
    /// </summary>
    private static void KillRunning()
    {
        try
        {
            foreach (var p in Process.GetProcessesByName("aa"))
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates the shortcut by late-bound COM through the WScript.Shell ProgID. If that ProgID is
    /// missing or any call fails, the shortcut is skipped silently. The ",0" suffix picks the
    /// executable's first icon.
    /// </summary>
    private static void CreateShortcut(string lnkPath, string target, string workDir)
    {
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            var shell = Activator.CreateInstance(t);
            var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            var scType = sc.GetType();
            scType.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, sc, new object[] { target });
            scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            scType.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            scType.InvokeMember("Save",             BindingFlags.InvokeMethod, null, sc, null);
        }
        catch { }
    }

    /// <summary>
    /// Shows the error owned by the form, then closes it, which ends Application.Run in Main.
    /// </summary>
    private void Fail(string message)
    {
        if (InvokeRequired) { BeginInvoke((Action)(() => Fail(message))); return; }
        MessageBox.Show(this,
            "Не удалось установить Art-Analytics:\n\n" + message,
            AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    private void OnShown(object s, EventArgs e)
    {
        // Marked as background so the thread cannot keep the process alive once the form has
        // closed.
        new Thread(Run) { IsBackground = true }.Start();
    }
}
