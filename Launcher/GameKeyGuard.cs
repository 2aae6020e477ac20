/*
 * Lends a shared key under HKEY_CURRENT_USER to a patch folder: every value of the key is saved
 * with its raw type and bytes to a journal file, four values are overwritten, and on exit the
 * journal is written back and deleted. A named mutex, tracked by the owned flag, lets one process
 * at a time do this; Acquire takes it and Restore releases it when done. The expected order is
 * Init, then optionally Recover to return a journal left by a process that never restored, then
 * Snapshot, Apply and finally Restore. Init must come first because keyPath and ourDir start
 * empty, and most methods do nothing while keyPath is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

// レッドストーンは共用キー（例: HKCU\Software\redstone\kor\red.exe）を使う。
// そこへパッチの場所を噛ませる。
//
// 起動のたびに、書き換え前のキー値を型ごと控えてから当方の値に換える。
// 書き換えるのは path / "Excute Folder" / Title / Version。
// 終了時は控えから戻す。前回の控えが残っていれば起動前に回収する。
static class GameKeyGuard {
    /// <summary>
    /// Predefined handle value for HKCU; it is above int.MaxValue, hence the unchecked cast, and
    /// new IntPtr sign-extends it on 64-bit, which is the form the native calls expect.
    /// </summary>
    const int HKEY_CURRENT_USER = unchecked((int)0x80000001);
    /// <summary>
    /// KEY_READ and KEY_WRITE are access masks; RestoreCore ORs them to open the key for both.
    /// </summary>
    const int KEY_READ = 0x20019;
    const int KEY_WRITE = 0x20006;
    const int ERROR_SUCCESS = 0;
    /// <summary>
    /// Either code from a size-only query still means the size in cbData is usable.
    /// </summary>
    const int ERROR_MORE_DATA = 234;

    // 同時起動を直列化する。名前付き Mutex は OS がプロセス終了時に解放する。
    const string MutexName = "RenneVo.GameKeyGuard";

    /// <summary>
    /// Apply writes these two; Version goes in as a DWORD, so 540 is stored as a number, not text.
    /// </summary>
    const string OurTitle = "RED STONE";
    const int OurVersion = 540;

    /// <summary>
    /// Guards mutex, owned and restored against threads of the same process; it does nothing across
    /// processes, which is the mutex's job.
    /// </summary>
    static readonly object sync = new object();
    /// <summary>
    /// Created on first use and kept for the life of the process.
    /// </summary>
    static Mutex mutex;
    static bool owned;            // 自プロセスが借りているか
    static string keyPath = "";   // サブキーのパス（例: Software\redstone\kor\red.exe）
    static string ourDir = "";    // パッチのフォルダ（末尾の \ なし）
    /// <summary>
    /// Set by Restore before it does any work; Init, Apply and Recover clear it again.
    /// </summary>
    static bool restored;         // 二重に戻さない

    // 成否は戻り値（RC）だけで判定する。
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int RegOpenKeyExW(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr result);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int RegCreateKeyExW(IntPtr hKey, string subKey, int reserved, string cls, int options, int samDesired, IntPtr secAttr, out IntPtr result, out int disp);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int RegQueryValueExW(IntPtr hKey, string name, IntPtr reserved, out int type, byte[] data, ref int cbData);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int RegSetValueExW(IntPtr hKey, string name, int reserved, int type, byte[] data, int cbData);

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int RegDeleteValueW(IntPtr hKey, string name);

    [DllImport("advapi32.dll", SetLastError=true)]
    static extern int RegCloseKey(IntPtr hKey);

    // ---------------- 初期化・診断 ----------------

    public static void Init(string gameKeyPath, string installDir)
    {
        // Null inputs become empty strings, so later code never has to check for null.
        if (gameKeyPath == null) gameKeyPath = "";
        if (installDir == null) installDir = "";
        // Trim runs before Trim('\\'), so " \Software\a\b\ " ends as "Software\a\b".
        keyPath = gameKeyPath.Trim().Trim('\\');
        ourDir = installDir.TrimEnd('\\');
        restored = false;
    }

    // 控えと診断ログの置き場（%LOCALAPPDATA%\RenneVo）。
    static string JournalDir()
    {
        string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(lad, "RenneVo");
    }

    public static string JournalPath()
    {
        return Path.Combine(JournalDir(), "gamekey.bak");
    }

    /// <summary>
    /// Every failure is swallowed, so a logging problem never throws into registry code.
    /// </summary>
    static void Log(string msg)
    {
        try {
            string dir = JournalDir();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "gamekey.log");
            try {
                FileInfo fi = new FileInfo(log);
                // Once the log passes 256 KiB it is deleted and starts fresh rather than being
                // rotated.
                if (fi.Exists && fi.Length > 256 * 1024) File.Delete(log);
            } catch { }
            File.AppendAllText(log,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + msg + Environment.NewLine,
                new UTF8Encoding(false));
        } catch { }
    }

    // ---------------- 借用権（Mutex）----------------

    // 借用権を取る。取れなければレジストリには触らない。Release は抱えている時だけ閉じる。
    static bool Acquire()
    {
        lock (sync) {
            // Reentrant within the process: once owned, later calls succeed without touching the
            // mutex again.
            if (owned) return true;
            if (mutex == null) {
                try { mutex = new Mutex(false, MutexName); }
                catch { mutex = null; return false; }
            }
            // A timeout of zero never waits; if another process holds the mutex, this returns
            // false at once.
            try { owned = mutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { owned = true; }   // 前の主が異常終了——借用権は取れた
            catch { owned = false; }
            if (!owned) Log("借用権を取れなかった（別のプロセスが借用中）。キーには触らない");
            return owned;
        }
    }

    // 借用権を手放す。終了時は OS が解放するので、ここの取りこぼしは致命的ではない。
    public static void Release()
    {
        lock (sync) {
            if (!owned) return;
            // Mutex ownership belongs to the thread that acquired it; if another thread calls
            // this, the throw is swallowed and owned is still cleared.
            try { mutex.ReleaseMutex(); } catch { }
            owned = false;
        }
    }

    // ---------------- キーの読み書き ----------------

    static bool OpenOur(int sam, out IntPtr h)
    {
        h = IntPtr.Zero;
        // With no key path there is nothing to open, and h stays IntPtr.Zero.
        if (keyPath.Length == 0) return false;
        return RegOpenKeyExW(new IntPtr(HKEY_CURRENT_USER), keyPath, 0, sam, out h) == ERROR_SUCCESS;
    }

    // ネイティブで値を全部読む（名前・型・生バイト列を落とさない）。
    static List<ValRec> ReadAllValues(IntPtr h, RegistryKey netKey)
    {
        // Names come from the .NET key, but data is read through the native handle so each value
        // keeps its exact REG_* type and bytes instead of a converted object.
        List<ValRec> vals = new List<ValRec>();
        string[] names;
        try { names = netKey.GetValueNames(); }
        catch { return vals; }
        foreach (string nm in names) {
            // An empty name is the key's default value, and it is saved like any other value.
            string name = (nm == null) ? "" : nm;
            int type;
            int cb = 0;
            // The first query passes no buffer and only learns the type and byte count in cb.
            int rc = RegQueryValueExW(h, name, IntPtr.Zero, out type, null, ref cb);
            if (rc != ERROR_SUCCESS && rc != ERROR_MORE_DATA) continue;     // 読めない値は落とす
            byte[] data = new byte[cb];
            if (cb > 0) {
                // If the value grew between the two queries, this returns ERROR_MORE_DATA and the
                // value is skipped.
                rc = RegQueryValueExW(h, name, IntPtr.Zero, out type, data, ref cb);
                if (rc != ERROR_SUCCESS) continue;
                // The second query can report fewer bytes than the first; the array is cut to the
                // bytes actually returned.
                if (cb != data.Length) { byte[] t = new byte[cb]; Array.Copy(data, t, cb); data = t; }
            }
            ValRec r = new ValRec();
            r.Name = name;
            r.Type = type;
            r.Data = data;
            vals.Add(r);
        }
        return vals;
    }

    // キー名・値名にはスペースも日本語も入りうるので、控えの1行 1項目の形式に載せるため
    // base64（UTF-8）に通す。base64 は | を含まないので ReadJournal の区切りに触れない。
    static string B64(string s)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    }

    static string UnB64(string s)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }

    // キーパスの比較用（前後の \ を無視し、大文字小文字も無視）。
    static bool SameKey(string a, string b)
    {
        // For example, "\Software\X" and "software\x\" compare equal here.
        if (a == null) a = "";
        if (b == null) b = "";
        a = a.Trim().Trim('\\');
        b = b.Trim().Trim('\\');
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // 控えを読む。壊れていたら null（触らない・残す）。
    static Journal ReadJournal(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception e) { Log("控えを読めない: " + e.Message); return null; }
        Journal j = new Journal();
        // All three flags must be set at the end, or the journal counts as broken and null is
        // returned.
        bool hasVersion = false, hasKey = false, hasExists = false;
        try {
            foreach (string raw in lines) {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;                       // 未知の行は読み飛ばす（前進互換）
                string k = line.Substring(0, eq), val = line.Substring(eq + 1);
                // If v= appears more than once, the last one decides.
                if (k == "v") {                             // v= は厳密に 1
                    hasVersion = (val == "1");
                } else if (k == "key") {
                    j.Key = UnB64(val);                     // キー名はスペース・日本語を含む → base64
                    hasKey = j.Key.Length > 0;              // key= は必須（空のキー名は受け付けない）
                } else if (k == "exists") {
                    // Any exists value other than 0 or 1 rejects the whole journal.
                    if (val != "0" && val != "1") return null;
                    j.Exists = (val == "1");
                    hasExists = true;
                } else if (k == "val") {                    // 値名は空・スペース・日本語を含みうる → base64
                    string[] f = val.Split('|');
                    if (f.Length != 3) return null;
                    ValRec r = new ValRec();
                    r.Name = UnB64(f[0]);
                    // Bad base64 or a non-numeric type throws here and lands in the catch, which
                    // returns null.
                    r.Type = Int32.Parse(f[1], CultureInfo.InvariantCulture);
                    r.Data = Convert.FromBase64String(f[2]);
                    j.Vals.Add(r);
                }
            }
        } catch (Exception e) {
            Log("控えが壊れている: " + e.Message);
            return null;
        }
        if (!hasVersion) { Log("控えの版が読めない（v=1 が無い）"); return null; }
        if (!hasKey) { Log("控えに key= が無い"); return null; }
        if (!hasExists) { Log("控えに exists= が無い"); return null; }
        return j;
    }

    // ---------------- 借用 ----------------

    // 書く前に元の値を控える。控えられなければ true を返さない
    // （呼び出し側はキーに手を触れない）。
    public static bool Snapshot()
    {
        // Called before any write; Snapshot keeps the mutex even when it returns false, and only
        // Restore lets it go.
        if (!Acquire()) return false;
        if (keyPath.Length == 0) return false;
        try {
            string jp = JournalPath();
            // 同一キーの控えが残っていれば、それを使いまわす。
            if (File.Exists(jp)) {
                // A leftover journal holds the values from before the earlier lend; saving again
                // now would record the patch's own values as the originals.
                Journal oldJ = ReadJournal(jp);
                if (oldJ == null) {
                    // 壊れている控えには触らない
                    Log("控えが壊れているので借用しない: " + jp);
                    return false;
                }
                // 別キーの控えには触らない（控え 1 本 = 借用 1 回）。
                if (!SameKey(oldJ.Key, keyPath)) {
                    Log("控えは別のキー(" + oldJ.Key + ")のものなので借用しない（今のキー: " + keyPath + "）");
                    return false;
                }
                Log("控えが既に在るので新規保存はしない（Restore はその控えで行う）: " + jp);
                return true;     // 借用権あり（後片付けのため）
            }

            // 書く前に元の値を控える: 型ごと・全値。
            // exists=0 はキー自体が無かった印。返却時は当方が作ったのでキーごと消す。
            StringBuilder sb = new StringBuilder();
            // The file is one item per line, such as "v=1", "key=<base64>", "exists=1" and
            // "val=<base64 name>|<type>|<base64 bytes>".
            sb.Append("v=1").Append('\n');
            sb.Append("key=").Append(B64(keyPath)).Append('\n');
            sb.Append("owner=").Append(B64(ourDir)).Append('\n');

            // The .NET open only tests whether the key exists and lists names; the raw reads use
            // the native handle opened below.
            using (RegistryKey nk = Registry.CurrentUser.OpenSubKey(keyPath)) {
                if (nk == null) {
                    sb.Append("exists=0").Append('\n');
                    Log("控え: キーは存在しない（返却時はキーごと消す）");
                } else {
                    sb.Append("exists=1").Append('\n');
                    IntPtr h;
                    if (!OpenOur(KEY_READ, out h)) {
                        Log("控え: キーを開けなかった。キーの書き換えを中止する");
                        return false;
                    }
                    try {
                        List<ValRec> vals = ReadAllValues(h, nk);
                        foreach (ValRec r in vals) {
                            sb.Append("val=").Append(B64(r.Name)).Append('|')
                              .Append(r.Type.ToString(CultureInfo.InvariantCulture)).Append('|')
                              .Append(Convert.ToBase64String(r.Data)).Append('\n');
                        }
                        string[] subs = nk.GetSubKeyNames();
                        foreach (string s in subs) sb.Append("sub=").Append(B64(s)).Append('\n');
                        Log("控え: 値 " + vals.Count + " 個 / サブキー " + subs.Length + " 個");
                    } finally {
                        RegCloseKey(h);
                    }
                }
            }

            string dir = JournalDir();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            byte[] bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
            // WriteThrough plus Flush(true) push the bytes to disk before Apply runs, so a crash
            // right after still leaves the journal for Recover.
            using (FileStream fs = new FileStream(jp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            // 書けたことを読み戻して確かめる。
            string back = File.ReadAllText(jp, new UTF8Encoding(false));
            // Any difference between written and read-back text aborts, and the file is removed so
            // it is never taken as the original state.
            if (back != sb.ToString()) {
                Log("控えの検証に失敗。キーの書き換えを中止する");
                try { File.Delete(jp); } catch { }
                return false;
            }
            return true;
        } catch (Exception e) {
            Log("控えに失敗（キーの書き換えを中止）: " + e.Message);
            // A half-written journal is deleted for the same reason.
            try { File.Delete(JournalPath()); } catch { }
            return false;
        }
    }

    // 借りている時だけ書き換える（path / Excute Folder / Title / Version）。
    public static void Apply()
    {
        // Only the owned flag is checked here, so keeping Snapshot before Apply, and skipping
        // Apply when Snapshot returned false, is up to the caller.
        if (!owned || keyPath.Length == 0) return;
        try {
            // CreateSubKey also creates a missing key; the exists=0 journal case is what lets
            // Restore remove it again.
            using (RegistryKey nk = Registry.CurrentUser.CreateSubKey(keyPath)) {
                if (nk == null) return;
                string dir = ourDir.TrimEnd('\\');
                nk.SetValue("path", dir, RegistryValueKind.String);
                // Gets the last folder name; for ourDir "C:\Games\Patch" it writes "Patch".
                nk.SetValue("Excute Folder", Path.GetFileName(dir), RegistryValueKind.String);
                nk.SetValue("Title", OurTitle, RegistryValueKind.String);
                nk.SetValue("Version", OurVersion, RegistryValueKind.DWord);
            }
            restored = false;     // 同プロセスで再度 Apply したら戻す順番をやり直す
            Log("共用キーを借用: HKCU\\" + keyPath + " path=" + ourDir);
        } catch (Exception e) {
            // 書けなくても起動は止めない
            Log("借用に失敗: " + e.Message);
        }
    }

    // ---------------- 返却 ----------------

    // キーの path が当方のフォルダを指しているか（キーが無い、または値もサブキーも無い空のキーも当方のものとみなす）。
    static bool PointsAtUs(string key)
    {
        try {
            using (RegistryKey nk = Registry.CurrentUser.OpenSubKey(key)) {
                if (nk == null) return true;    // キーが無い＝当方の残骸も無い（返すものも無い）
                object pv = nk.GetValue("path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A key with no path value counts as ours only when it is completely empty.
                if (pv == null) return nk.GetValueNames().Length == 0 && nk.GetSubKeyNames().Length == 0;
                // Trailing backslashes and case are ignored, so "C:\Games\Patch\" matches
                // "c:\games\patch".
                return string.Equals(pv.ToString().TrimEnd('\\'), ourDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
        } catch { return false; }
    }

    // 返却（控えの値を型ごと戻し、当方が足した値は消す）。何度呼ばれても一度だけ行う。
    public static void Restore()
    {
        lock (sync) {
            // Repeat calls in the same process return here without doing anything.
            if (restored) return;
            if (!Acquire()) return;
            // Set before the work runs, so a throw inside RestoreCore still counts as done and is
            // not retried.
            restored = true;
            try {
                RestoreCore();
            } catch (Exception e) {
                Log("返却に失敗: " + e.Message);
            }
            // The mutex is released even when RestoreCore failed.
            Release();
        }
    }

    // 返却本体（呼び出し側が借用権を抱えている）。起動前の点検（Recover）からも呼ぶ。
    static void RestoreCore()
    {
        string jp = JournalPath();
        if (!File.Exists(jp)) { Log("控えが無いので返却するものは無い"); return; }
        Journal j = ReadJournal(jp);
        if (j == null) {
            // 壊れた控えには触らない——レジストリを勝手に復元値で上書きしない。
            // 控えだけ捨てる（次のセッションを塞がない）。
            Log("返却: 控えが壊れているのでレジストリには触らず、控えだけ破棄する");
            try { File.Delete(jp); } catch { }
            return;
        }
        string rkey = j.Key;
        // The journal's key wins; that is the key changed when the journal was written.
        if (keyPath.Length > 0 && !SameKey(rkey, keyPath)) Log("返却: 控えのキー(" + rkey + ")と設定のキー(" + keyPath + ")が違う。控えのキーへ戻す");
        if (!j.Exists) {
            // 当方が作ったキーなので、キーごと削除して元の姿（キー無し）に戻す。
            // path が当方の値を指しているか、キーが空のときだけ消す。
            if (!PointsAtUs(rkey)) {
                Log("返却: キー HKCU\\" + rkey + " は当方を指していないので消さない（控えだけ破棄）");
                try { File.Delete(jp); } catch { }
                return;
            }
            try {
                // With false as the second argument, a key that is already gone does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(rkey, false);
                Log("返却: キーごと削除 HKCU\\" + rkey);
            } catch (Exception e) { Log("返却: キー削除に失敗: " + e.Message); }
            try {
                // Only one level up is removed; for "Software\a\b" the parent "Software\a" goes
                // only when it has no values and no subkeys.
                int slash = rkey.LastIndexOf('\\');
                if (slash > 0) {
                    string parent = rkey.Substring(0, slash);
                    bool pempty = false;
                    using (RegistryKey pk = Registry.CurrentUser.OpenSubKey(parent)) {
                        if (pk != null) pempty = (pk.GetValueNames().Length == 0 && pk.GetSubKeyNames().Length == 0);
                    }
                    if (pempty) {
                        Registry.CurrentUser.DeleteSubKey(parent, false);
                        Log("返却: 空になった親キーも削除 HKCU\\" + parent);
                    }
                }
            } catch (Exception e) { Log("返却: 親キーの後始末: " + e.Message); }
        } else {
            // 値を元の型で書き戻す。控えに無い、当方が足した値（path / Title / Version など）は
            // 削除する = 元の姿に戻す。
            IntPtr h;
            int disp;
            // Opens the key, or creates it again if it has vanished since the lend.
            int rc = RegCreateKeyExW(new IntPtr(HKEY_CURRENT_USER), rkey, 0, null, 0, KEY_READ | KEY_WRITE, IntPtr.Zero, out h, out disp);
            if (rc != ERROR_SUCCESS) {
                Log("返却: キーを開けない rc=" + rc);
                // Returning here keeps the journal, so a later Recover or Restore can try again.
                return;
            }
            try {
                // Registry value names ignore case, so the lookup does too.
                Dictionary<string, bool> want = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (ValRec r in j.Vals) want[r.Name] = true;
                using (RegistryKey nk = Registry.CurrentUser.OpenSubKey(rkey)) {
                    if (nk != null) {
                        foreach (string nm in nk.GetValueNames()) {
                            string n = (nm == null) ? "" : nm;
                            if (want.ContainsKey(n)) continue;
                            // Values absent from the journal were added during the lend, such as
                            // path or Title when the key had none before, and are removed.
                            RegDeleteValueW(h, n);
                            Log("返却: 当方が足した値を削除 " + n);
                        }
                    }
                }
                foreach (ValRec r in j.Vals) {
                    // Raw bytes go back with their recorded type, so REG_EXPAND_SZ, REG_BINARY and
                    // similar values come back unchanged.
                    rc = RegSetValueExW(h, r.Name, 0, r.Type, r.Data, r.Data.Length);
                    if (rc != ERROR_SUCCESS) Log("返却: 値の書き戻しに失敗 " + r.Name + " rc=" + rc);
                }
                Log("返却: 元の値 " + j.Vals.Count + " 個を型ごと復元 HKCU\\" + rkey);
            } finally {
                RegCloseKey(h);
            }
        }
        // The journal is deleted only after the key has been handled, so a crash before this line
        // leaves it for Recover.
        try { File.Delete(jp); } catch (Exception e) { Log("控えの削除に失敗: " + e.Message); }
    }

    // ---------------- 起動前の取り残し回収 ----------------

    // 前回が強制終了・クラッシュで控えを残していれば、起動前（キーを書き換える前）に戻す。
    // 借用権は手放さずに抱えたままにする。
    public static void Recover()
    {
        // On success the mutex stays held, so the following Snapshot's Acquire returns at once
        // through the owned flag.
        if (!Acquire()) return;     // 他プロセスが借りている最中は回収を見送る
        try {
            string jp = JournalPath();
            if (!File.Exists(jp)) return;       // 取り残しが無ければ何もしない
            Journal j = ReadJournal(jp);
            if (j == null) {
                Log("回収: 控えが壊れているのでレジストリには触らず破棄");
                try { File.Delete(jp); } catch { }
                return;
            }
            string key = j.Key;
            if (keyPath.Length > 0 && !SameKey(key, keyPath)) Log("回収: 控えのキー(" + key + ")と設定のキー(" + keyPath + ")が違う");
            // Stays null when the key or its path value is missing or cannot be read.
            string curPath = null;
            try {
                using (RegistryKey nk = Registry.CurrentUser.OpenSubKey(key)) {
                    if (nk != null) {
                        // パスをそのまま読む（未展開）。
                        object pv = nk.GetValue("path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (pv != null) curPath = pv.ToString();
                    }
                }
            } catch { }
            // Without a path there is nothing that shows the old lend is still in place, so only
            // the journal is dropped.
            if (curPath == null) {
                Log("回収: キー(または path)が無いので触らず控えを破棄");
                try { File.Delete(jp); } catch { }
                return;
            }
            // Restores only when path still points at ourDir; a different path means something
            // else has rewritten the key since.
            if (string.Equals(curPath.TrimEnd('\\'), ourDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                Log("回収: 前回の借用が残っていたので返却する");
                // 呼び出し側が借用権を抱えている。
                restored = false;
                RestoreCore();
            } else {
                Log("回収: キーは別の場所(" + curPath + ")を指しているので触らず控えを破棄");
                try { File.Delete(jp); } catch { }
            }
        } catch (Exception e) {
            Log("回収に失敗: " + e.Message);
        }
    }

    // 控えと診断ログを消し、空になった置き場も消す。
    public static void CleanupJournalDir()
    {
        // Deletes the journal whatever its state; calling this during a lend throws away the
        // original values.
        try {
            string jp = JournalPath();
            if (File.Exists(jp)) File.Delete(jp);
            string jdir = JournalDir();
            string log = Path.Combine(jdir, "gamekey.log");
            if (File.Exists(log)) File.Delete(log);
            // The folder is removed only when nothing else is left in it.
            if (Directory.Exists(jdir) && Directory.GetFiles(jdir).Length == 0 && Directory.GetDirectories(jdir).Length == 0)
                Directory.Delete(jdir, false);
        } catch { }
    }

    // ---------------- 内部型 ----------------

    class ValRec
    {
        public string Name;     // 空文字は空の値名
        /// <summary>
        /// Raw REG_* type code, passed back unchanged to RegSetValueExW.
        /// </summary>
        public int Type;
        public byte[] Data;
    }

    class Journal
    {
        /// <summary>
        /// False means the lend created the key, so returning it deletes the whole key.
        /// </summary>
        public bool Exists;                         // 借りる前にキー自体が在ったか
        public string Key = "";                     // 元のキー名（スペース・日本語を含みうる → base64）
        public List<ValRec> Vals = new List<ValRec>();
    }
}
