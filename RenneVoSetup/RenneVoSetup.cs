/*
 * Installs the app for the current user through a small Windows Forms dialog: Main builds the
 * form, and the install button starts Run on a background thread. Run checks the chosen folder,
 * writes the embedded helper files, downloads and unpacks the client archive, runs the bundled
 * updater, then creates shortcuts and per-user registry entries. The worker thread reports back
 * only through Say, Pct and Fail, which queue their work onto the form's UI thread. The form and
 * its controls are shared static fields, so Build must run before any of these are called. A
 * failed step calls Fail and returns, which re-enables the inputs so the user can retry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.Threading;
using System.Net;
using System.Text;
using System.IO.Compression;

// RenneVo セットアップ。
// 既定はユーザーごとのフォルダ。管理者権限が要るのは Program Files など保護された場所だけ。
class RenneVoSetup
{
    /// <summary>
    /// Each row pairs a manifest resource name (column 0) with the file name it is written to in
    /// the install folder (column 1); only the second row is renamed on the way out.
    /// </summary>
    static readonly string[,] Files = {
        {"Launcher.exe", "Launcher.exe"},
        {"RedStone.exe", "RRLaunch.exe"},
        {"RenneVoUpdater.exe", "RenneVoUpdater.exe"},
        {"RenneVoUninstall.exe", "RenneVoUninstall.exe"},
        {"RenneVo.cfg", "RenneVo.cfg"}
    };

    // ユーザーごとのフォルダが ASCII で表せないときの保存先。
    const string FallbackDir = @"C:\Games\RenneVo";
    /// <summary>
    /// Default archive address; Run uses the RENNEVO_CLIENT_URL environment variable instead when
    /// it is set.
    /// </summary>
    const string ClientZipUrl = "https://downloads.example/client/RenneVo-Client-540.1.zip";

    /// <summary>
    /// Created under HKCU, so registering with the system's installed-apps list needs no elevation.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenneVo";
    const string AppName = "RenneVo";
    /// <summary>
    /// Written as a DWORD to EstimatedSize in RegisterUninstall.
    /// </summary>
    const int EstimatedSizeKb = 1677722;

    /// <summary>
    /// Builds %LOCALAPPDATA%\Programs\&lt;AppName&gt;, which a user can write to without elevation.
    /// </summary>
    static string DefaultDir()
    {
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", AppName);
        // ゲーム本体（BGF）はASCII以外の文字を含むパスを解釈できない。
        // %LOCALAPPDATA% がASCIIで済まない環境では C: ドライブへフォールバック。
        return IsAsciiSafe(local) ? local : FallbackDir;
    }

    /// <summary>
    /// Round-trips the path through ASCII. Characters outside ASCII come back as '?', so the text
    /// no longer matches: "C:\ユーザー" returns "C:\???" and fails. An encoding exception counts as
    /// safe.
    /// </summary>
    static bool IsAsciiSafe(string path)
    {
        try
        {
            Encoding ascii = Encoding.ASCII;
            return ascii.GetString(ascii.GetBytes(path)) == path;
        }
        catch { return true; }
    }

    [STAThread]
    static void Main()
    {
        // Visual styles must be set before any control is created, so these calls come before
        // Build.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Build();
        Application.Run(form);
    }

    /// <summary>
    /// Reads the embedded VERSION resource and trims it. A missing resource, empty text or any
    /// error gives "0.0.0".
    /// </summary>
    static string ClientVersion()
    {
        try
        {
            using (Stream vs = Assembly.GetExecutingAssembly().GetManifestResourceStream("VERSION"))
            {
                if (vs == null) return "0.0.0";
                using (StreamReader reader = new StreamReader(vs))
                {
                    string v = reader.ReadToEnd().Trim();
                    return v.Length > 0 ? v : "0.0.0";
                }
            }
        }
        catch { return "0.0.0"; }
    }

    /// <summary>
    /// Static UI state shared by Build, the worker thread and the UI callbacks.
    /// </summary>
    static Form form;
    static TextBox pathBox;
    static Button browseBtn, installBtn;
    /// <summary>
    /// Kept in a field so Run can detach it on success and give the button its close behaviour.
    /// </summary>
    static EventHandler startInstall;
    static Label status;
    static ProgressBar bar;

    static void Build()
    {
        form = new Form();
        form.Text = "RenneVo セットアップ " + ClientVersion();
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(520, 230);
        Font uiFont = new Font("MS UI Gothic", 9f);

        Label pathLabel = new Label();
        pathLabel.Text = "インストール先"; pathLabel.Font = uiFont;
        pathLabel.SetBounds(16, 18, 120, 18); form.Controls.Add(pathLabel);

        pathBox = new TextBox();
        pathBox.Font = uiFont;
        // Prefilled with the per-user default; the user can edit it or pick another folder with
        // the browse button.
        pathBox.Text = DefaultDir();
        pathBox.SetBounds(16, 40, 400, 24); form.Controls.Add(pathBox);

        browseBtn = new Button();
        browseBtn.Text = "参照"; browseBtn.Font = uiFont;
        browseBtn.SetBounds(424, 39, 78, 26);
        browseBtn.Click += delegate {
            FolderBrowserDialog f = new FolderBrowserDialog();
            f.Description = "RenneVo を入れるフォルダを選んでください";
            if (f.ShowDialog() == DialogResult.OK) pathBox.Text = f.SelectedPath;
        };
        form.Controls.Add(browseBtn);

        Label note = new Label();
        note.Font = uiFont; note.ForeColor = Color.FromArgb(90, 90, 90);
        note.Text = "約830MBを取得し、展開すると約1.6GBになります。回線が速ければ1分ほどで終わります。\r\n" +
                    "既定はあなた専用の場所なので、管理者の確認（UAC）は一度も出ません。\r\n" +
                    "C ドライブの空きが足りないとき・別のドライブに置きたいときは「参照」で変更できます。\r\n" +
                    "Program Files 配下を選ぶと、起動のたびに管理者の確認が出ます（おすすめしません）。";
        note.SetBounds(16, 72, 490, 56);
        form.Controls.Add(note);

        bar = new ProgressBar(); bar.SetBounds(16, 136, 486, 16);
        bar.Style = ProgressBarStyle.Continuous;
        form.Controls.Add(bar);
        status = new Label(); status.Font = uiFont;
        status.SetBounds(16, 158, 486, 32); form.Controls.Add(status);

        installBtn = new Button();
        installBtn.Text = "インストール"; installBtn.Font = uiFont;
        installBtn.SetBounds(390, 194, 112, 28);
        // Locks the inputs so the path cannot change during a run. The worker is a background
        // thread, so closing the window ends the process. It is STA because it later makes COM
        // calls for the shortcuts.
        startInstall = delegate {
            installBtn.Enabled = false; browseBtn.Enabled = false; pathBox.Enabled = false;
            Thread worker = new Thread(Run);
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        };
        installBtn.Click += startInstall;
        form.Controls.Add(installBtn);
    }

    /// <summary>
    /// Say and Pct are called from the worker thread. They queue the change on the UI thread with
    /// BeginInvoke and do nothing before the form's window handle exists.
    /// </summary>
    static void Say(string m) { if (form.IsHandleCreated) form.BeginInvoke((MethodInvoker)delegate { status.Text = m; }); }
    /// <summary>
    /// Clamps to the bar's 0–100 range; for example -5 becomes 0.
    /// </summary>
    static void Pct(int v) { if (form.IsHandleCreated) form.BeginInvoke((MethodInvoker)delegate { bar.Value = Math.Max(0, Math.Min(100, v)); }); }

    static void Run()
    {
        // Trimmed, so leading or trailing spaces typed in the box are ignored.
        string dir = pathBox.Text.Trim();
        try
        {
            // 文字コード: BGF は ASCII 以外のパスを開けない
            if (!IsAsciiSafe(dir))
            {
                Fail("この場所にはインストールできません:\n" + dir +
                     "\n\nゲーム本体が古い形式のため、この文字を含むフォルダからはファイルを読めません。\n" +
                     "「参照」で C:\\Games\\RenneVo のような場所を選んでください。");
                return;
            }
            Say("フォルダを準備しています...");
            // Creates every missing parent folder and does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // 書き込み確認
            string probe = Path.Combine(dir, ".rr_test");
            // A throwaway file proves the folder accepts writes before anything large is
            // downloaded.
            try { File.WriteAllText(probe, "x"); File.Delete(probe); }
            catch { Fail("このフォルダに書き込めません:\n" + dir + "\n\n管理者として実行し直すか、別の場所を選んでください。"); return; }
            // ファイルロック検査
            if (Busy(dir)) { Fail("このフォルダのファイルが使用中です:\n" + dir + "\n\nゲームとランチャーを閉じてから、もう一度お試しください。"); return; }
            // 展開
            Say("必要なファイルを展開しています...");
            Assembly self = Assembly.GetExecutingAssembly();
            // Progress steps through 5, 7, 9, 11, 13 for the five rows; File.Create overwrites any
            // copy already there.
            for (int i = 0; i < Files.GetLength(0); i++)
            {
                using (Stream s = self.GetManifestResourceStream(Files[i, 0]))
                {
                    if (s == null) { Fail("内蔵ファイルが見つかりません: " + Files[i, 0]); return; }
                    using (FileStream o = File.Create(Path.Combine(dir, Files[i, 1]))) s.CopyTo(o);
                }
                Pct(5 + i * 2);
            }

            // ゲーム本体を取得して展開する。
            string zip = Path.Combine(dir, "_client.zip");
            try
            {
                Say("ゲームデータを取得しています...");
                // Download fills 10–78%, extraction 80–88%, the updater 88–96%, and the final
                // steps reach 100%.
                DownloadWithProgress(Environment.GetEnvironmentVariable("RENNEVO_CLIENT_URL") ?? ClientZipUrl, zip);
                Say("展開しています...");
                Pct(80);
                ExtractOver(zip, dir);
                // Deleting the archive is best effort; a leftover file does not fail the install.
                try { File.Delete(zip); } catch { }
                Pct(88);
            }
            catch (Exception gex)
            {
                // Removes a partial download so the next attempt starts with a fresh file.
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
                Fail("ゲームデータの取得に失敗しました。\n\n" + gex.Message +
                     "\n\n回線状況を確認して、もう一度お試しください。");
                return;
            }

            // 最新の差分へ追いつく。
            Say("最新の差分を確認しています...");
            string log = Path.Combine(dir, "update.log");
            // Clears the previous log so the progress loop shows only lines from this updater run.
            try { File.Delete(log); } catch { }
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "RenneVoUpdater.exe"), "--update");
            psi.WorkingDirectory = dir; psi.UseShellExecute = false; psi.CreateNoWindow = true;
            // The updater runs with no window from the install folder, so its relative paths
            // resolve there.
            Process updater = Process.Start(psi);
            // 追従中もログを進捗へ反映する（無反応に見せない）
            while (updater != null && !updater.HasExited)
            {
                // Polls every 700 ms, showing the log's newest line and an estimate from it. If
                // Process.Start returns null, the loop is skipped.
                Thread.Sleep(700);
                string last = LastLine(log);
                if (last.Length > 0) Say(last);
                Pct(GuessPct(last));
            }
            Pct(96);
            // 本体が揃っていなければ失敗とする
            string exe = Path.Combine(dir, "RedStoneLocalBypassMutex.exe");
            // The updater's exit code is not read; the install counts as successful only if this
            // file exists afterwards.
            if (!File.Exists(exe))
            {
                Fail("ゲーム本体を取得できませんでした。\n" +
                     "回線状況を確認して、もう一度お試しください。\n\n詳細: " + log);
                return;
            }
            // ショートカットはランチャーを指す
            Say("ショートカットを作成しています...");
            // Shortcut, Start menu and registry steps handle their own errors, so a failure in one
            // does not stop the others.
            MakeShortcut(dir);
            // スタートメニューに追加しておけば、設定画面なしでもアンインストールできる
            MakeStartMenu(dir);
            // ゲーム本体用のレジストリを登録
            RegisterGameKey(dir);
            // 「アプリと機能」にも載せて、標準の手順で削除できるようにする
            RegisterUninstall(dir);
            Pct(100);
            Say("完了しました。デスクトップ（またはスタートメニュー）の RenneVo から起動してください。");
            // Runs on the UI thread. It swaps the button's handler so a second click closes the
            // app instead of reinstalling.
            form.BeginInvoke((MethodInvoker)delegate {
                installBtn.Text = "閉じる"; installBtn.Enabled = true;
                installBtn.Click -= startInstall;
                installBtn.Click += delegate { Application.Exit(); };
            });
        }
        catch (Exception ex) { Fail("エラー: " + ex.Message); }
    }

    // 展開先のファイルがほかのプロセスに使われていないか（素のファイルロックのみ、権限は不使用）
    static bool Busy(string dir)
    {
        // Known program files that may be running from an earlier install; names that do not exist
        // yet are skipped.
        string[] probes = {"RenneVoUpdater.exe","Launcher.exe","RRLaunch.exe",
                           "Red Stone.exe","RedStoneLocalBypassMutex.exe","RenneVoUninstall.exe"};
        foreach (string f in probes)
        {
            string p = Path.Combine(dir, f);
            if (!File.Exists(p)) continue;
            // Opening with FileShare.None fails while another process has the file open. Any
            // exception, including access denied, is reported as busy.
            try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch { return true; }
        }
        return false;
    }

    static void ExtractOver(string zip, string dir)
    {
        // The trailing separator makes the prefix check match whole folder names, so
        // "C:\Games\RenneVo2" does not pass as inside "C:\Games\RenneVo\".
        string baseFull = Path.GetFullPath(dir);
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString())) baseFull += Path.DirectorySeparatorChar;
        using (ZipArchive ar = ZipFile.OpenRead(zip))
        {
            int done = 0, total = ar.Entries.Count;
            foreach (ZipArchiveEntry e in ar.Entries)
            {
                string name = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                // A folder entry has an empty Name or ends in a separator.
                bool isDir = e.Name.Length == 0 || name.EndsWith(Path.DirectorySeparatorChar.ToString());
                string path = Path.GetFullPath(Path.Combine(dir, name.TrimEnd(Path.DirectorySeparatorChar)));
                string check = isDir ? path + Path.DirectorySeparatorChar : path;
                // Every entry is resolved to a full path. Any entry that would land outside the
                // install folder stops the whole extraction with an IOException.
                if (!check.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("展開先がインストール先の外を指しています: " + e.FullName);
                if (isDir) { Directory.CreateDirectory(path); }
                else
                {
                    string parent = Path.GetDirectoryName(path);
                    if (parent != null && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
                    // Creates missing parents first, then overwrites any file already there.
                    e.ExtractToFile(path, true);
                }
                done++;
                // Reports every 500 entries; for example 2,000 of 4,000 done gives 80 +
                // 2000*8/4000 = 84%.
                if (done % 500 == 0)
                {
                    Say(string.Format("展開しています... {0:N0} / {1:N0}", done, total));
                    Pct(80 + done * 8 / Math.Max(1, total));
                }
            }
        }
    }

    static void DownloadWithProgress(string url, string dest)
    {
        // Waits up to 60 s for the response and up to 120 s for each read.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "RenneVoSetup";
        req.Timeout = 60000;
        req.ReadWriteTimeout = 120000;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream src = resp.GetResponseStream())
        using (FileStream dst = File.Create(dest))
        {
            // ContentLength is -1 when the server sends no length, which leads to the count-only
            // message below.
            long total = resp.ContentLength;
            // Reads in 1 MiB chunks.
            byte[] buf = new byte[1 << 20];
            long got = 0;
            DateTime started = DateTime.Now;
            // MinValue forces an update after the first chunk; later updates come at most every
            // 400 ms.
            DateTime lastUi = DateTime.MinValue;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                got += n;
                if ((DateTime.Now - lastUi).TotalMilliseconds > 400)
                {
                    lastUi = DateTime.Now;
                    // The 0.1 s floor keeps the speed division from using zero right after the
                    // start.
                    double sec = Math.Max(0.1, (DateTime.Now - started).TotalSeconds);
                    double mb = got / 1048576.0;
                    if (total > 0)
                    {
                        Say(string.Format("ゲームデータを取得しています... {0:N0} / {1:N0} MB ({2:N1} MB/秒)",
                                          mb, total / 1048576.0, mb / sec));
                        // Maps download progress onto 10–78% with long arithmetic: 415 MB of 830
                        // MB gives 10 + 34 = 44.
                        Pct(10 + (int)(got * 68 / total));
                    }
                    else Say(string.Format("ゲームデータを取得しています... {0:N0} MB", mb));
                }
            }
        }
    }

    /// <summary>
    /// Opens with FileShare.ReadWrite so the log can be read while the updater still writes it.
    /// Returns the last non-blank line minus its first space-separated token, or "" if the file
    /// cannot be read.
    /// </summary>
    static string LastLine(string path)
    {
        try
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader r = new StreamReader(fs))
            {
                string line, last = "";
                while ((line = r.ReadLine()) != null) if (line.Trim().Length > 0) last = line;
                int sp = last.IndexOf(' ');
                // For "a b / c" this returns "b / c". A line with no space, or one starting with a
                // space, is returned whole.
                return sp > 0 ? last.Substring(sp + 1) : last;
            }
        }
        catch { return ""; }
    }
    // "n / 総数" を拾って概算の最終進捗(88-96%)にする
    static int GuessPct(string s)
    {
        try
        {
            int sl = s.IndexOf('/'); if (sl <= 0) return 90;
            int l = sl - 1, r = sl + 1;
            while (l >= 0 && s[l] == ' ') l--;
            while (l >= 0 && char.IsDigit(s[l])) l--;
            while (r < s.Length && s[r] == ' ') r++;
            while (r < s.Length && char.IsDigit(s[r])) r++;
            // int.Parse accepts the space left beside the digits: for "12 / 48", a is "12 " = 12
            // and b is " 48" = 48, giving 88 + 12*8/48 = 90.
            int a = int.Parse(s.Substring(l + 1, sl - l - 1));
            int b = int.Parse(s.Substring(sl + 1, r - sl - 1));
            return b <= 0 ? 90 : 88 + (int)(a * 8L / b);
        }
        catch { return 90; }
    }

    // WScript.Shell 経由で .lnk を作る（追加の権限・依存は不要）
    static void CreateLnk(string lnk, string target, string dir, string desc)
    {
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[]{ lnk });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[]{ target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[]{ dir });
        // ",0" selects the target's first icon.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[]{ target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[]{ desc });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    /// <summary>
    /// Places a desktop link to Launcher.exe. A failure is logged and shown, then held for 2.5 s so
    /// the message can be read before the next status replaces it.
    /// </summary>
    static void MakeShortcut(string dir)
    {
        string logPath = Path.Combine(dir, "setup.log");
        try
        {
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenneVo.lnk");
            CreateLnk(lnk, Path.Combine(dir, "Launcher.exe"), dir, AppName);
            try { File.AppendAllText(logPath, "ショートカット作成: " + lnk + Environment.NewLine); } catch { }
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(logPath, "ショートカット失敗: " + ex + Environment.NewLine); } catch { }
            Say("ショートカットを作れませんでした: " + ex.Message);
            Thread.Sleep(2500);
        }
    }

    // スタートメニューに登録して、アンインストールの入口にする
    static void MakeStartMenu(string dir)
    {
        string logPath = Path.Combine(dir, "setup.log");
        try
        {
            string dirStart = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            Directory.CreateDirectory(dirStart);
            CreateLnk(Path.Combine(dirStart, "RenneVo.lnk"), Path.Combine(dir, "Launcher.exe"), dir, AppName);
            CreateLnk(Path.Combine(dirStart, "RenneVo のアンインストール.lnk"),
                      Path.Combine(dir, "RenneVoUninstall.exe"), dir, "RenneVo をアンインストールします");
            try { File.AppendAllText(logPath, "スタートメニュー作成: " + dirStart + Environment.NewLine); } catch { }
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(logPath, "スタートメニュー失敗: " + ex + Environment.NewLine); } catch { }
        }
    }

    // 本体のレジストリ形式(HKCU\Software\L&K Logic Korea\RenneVo)。
    static void RegisterGameKey(string dir)
    {
        try
        {
            string p = dir.TrimEnd('\\');
            int v = 540;
            int parsed;
            if (int.TryParse(ClientVersion(), out parsed) && parsed >= 1 && parsed <= 65535) v = parsed;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"software\L&K Logic Korea\RenneVo"))
            {
                if (key == null) return;
                key.SetValue("path", p);
                // The install folder's own name; for C:\Games\RenneVo\ the path is stored as
                // C:\Games\RenneVo and this value as RenneVo.
                key.SetValue("Excute Folder", Path.GetFileName(p));
                key.SetValue("Title", "RED STONE");
                key.SetValue("Version", v, RegistryValueKind.DWord);
            }
        }
        catch { }
    }

    // 「アプリと機能」に登録して、標準手順で削除できるようにする
    static void RegisterUninstall(string dir)
    {
        string logPath = Path.Combine(dir, "setup.log");
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                if (key == null) return;
                string p = dir.TrimEnd('\\');
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", ClientVersion());
                key.SetValue("Publisher", AppName);
                key.SetValue("InstallLocation", p);
                // Quoted so that a path with spaces is read as one executable.
                key.SetValue("UninstallString", "\"" + Path.Combine(p, "RenneVoUninstall.exe") + "\"");
                key.SetValue("DisplayIcon", Path.Combine(p, "Launcher.exe"));
                key.SetValue("EstimatedSize", EstimatedSizeKb, RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Written as yyyyMMdd text.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            try { File.AppendAllText(logPath, "アンインストール登録: HKCU\\" + UninstallKey + Environment.NewLine); } catch { }
        }
        catch (Exception ex)
        {
            try { File.AppendAllText(logPath, "アンインストール登録失敗: " + ex + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Safe to call from the worker thread. It shows the error in a box owned by the form on the UI
    /// thread, then unlocks the inputs for a retry.
    /// </summary>
    static void Fail(string m)
    {
        Say("失敗しました");
        form.BeginInvoke((MethodInvoker)delegate {
            MessageBox.Show(form, m, "RenneVo セットアップ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            installBtn.Enabled = true; browseBtn.Enabled = true; pathBox.Enabled = true;
        });
    }
}
