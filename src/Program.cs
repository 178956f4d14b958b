/*
 * Holds the entry point and the shared decision logic of a batch-printing tool. Program starts the
 * Windows Forms main window, passes any command-line paths to it once it is shown, and then asks
 * Windows to trim the process working set. Program can also add a Send To shortcut that points at
 * this executable. Logic uses no Office or printer calls: it classifies files by extension,
 * expands folders into a deduplicated list, sorts names naturally, estimates page counts, decodes
 * text, fits images, wraps lines and builds a CSV log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZenteBex
{
    static class Program
    {
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);

        // 使い終わった確保領域を OS へ返す。無効でも問題なし。
        public static void Trim()
        {
            // Any failure is swallowed, so calling this can never stop the app.
            try
            {
                GC.Collect();
                // Passing -1 for both the minimum and maximum is the documented way to ask Windows
                // to trim the working set. Collecting first lets freed managed memory be released
                // along with it.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle,
                    new IntPtr(-1), new IntPtr(-1));
            }
            catch (Exception) { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Failures are ignored, so startup continues even if the folder under local
            // application data cannot be created.
            try { Directory.CreateDirectory(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools")); }
            catch (Exception) { }
            // -4 is the per-monitor v2 DPI awareness context. It must be set before any window is
            // created. Older Windows without this export throws, and that is caught.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var f = new MainForm();
            // Paths are added only after the window is shown, so the list control already exists
            // when they arrive.
            if (args.Length > 0) f.Shown += (s, e) => f.AddPaths(args);
            // 窓を出してから、使い終わった領域を OS へ返す
            f.Shown += (s, e) => f.BeginInvoke(new Action(Trim));
            // BeginInvoke in the Shown handler defers Trim until the first paint has finished.
            Application.Run(f);
        }

        // 右クリック→送る→ に「ネコまとめ印刷」を足す
        public static bool AddSendTo()
        {
            // The shortcut is written through the WScript.Shell COM object using late binding. Any
            // COM or file error makes the method return false rather than throw.
            try
            {
                var sendTo = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
                var wsh = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(wsh);
                dynamic lnk = shell.CreateShortcut(Path.Combine(sendTo, "ネコまとめ印刷.lnk"));
                lnk.TargetPath = Application.ExecutablePath;
                // ",0" selects the first icon embedded in the executable.
                lnk.IconLocation = Application.ExecutablePath + ",0";
                lnk.Description = "ファイルをまとめて印刷";
                lnk.Save();
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// 判断だけの部分。Office や印刷に触らないので、サーバーで検証できる。
    /// </summary>
    internal static class Logic
    {
        /// <summary>
        /// Extensions are stored lowercase with the dot, matching what KindOf builds. An extension
        /// appearing in two tables would resolve to the one checked first.
        /// </summary>
        static readonly string[] IMG = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        static readonly string[] TXT = { ".txt", ".csv", ".log", ".md", ".tsv", ".ini", ".json", ".xml" };
        static readonly string[] WORD = { ".doc", ".docx", ".docm", ".rtf", ".odt" };
        static readonly string[] XL = { ".xls", ".xlsx", ".xlsm", ".ods" };
        static readonly string[] PPT = { ".ppt", ".pptx", ".pptm", ".odp" };

        public static Kind KindOf(string path)
        {
            // A path without an extension gives an empty string and so falls through to Other.
            var x = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (IMG.Contains(x)) return Kind.Image;
            if (TXT.Contains(x)) return Kind.Text;
            if (x == ".pdf") return Kind.Pdf;
            if (WORD.Contains(x)) return Kind.Word;
            if (XL.Contains(x)) return Kind.Excel;
            if (PPT.Contains(x)) return Kind.PowerPoint;
            return Kind.Other;
        }

        public static string KindName(Kind k)
        {
            switch (k)
            {
                case Kind.Image: return "画像";
                case Kind.Text: return "文字";
                case Kind.Pdf: return "PDF";
                case Kind.Word: return "Word";
                case Kind.Excel: return "Excel";
                case Kind.PowerPoint: return "PowerPoint";
                default: return "そのほか";
            }
        }

        // フォルダを開いたとき・ドロップしたとき、これは“作り物”なので名簿に入れない。
        // ~$ はOfficeを開いている間にできる鍵の中身。
        public static bool Skip(string path)
        {
            // Null-safe name and extension let callers pass anything without a guard.
            var n = Path.GetFileName(path) ?? "";
            var x = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (n.StartsWith("~$") || n.StartsWith(".") || n.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
            // The extension check is exact and in lowercase, so ".ZIP" is also skipped.
            return new[] { ".lnk", ".exe", ".dll", ".bat", ".cmd", ".ps1", ".zip", ".7z", ".tmp", ".url", ".sys", ".msi" }
                .Contains(x);
        }

        // 受け取ったものの中身を名簿に入る形へ。フォルダは中の印刷できるファイルだけに、重複は一つに。
        public static List<string> Expand(IEnumerable<string> paths,
            Func<string, bool> isDir, Func<string, IEnumerable<string>> list)
        {
            // Folder contents are sorted within each folder, while loose files keep the order they
            // arrived in. Whether subfolders are included depends only on what list returns.
            var outp = new List<string>();
            foreach (var p in paths)
            {
                if (isDir(p))
                {
                    var kids = list(p).Where(f => !Skip(f)).ToList();
                    kids.Sort(Natural);
                    outp.AddRange(kids);
                }
                else if (!Skip(p)) outp.Add(p);
            }
            // seen.Add returns false for a path already seen. Duplicates that differ only in
            // letter case are therefore dropped and the first occurrence is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return outp.Where(seen.Add).ToList();
        }

        // 自然に並べる（9 → 10）。数の部分を数値にして比べる。
        public static int Natural(string a, string b)
        {
            // Full-width digits become ASCII first, so "ファイル９" and "ファイル9" compare as numbers the
            // same way.
            a = HalfWidthDigits(a ?? ""); b = HalfWidthDigits(b ?? "");
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are removed, so "007" and "7" compare equal here. Comparing
                    // lengths first then orders by value without overflow: "file9" against
                    // "file10" gives run lengths 1 and 2, so the result is negative.
                    var na = a.Substring(startA, i - startA).TrimStart('0');
                    var nb = b.Substring(startB, j - startB).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                    continue;
                }
                // Non-digit characters compare one at a time, ignoring case.
                int d = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.OrdinalIgnoreCase);
                if (d != 0) return d;
                i++; j++;
            }
            // When one name is a prefix of the other, the shorter one sorts first. "a" against
            // "a1" gives 0 - 1 = -1.
            return (a.Length - i) - (b.Length - j);
        }

        // 全角の数字を半角へ。名前用。
        static string HalfWidthDigits(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                sb.Append(ch >= '０' && ch <= '９' ? (char)(ch - '０' + '0') : ch);
            return sb.ToString();
        }

        // ページ見込み。PDF はページの印を数える。画像は 1。
        public static int EstimatePages(string path, Kind k, Func<string, byte[]> read)
        {
            // Word, Excel, PowerPoint, Other and any read or parse error all give 0, meaning
            // unknown. An int.Parse overflow also lands in the catch.
            try
            {
                if (k == Kind.Image)
                {
                    return 1;
                }
                if (k == Kind.Pdf)
                {
                    string s = Encoding.ASCII.GetString(read(path));
                    // The lookahead stops "/Type /Pages" tree nodes from being counted as pages.
                    int n = Regex.Matches(s, @"/Type\s*/Page(?![a-zA-Z])").Count;
                    if (n == 0)
                    {
                        // This runs only if no page objects matched, for example when they sit in
                        // compressed object streams. The largest /Count is taken as the total.
                        foreach (Match m in Regex.Matches(s, @"/Count\s+(\d+)"))
                            n = Math.Max(n, int.Parse(m.Groups[1].Value));
                    }
                    return n;
                }
                if (k == Kind.Text)
                {
                    // ここは見込み（1行 92 桁・1ページ 68 行）。
                    string t = DecodeText(read(path));
                    int lines = 0;
                    foreach (var ln in t.Replace("\r\n", "\n").Split('\n'))
                        lines += Math.Max(1, (int)Math.Ceiling(Width(ln) / 92.0));
                    return Math.Max(1, (int)Math.Ceiling(lines / 68.0));
                }
            }
            catch (Exception) { }
            return 0;
        }

        // 画像の横が縦より（5% を超えて）長ければ横向き。
        public static bool WantLandscape(Size img) { return img.Width > img.Height * 1.05; }

        // 表示の幅（半角=1・全角=2・タブ=4）。文字コード 255 より大きいものは全角。
        static int Width(string s) { int w = 0; foreach (char c in s) w += c > 255 ? 2 : (c == '\t' ? 4 : 1); return w; }

        public static string DecodeText(byte[] b)
        {
            // A UTF-8 BOM, then a UTF-16 little-endian BOM, is detected and stripped before
            // decoding.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            // The strict UTF-8 decoder throws on invalid bytes. Text that is not valid UTF-8 is
            // then read as code page 932.
            try { return new UTF8Encoding(false, true).GetString(b); } catch (Exception) { return Encoding.GetEncoding(932).GetString(b); }
        }

        /// <summary>
        /// 画像を縦横比のまま area に収め、中央に置く。
        /// area は用紙の印刷できる範囲。
        /// </summary>
        public static RectangleF Fit(SizeF img, RectangleF area)
        {
            // A zero or negative size cannot be scaled, so the whole area is returned.
            if (img.Width <= 0 || img.Height <= 0) return area;
            // Example: a 400×200 image in a 100×100 area at the origin gives s = min(0.25, 0.5) =
            // 0.25. The result is 100×50 at y = 25.
            float s = Math.Min(area.Width / img.Width, area.Height / img.Height);
            float w = img.Width * s, h = img.Height * s;
            return new RectangleF(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        /// <summary>
        /// 文字列を横幅で折り返す。
        /// 全角を 2 数えるので、あふれて切れない。
        /// </summary>
        public static List<string> Wrap(string text, int cols)
        {
            var outp = new List<string>();
            // Lone CR is also treated as a line break.
            var logical = text.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var ln in logical.Split('\n'))
            {
                // Tabs become four spaces, matching the width of 4 that Width gives a tab in page
                // estimates.
                var s = ln.Replace("\t", "    ");
                var sb = new StringBuilder();
                int w = 0;
                foreach (char ch in s)
                {
                    int c = ch > 255 ? 2 : 1;
                    // The line breaks before a character that would push the width past cols, so
                    // no row is wider than cols.
                    if (w + c > cols) { outp.Add(sb.ToString()); sb.Clear(); w = 0; }
                    sb.Append(ch); w += c;
                }
                outp.Add(sb.ToString());
            }
            return outp;
        }

        // 記録 CSV
        public static string LogCsv(IEnumerable<string[]> rows)
        {
            // The header has seven columns, so each row should supply seven cells in that order.
            var sb = new StringBuilder("日時,ファイル,種類,ページ見込み,部数,プリンター,結果\r\n");
            foreach (var r in rows) sb.Append(string.Join(",", r.Select(Cell))).Append("\r\n");
            return sb.ToString();
        }
        static string Cell(string v)
        {
            v = v ?? "";
            // A cell containing a comma, quote, CR or LF is quoted, and any quotes inside are
            // doubled. Null is written as empty.
            return (v.IndexOfAny(new char[] { ',', '\"', '\r', '\n' }) >= 0) ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        // 並べ替え（0=ファイル名・1=更新日時・2=追加順・それ以外=種類）
        public static List<T> Sort<T>(List<T> items, int how,
            Func<T, string> name, Func<T, DateTime> date, Func<T, int> added, Func<T, Kind> kind)
        {
            // The list is copied, so the caller's list is left unchanged. Ties fall back to
            // insertion order, so the result does not depend on List.Sort being unstable. The
            // order by kind follows the enum declaration order.
            var outp = items.ToList();
            if (how == 0) outp.Sort((a, b) => { int c = Natural(name(a), name(b)); return c != 0 ? c : added(a) - added(b); });
            else if (how == 1) outp.Sort((a, b) => { int c = date(a).CompareTo(date(b)); return c != 0 ? c : added(a) - added(b); });
            else if (how == 2) outp.Sort((a, b) => added(a) - added(b));
            else outp.Sort((a, b) => { int c = ((int)kind(a)).CompareTo((int)kind(b)); return c != 0 ? c : Natural(name(a), name(b)); });
            return outp;
        }
    }

    /// <summary>何で作ったファイルか（見た目の呼び名は Logic.KindName）</summary>
    enum Kind { Image, Text, Pdf, Word, Excel, PowerPoint, Other }
}
