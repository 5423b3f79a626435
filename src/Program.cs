using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Embertide
{
    /// <summary>
    /// The launcher picks its role from where it runs. With version.txt and a Game folder beside
    /// it, it checks the release feed, updates if needed, and starts the game. Without them, it
    /// installs into the per-user install root. With /uninstall, it removes that root. Setting
    /// EMBERTIDE_QUIET replaces every dialog with a log line and an automatic answer, skips
    /// shortcuts and the registry, and never starts the game process.
    /// </summary>
    static class Program
    {
        const string Repo = "example-dev/embertide-releases";
        const string AppName = "Embertide";

        /// <summary>
        /// EMBERTIDE_ROOT, when set and non-empty, replaces LocalApplicationData\Programs\AppName.
        /// Install and Uninstall both read it, so both need the same value to act on the same
        /// folder.
        /// </summary>
        static string InstallRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("EMBERTIDE_ROOT");
                if (!String.IsNullOrEmpty(root)) return root; // test install, for developers
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", AppName);
            }
        }
        const string Title = "Tidara";
        const string GameDir = "Game";
        const string GameExe = "Embertide.exe";
        const string VcUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

        static string LatestUrl(string File)
        {
            string feed = Environment.GetEnvironmentVariable("EMBERTIDE_FEED");
            if (!String.IsNullOrEmpty(feed))
                return new Uri(Path.Combine(feed, File)).AbsoluteUri;
            return "https://github.com/" + Repo + "/releases/latest/download/" + File;
        }

        /// <summary>
        /// Returns the process exit code: 0 on success or when the user declines, 1 when an
        /// exception reaches the catch below. Failures from install, launch or uninstall are shown
        /// in one error dialog here instead of ending the process unhandled.
        /// </summary>
        [STAThread]
        static int Main(string[] Args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                string self = Application.ExecutablePath;
                string dir = Path.GetDirectoryName(self);
                // Fetch renames a running launcher to this name. On the next start that file is no
                // longer locked and can be removed.
                TryDelete(self + ".old"); // leftover from a self update

                // This is checked before the installed test, so uninstall works from any copy. It
                // acts on InstallRoot, not on this exe's folder.
                if (Args.Length > 0 && Args[0] == "/uninstall") return Uninstall();

                // Both markers are looked for next to the running exe, not in InstallRoot. A copy
                // run from elsewhere therefore installs, and the copy Install places in the root
                // launches on later runs.
                bool installed = File.Exists(Path.Combine(dir, "version.txt"))
                                 && Directory.Exists(Path.Combine(dir, GameDir));
                if (!installed) return Install(self);
                return Launch(dir);
            }
            catch (Exception Ex)
            {
                Ask("Coś poszło nie tak:\n\n" + Ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>Runs Work on a background thread with a progress window. Returns its exception, if any.</summary>
        static Exception RunWithProgress(string Title, Action<Progress> Work)
        {
            // The form is built even in quiet mode because Work reports through Say. Without a
            // window handle InvokeRequired is false, so Say sets the controls directly.
            Progress Win = new Progress(Title);
            Exception Err = null;
            // In quiet mode Work runs on the calling thread with no message loop, and only the
            // outcome is logged.
            if (Quiet)
            {
                try { Work(Win); } catch (Exception Ex) { Err = Ex; }
                Log(Title + ": " + (Err == null ? "ok" : Err.Message));
                return Err;
            }
            bool Busy = true;
            // The window stays until Work ends, so its result is the one returned
            Win.FormClosing += delegate (object Sender, FormClosingEventArgs E) { E.Cancel = Busy; };
            // Work starts only after the window is shown, so Say calls from the worker find a
            // handle to BeginInvoke on.
            Win.Shown += delegate
            {
                Thread T = new Thread(delegate ()
                {
                    try { Work(Win); }
                    catch (Exception Ex) { Err = Ex; }
                    // This is posted to the UI thread. Busy is cleared first so the FormClosing
                    // handler lets this Close through, and the close ends Application.Run.
                    Win.BeginInvoke((Action)delegate { Busy = false; Win.Close(); });
                });
                T.IsBackground = true;
                T.Start();
            };
            // This blocks until the worker closes the window. Err is read only after that, so it
            // holds the worker's exception if there was one.
            Application.Run(Win);
            return Err;
        }

        /// <summary>
        /// Reads the version string from latest.txt with a 6-second timeout. Any network or HTTP
        /// error throws, and Launch treats that as offline.
        /// </summary>
        static string ReadLatest()
        {
            WebRequest Req = Request(LatestUrl("latest.txt"));
            Req.Timeout = 6000;
            using (WebResponse Res = Req.GetResponse())
            using (StreamReader R = new StreamReader(Res.GetResponseStream()))
                return R.ReadToEnd().Trim();
        }

        static WebRequest Request(string Url)
        {
            WebRequest Req = WebRequest.Create(Url);
            HttpWebRequest Http = Req as HttpWebRequest;
            if (Http != null) { Http.UserAgent = "Embertide-Launcher"; Http.ReadWriteTimeout = 30000; }
            return Req;
        }

        /// <summary>
        /// True when Latest should replace Mine. Both are parsed after stripping a leading 'v':
        /// "v1.10" against "1.9" compares 1.10 &gt; 1.9 and returns true, while equal or lower
        /// versions return false.
        /// </summary>
        static bool Newer(string Latest, string Mine)
        {
            Version A, B;
            // If either string is not a plain version, any difference counts as newer. "beta3"
            // against "beta2" returns true, and so would a downgrade.
            if (!Version.TryParse(Latest.TrimStart('v'), out A) || !Version.TryParse(Mine.TrimStart('v'), out B))
                return Latest != Mine;
            return A > B;
        }

        /// <summary>
        /// Downloads the release zip, extracts it into Root\Game.new, swaps that in as Root\Game,
        /// then replaces version.txt and, if the package has one, the launcher exe. Progress is in
        /// permille: 0 to 800 while downloading, then 820 unpacking, 930 swapping and 1000 done.
        /// </summary>
        static void Fetch(string Root, Progress Win)
        {
            string Zip = Path.Combine(Path.GetTempPath(), "Embertide-update.zip");
            string Staging = Path.Combine(Root, "Game.new");
            // Leftovers from an interrupted run are cleared first. ExtractToDirectory throws when
            // a file it writes already exists, so a stale Game.new would stop extraction.
            TryDelete(Zip);
            TryDeleteDir(Staging);

            Win.Say("Pobieranie...", 0);
            WebRequest Req = Request(LatestUrl("Embertide.zip"));
            Req.Timeout = 60000;
            using (WebResponse Res = Req.GetResponse())
            using (Stream In = Res.GetResponseStream())
            using (FileStream Out = File.Create(Zip))
            {
                // ContentLength is -1 when the server sends no length. The loop then writes
                // without progress updates.
                long Total = Res.ContentLength;
                byte[] Buf = new byte[64 * 1024];
                long Done = 0;
                int Read;
                while ((Read = In.Read(Buf, 0, Buf.Length)) > 0)
                {
                    Out.Write(Buf, 0, Read);
                    Done += Read;
                    // Sizes are shown in whole MB by shifting 20 bits, and the bar reaches 800 at
                    // the end. For example, 150 MB of 300 MB shows "150 / 300 MB" at 400 permille.
                    // Done * 800 is computed as long, so large downloads do not overflow.
                    if (Total > 0) Win.Say("Pobieranie... " + (Done >> 20) + " / " + (Total >> 20) + " MB", (int)(Done * 800 / Total));
                }
            }

            Win.Say("Rozpakowywanie...", 820);
            // The zip must hold a Game folder and a version.txt at its top level. The check below
            // covers Game, and File.Copy throws if version.txt is missing.
            ZipFile.ExtractToDirectory(Zip, Staging);
            TryDelete(Zip);

            string Src = Path.Combine(Staging, GameDir);
            if (!Directory.Exists(Src)) throw new Exception("Pobrana paczka nie zawiera gry.");

            Win.Say("Podmiana plików...", 930);
            string Game = Path.Combine(Root, GameDir);
            string Old = Path.Combine(Root, "Game.old");
            // Game.old is removed first because Directory.Move throws when the target already
            // exists.
            TryDeleteDir(Old);
            // Running copy: the folder can be renamed even while files inside are in use
            if (Directory.Exists(Game)) Directory.Move(Game, Old);
            Directory.Move(Src, Game);
            // version.txt is replaced only after the new Game folder is in place, so a failure
            // before this line keeps the old recorded version.
            File.Copy(Path.Combine(Staging, "version.txt"), Path.Combine(Root, "version.txt"), true);

            // Self is the launcher in Root, not necessarily the running exe. When the running copy
            // is elsewhere, Self is simply overwritten.
            string NewLauncher = Path.Combine(Staging, "EmbertideLauncher.exe");
            string Self = Path.Combine(Root, "EmbertideLauncher.exe");
            if (File.Exists(NewLauncher))
            {
                // A running exe cannot be overwritten, but it can be renamed out of the way
                if (File.Exists(Self)) { TryDelete(Self + ".old"); File.Move(Self, Self + ".old"); }
                File.Copy(NewLauncher, Self, true);
            }
            // Deleting Old can fail while files inside are in use. The failure is ignored here,
            // and the next Fetch tries the delete again before its own move.
            TryDeleteDir(Staging);
            TryDeleteDir(Old);
            Win.Say("Gotowe.", 1000);
        }

        // ---- game ------------------------------------------------------------

        static int Launch(string Root)
        {
            // Throws if version.txt cannot be read, and Main then shows the error.
            string Mine = File.ReadAllText(Path.Combine(Root, "version.txt")).Trim();

            string Latest = null;
            try { Latest = ReadLatest(); }
            catch (Exception) { /* offline – just play */ }

            // The update is mandatory. Declining returns 0 and a failed update returns 1, and in
            // both cases the game does not start.
            if (Latest != null && Newer(Latest, Mine))
            {
                DialogResult Ans = Ask(
                    "Dostępna jest nowa wersja Tidary: " + Latest + " (masz " + Mine + ").\n\n" +
                    "Aby grać, musisz zaktualizować grę. Zaktualizować teraz?",
                    Title + " - wymagana aktualizacja", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (Ans != DialogResult.Yes) return 0;
                Exception Err = RunWithProgress("Aktualizacja do " + Latest, delegate (Progress Win) { Fetch(Root, Win); });
                if (Err != null)
                {
                    Ask("Nie udało się zaktualizować:\n\n" + Err.Message + "\n\nSpróbuj ponownie później.",
                        Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
            StartGame(Root);
            return 0;
        }

        /// <summary>
        /// Asks for confirmation, then copies the running exe into the root so shortcuts and the
        /// uninstall entry use a stable path. It then downloads the game and, outside quiet mode,
        /// adds shortcuts and an uninstall registry entry.
        /// </summary>
        static int Install(string Self)
        {
            string Root = InstallRoot;
            DialogResult Ans = Ask(
                "Zainstalować Tidarę w:\n" + Root + "\n\n" +
                "Gra zostanie pobrana (kilkaset MB). Później przy każdym uruchomieniu sprawdzi, " +
                "czy jest nowa wersja.",
                "Instalacja Tidary", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (Ans != DialogResult.OK) return 0;

            Directory.CreateDirectory(Root);
            string LauncherCopy = Path.Combine(Root, "EmbertideLauncher.exe");
            // The paths are compared in full form and case-insensitively, because copying a file
            // onto itself throws. That case arises when the launcher already runs from the root.
            if (!String.Equals(Path.GetFullPath(Self), Path.GetFullPath(LauncherCopy), StringComparison.OrdinalIgnoreCase))
                File.Copy(Self, LauncherCopy, true);

            Exception Err = RunWithProgress("Instalacja Tidary", delegate (Progress Win) { Fetch(Root, Win); });
            if (Err != null)
            {
                Ask("Nie udało się pobrać gry:\n\n" + Err.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            string Icon = LauncherCopy;
            // Each shortcut targets the copied launcher, uses the root as working directory, and
            // takes the launcher's first icon.
            if (!Quiet) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title + ".lnk"), LauncherCopy, Root, Icon);
            string Menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Title);
            if (!Quiet) Directory.CreateDirectory(Menu);
            if (!Quiet) Shortcut(Path.Combine(Menu, Title + ".lnk"), LauncherCopy, Root, Icon);

            if (!Quiet)
            {
                // Shows up in Windows' Apps & features, for the uninstall the launcher knows
                Microsoft.Win32.RegistryKey Key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Embertide");
                // Key is disposed in finally, so it is released even if reading version.txt or a
                // SetValue call throws.
                try
                {
                    Key.SetValue("DisplayName", Title);
                    Key.SetValue("DisplayVersion", File.ReadAllText(Path.Combine(Root, "version.txt")).Trim());
                    Key.SetValue("Publisher", Title);
                    Key.SetValue("InstallLocation", Root);
                    Key.SetValue("DisplayIcon", Icon);
                    // The path is quoted so a root containing spaces stays one argument, and Main
                    // then sees /uninstall as Args[0].
                    Key.SetValue("UninstallString", "\"" + LauncherCopy + "\" /uninstall");
                    Key.SetValue("NoModify", 1);
                    Key.SetValue("NoRepair", 1);
                }
                finally { Key.Dispose(); }
            }

            if (Ask("Tidara jest zainstalowana. Uruchomić grę?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                StartGame(Root);
            return 0;
        }

        /// <summary>
        /// Removes the shortcuts and the uninstall entry, deletes the Game folder and version.txt,
        /// and leaves the rest of the root to a detached cmd.
        /// </summary>
        static int Uninstall()
        {
            string Root = InstallRoot;
            if (Ask("Odinstalować Tidarę? Gra zostanie usunięta z:\n" + Root, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;

            if (!Quiet)
            {
                // legacy shortcut from builds before the Tidara rename
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"));
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title + ".lnk"));
                TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName));
                TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Title));
                // Passing false means no exception is thrown when the key is already gone.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Embertide", false);
            }

            // The launcher is running from this folder, so a detached cmd removes it once we exit
            TryDeleteDir(Path.Combine(Root, GameDir));
            TryDelete(Path.Combine(Root, "version.txt"));
            // cmd runs without a window, waits two seconds, then removes the whole root without
            // prompting. The quotes keep a root containing spaces as one path.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak > nul & rmdir /s /q \"" + Root + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
            Ask("Tidara została odinstalowana.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // Test hook: EMBERTIDE_QUIET=C:\path\log.txt runs without any dialogs and logs instead
        static bool Quiet { get { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("EMBERTIDE_QUIET")); } }

        /// <summary>
        /// Appends one line per call, with newlines in the text flattened to spaces so each entry
        /// stays on one line. Write failures are ignored, so logging never stops a run.
        /// </summary>
        static void Log(string Line)
        {
            string Path = Environment.GetEnvironmentVariable("EMBERTIDE_QUIET");
            try { File.AppendAllText(Path, Line.Replace("\n", " ") + Environment.NewLine); } catch (Exception) { }
        }

        /// <summary>
        /// In quiet mode the dialog text is logged and answered as if the user agreed: Yes for
        /// YesNo-style buttons, OK for OK and OKCancel. Installs, updates and uninstalls therefore
        /// go ahead unattended.
        /// </summary>
        static DialogResult Ask(string Text, string Title, MessageBoxButtons Buttons, MessageBoxIcon Icon)
        {
            if (Quiet)
            {
                Log("[" + Title + "] " + Text);
                return Buttons != MessageBoxButtons.OK && Buttons != MessageBoxButtons.OKCancel
                    ? DialogResult.Yes : DialogResult.OK;
            }
            return MessageBox.Show(Text, Title, Buttons, Icon);
        }

        /// <summary>Version of the installed x64 VC++ runtime, or null when
        /// it is not registered as installed.</summary>
        static Version InstalledVcRuntime()
        {
            // The key is read through the 64-bit registry view, so a 32-bit process still sees the
            // x64 runtime entry.
            const string K = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
            // Any registry or conversion error returns null, the same as not installed.
            try
            {
                using (Microsoft.Win32.RegistryKey Key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey Sub = Key.OpenSubKey(K))
                {
                    if (Sub == null) return null;
                    object Inst = Sub.GetValue("Installed");
                    if (Inst == null || Convert.ToInt32(Inst) != 1) return null;
                    // Missing Major, Minor or Bld values default to 14, 0 and 0.
                    return new Version(
                        Convert.ToInt32(Sub.GetValue("Major") ?? 14),
                        Convert.ToInt32(Sub.GetValue("Minor") ?? 0),
                        Convert.ToInt32(Sub.GetValue("Bld") ?? 0));
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Compares the registered runtime with the file version of the Setup installer, using
        /// major, minor and build only. For example, a registered 14.38 runtime against a 14.40
        /// installer gives 14.38 &lt; 14.40, so the method returns false and the installer runs.
        /// </summary>
        static bool HasVcRuntime(string Setup)
        {
            Version Have = InstalledVcRuntime();
            if (Have == null) return false;
            try
            {
                // If Setup is missing or its version cannot be read, the check falls through to
                // the fixed threshold after the try.
                if (File.Exists(Setup))
                {
                    FileVersionInfo V = FileVersionInfo.GetVersionInfo(Setup);
                    Version Need = new Version(V.FileMajorPart, V.FileMinorPart, V.FileBuildPart);
                    Log("vc runtime " + Have + ", shipped " + Need);
                    return Have >= Need;
                }
            }
            catch (Exception) { }
            // Without a shipped installer to compare with, require 14.40 or later
            return Have.Major >= 14 && Have.Minor >= 40;
        }

        /// <summary>The game links the Microsoft Visual C++ libraries. The
        /// redistributable is shipped with the game and installed only when
        /// the launcher cannot find new enough libraries.</summary>
        static void EnsureVcRuntime(string Root)
        {
            // The bundled installer sits under Game\Redist.
            string Setup = Path.Combine(Root, GameDir, "Redist", "vc_redist.x64.exe");
            if (HasVcRuntime(Setup)) return;
            Log("vc runtime missing or old, installer " + (File.Exists(Setup) ? "found" : "missing"));
            // Quiet mode only logs, so test runs never download or run the installer.
            if (Quiet) return;

            if (!File.Exists(Setup))
            {
                // Games built before the redistributable was bundled
                try
                {
                    // The installer is downloaded to the temp folder under a fixed name. If the
                    // download fails, VcHelp offers the browser download instead.
                    Setup = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");
                    using (WebClient Web = new WebClient()) Web.DownloadFile(VcUrl, Setup);
                }
                catch (Exception Ex)
                {
                    Log("vc runtime download failed: " + Ex.Message);
                    VcHelp();
                    return;
                }
            }

            Ask("Tidara needs the Microsoft Visual C++ libraries (free, from Microsoft). " +
                "They will install now - Windows will ask for permission.\n\n" +
                "Tidara potrzebuje bibliotek Microsoft Visual C++ (darmowe, od Microsoftu). " +
                "Zaraz się zainstalują - Windows poprosi o zgodę.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            try
            {
                // The runas verb asks Windows for elevation and needs UseShellExecute. Declining
                // the prompt makes Process.Start throw, which the catch below handles by calling
                // VcHelp.
                Process P = Process.Start(new ProcessStartInfo(Setup, "/install /passive /norestart")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                // WaitForExit keeps the launcher waiting until the installer finishes, so the game
                // starts only afterwards. Exit codes 0, 1638 and 3010 pass; any other code opens
                // VcHelp.
                if (P != null)
                {
                    P.WaitForExit();
                    Log("vc runtime installer exit " + P.ExitCode);
                    // 1638 = newer version already there
                    if (P.ExitCode != 0 && P.ExitCode != 1638 && P.ExitCode != 3010) VcHelp();
                }
            }
            catch (Exception Ex)
            {
                Log("vc runtime installer failed: " + Ex.Message);
                VcHelp();
            }
        }

        /// <summary>
        /// Opens the download URL through the shell so the default browser fetches the installer,
        /// and ignores any error doing so. StartGame still starts the game afterwards.
        /// </summary>
        static void VcHelp()
        {
            Ask("The Microsoft Visual C++ libraries could not be installed. Your browser will now " +
                "download them from Microsoft - run the file, then start the game again.\n\n" +
                "Nie udało się zainstalować bibliotek Microsoft Visual C++. Przeglądarka pobierze " +
                "je teraz ze strony Microsoftu - uruchom ten plik, potem włącz grę ponownie.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            try { Process.Start(new ProcessStartInfo(VcUrl) { UseShellExecute = true }); } catch (Exception) { }
        }

        /// <summary>
        /// The runtime check runs before every game start, and quiet mode stops just before the
        /// process is created. The game starts in the Game folder, and the launcher does not wait
        /// for it.
        /// </summary>
        static void StartGame(string Root)
        {
            string Exe = Path.Combine(Root, GameDir, GameExe);
            EnsureVcRuntime(Root);
            if (Quiet) { Log("start " + Exe); return; }
            Process.Start(new ProcessStartInfo(Exe)
            {
                WorkingDirectory = Path.Combine(Root, GameDir),
                UseShellExecute = false,
            });
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object using late-bound calls. Save writes
        /// the shortcut to Link.
        /// </summary>
        static void Shortcut(string Link, string Target, string WorkDir, string Icon)
        {
            Type Shell = Type.GetTypeFromProgID("WScript.Shell");
            object S = Activator.CreateInstance(Shell);
            object L = Shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, S, new object[] { Link });
            Type LT = L.GetType();
            LT.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, L, new object[] { Target });
            LT.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, L, new object[] { WorkDir });
            LT.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, L, new object[] { Icon + ",0" });
            LT.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, L, null);
            // Both COM objects are released right away instead of waiting for garbage collection.
            Marshal.FinalReleaseComObject(L);
            Marshal.FinalReleaseComObject(S);
        }

        /// <summary>
        /// Best-effort deletion: missing paths and any error, such as a locked file, are ignored,
        /// so cleanup never aborts the caller. TryDeleteDir deletes recursively.
        /// </summary>
        static void TryDelete(string F) { try { if (File.Exists(F)) File.Delete(F); } catch (Exception) { } }
        static void TryDeleteDir(string D) { try { if (Directory.Exists(D)) Directory.Delete(D, true); } catch (Exception) { } }

        /// <summary>
        /// A fixed-size dark progress window. Bar runs from 0 to 1000, so callers pass permille,
        /// not percent.
        /// </summary>
        class Progress : Form
        {
            public Label Line;
            public ProgressBar Bar;

            public Progress(string Title)
            {
                Text = AppName;
                // The window takes the launcher exe's own icon, and keeps the default icon if that
                // fails.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = true;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(460, 150);
                BackColor = Color.FromArgb(14, 14, 18);
                ForeColor = Color.FromArgb(240, 232, 214);

                Label head = new Label();
                head.Text = Title;
                head.Font = new Font("Georgia", 15f, FontStyle.Bold);
                head.ForeColor = Color.FromArgb(232, 198, 128);
                head.AutoSize = true;
                head.Location = new Point(22, 18);
                Controls.Add(head);

                Line = new Label();
                Line.AutoSize = false;
                Line.Size = new Size(416, 22);
                Line.Location = new Point(22, 62);
                Line.Font = new Font("Segoe UI", 9.5f);
                Controls.Add(Line);

                Bar = new ProgressBar();
                Bar.Location = new Point(22, 96);
                Bar.Size = new Size(416, 18);
                Bar.Maximum = 1000;
                Controls.Add(Bar);
            }

            public void Say(string Text, int Permille)
            {
                // Calls from the worker thread are posted to the UI thread without waiting, so
                // downloading never blocks on a redraw.
                if (InvokeRequired) { BeginInvoke((Action<string, int>)Say, Text, Permille); return; }
                Line.Text = Text;
                // The value is clamped to 0 through 1000 because ProgressBar.Value throws outside
                // its range.
                Bar.Value = Math.Max(0, Math.Min(1000, Permille));
            }
        }
    }
}
