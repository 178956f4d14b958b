/*
 * Drives MainForm end to end through the Window helper: each test makes files, adds them, changes
 * controls found by reflection or by button text, and checks the list columns, the info label and
 * any files written. Printing tests set ZENTEBEX_TOFILE to a folder only while printing and expect
 * the jobs to appear there as PDFs, whose %%Pages: line PrintedPages reads. One test runs
 * Program.Main on its own thread, and the CUPS test looks for new files in ~/PDF.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZenteBex.Tests
{
    /// <summary>
    /// One test a job (../shared/JOBS.md), through MainForm as Program.Main joins it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Looks the method up on the given type rather than on target's runtime type, so protected
        /// handlers such as Control.OnDragDrop can be raised without real input; a name that is not
        /// found makes Invoke throw.
        /// </summary>
        static object Call(object target, Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target, args);
        }

        /// <summary>
        /// Gives a path with the wanted name and extension but one byte of content, for kinds whose
        /// pages can't be read and for names that should be skipped.
        /// </summary>
        static string Junk(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, "x");
            return p;
        }

        /// <summary>
        /// The finally clears the variable even when print throws, so a failed test doesn't send
        /// later tests' jobs to files.
        /// </summary>
        static void PrintToFiles(string dir, Action print)
        {
            Environment.SetEnvironmentVariable("ZENTEBEX_TOFILE", dir);
            try { print(); }
            finally { Environment.SetEnvironmentVariable("ZENTEBEX_TOFILE", null); }
        }

        /// <summary>
        /// Takes the first "%%Pages:" line and parses what follows its 8 characters, e.g. "%%Pages:
        /// 2" gives 2; First throws when the file has no such line.
        /// </summary>
        static int PrintedPages(string file)
        {
            string head = File.ReadAllLines(file).First(l => l.StartsWith("%%Pages:"));
            return int.Parse(head.Substring(8).Trim());
        }

        [Fact]
        public void StartShowsTheWindowAndAddsTheGivenPaths()
        {
            // Three lines fit on one page, so the pages column should read 1.
            string a = Window.Lines(Window.Folder(), "a.txt", 3);
            MethodInfo main = typeof(MainForm).Assembly.GetType("ZenteBex.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main runs on a second thread with the path as its only argument, as a command line
            // would give it.
            var t = new Thread(() => main.Invoke(null, new object[] { new[] { a } }));
            t.Start();
            MainForm f = null;
            // The assignment inside the lambda keeps the form once it shows up among the open
            // forms.
            Window.Until(() => (f = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null);
            var lv = (ListView)typeof(MainForm).GetField("lv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            // The list belongs to Main's thread, so its rows are read through f.Invoke; each row
            // gives "name pages".
            Window.Until(() => (string)f.Invoke(new Func<string>(() =>
                string.Join("|", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[3].Text)))) == "a.txt 1");
            f.Invoke(new Action(f.Close));
            // Closing the form must let Main return; Join gives up after 10 seconds and returns
            // false.
            Assert.True(t.Join(10000));
        }

        [Fact]
        public void FoldersAndDropsAddEachFileOnceWithItsKindAndNoJunk()
        {
            // The subfolder checks that files below the added folder are picked up too.
            string dir = Window.Folder(), sub = Path.Combine(dir, "sub");
            Directory.CreateDirectory(sub);
            Window.Lines(dir, "a10.txt", 1);
            string a9 = Window.Lines(dir, "a9.txt", 1);
            Window.Lines(sub, "b.md", 1);
            // The first five names are one of each office kind, PDF and an unknown extension; the
            // rest are the names the skip rules drop.
            foreach (string n in new[] { "c.docx", "d.xlsx", "f.pptx", "g.pdf", "h.xyz",
                    "~$c.docx", ".hidden", "Thumbs.db", "desktop.ini", "x.lnk", "y.exe", "z.zip" })
                Junk(dir, n);
            string e = Window.Picture(Window.Folder(), "e.png", 2, 2);
            using (var w = new Window())
            {
                w.Add(dir);
                // A drop brings a file already listed and a new one.
                var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { a9, e }), 0, 0, 0,
                    DragDropEffects.Copy, DragDropEffects.Copy);
                // Raises the form's drop handler directly with a file list holding a9.txt, which
                // is already listed, and the new e.png.
                Call(w.Form, typeof(Control), "OnDragDrop", drop);
                // While pages are still counted the pages column shows "…", so the asserts wait
                // until none remain.
                Window.Until(() => !w.Column(3).Contains("…"));
                // a9 before a10 shows numbers compared by value; a9 appearing once shows the
                // repeated drop added nothing.
                Assert.Equal(new[] { "a9.txt", "a10.txt", "b.md", "c.docx", "d.xlsx", "e.png", "f.pptx", "g.pdf", "h.xyz" },
                    w.Column(1));
                Assert.Equal(new[] { "文字", "文字", "文字", "Word", "Excel", "画像", "PowerPoint", "PDF", "そのほか" },
                    w.Column(2));
                // ChooseFile arms its timer before the click, because the file dialog is modal and
                // PerformClick doesn't return until it closes.
                Window.ChooseFile(Window.Lines(Window.Folder(), "i.txt", 1));
                w.Button("＋ ファイルを選ぶ").PerformClick();
                Window.Until(() => !w.Column(3).Contains("…"));
                Assert.Equal("i.txt", w.Column(1).Last());
            }
        }

        [Fact]
        public void TheInfoLineCountsPagesCopiesAndSeparators()
        {
            string dir = Window.Folder();
            using (var w = new Window())
            {
                w.Add(Window.Lines(dir, "a.txt", 137), Window.Picture(dir, "b.png", 4, 4), Junk(dir, "c.xyz"));
                Assert.Equal(new[] { "3", "1", "?" }, w.Column(3));
                // The unknown file is counted apart, so only 3 + 1 = 4 pages are estimated.
                Assert.Equal("3 個・約 4 ページ＋わからない物 1 個", w.Info);
                w.Get<CheckBox>("sep").Checked = true;
                w.Get<NumericUpDown>("copies").Value = 2;
                // With 2 copies the 4 pages become 8; the 3 more match one separator page for each
                // of the 3 listed files.
                Assert.Equal("3 個・約 11 ページ＋わからない物 1 個", w.Info);
            }
        }

        [Fact]
        public void OrderChoicesMovesAndRemovalsArrangeTheList()
        {
            string dir = Window.Folder();
            // Names, dates and kinds disagree on purpose, so each order choice gives a different
            // sequence.
            string b10 = Window.Lines(dir, "b10.txt", 1), a = Junk(dir, "a.pdf"), b9 = Window.Picture(dir, "b9.png", 2, 2);
            File.SetLastWriteTime(b10, new DateTime(2020, 1, 1));
            File.SetLastWriteTime(a, new DateTime(2021, 1, 1));
            File.SetLastWriteTime(b9, new DateTime(2022, 1, 1));
            using (var w = new Window())
            {
                ComboBox order = w.Get<ComboBox>("order");
                // Index 2 keeps rows as added; moving a row by hand returns to it (see the check
                // after ↑).
                order.SelectedIndex = 2;
                w.Add(b10, a, b9);
                Assert.Equal(new[] { "b10.txt", "a.pdf", "b9.png" }, w.Column(1));
                order.SelectedIndex = 0;
                // Index 0 sorts by name with numbers by value, so b9 comes before b10.
                Assert.Equal(new[] { "a.pdf", "b9.png", "b10.txt" }, w.Column(1));
                order.SelectedIndex = 1;
                // Index 1 follows the write times set above, oldest first.
                Assert.Equal(new[] { "b10.txt", "a.pdf", "b9.png" }, w.Column(1));
                order.SelectedIndex = 3;
                Assert.Equal(new[] { "b9.png", "b10.txt", "a.pdf" }, w.Column(1));

                // b10.txt, the last row, is selected and moved up one place.
                w.List.Items[2].Selected = true;
                w.Button("↑").PerformClick();
                Assert.Equal(new[] { "b9.png", "a.pdf", "b10.txt" }, w.Column(1));
                Assert.Equal(2, order.SelectedIndex);
                // The selection stays on the moved row, so Ctrl+Down sent to the form moves it
                // back down.
                Call(w.Form, typeof(Control), "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Down));
                Assert.Equal(new[] { "b9.png", "b10.txt", "a.pdf" }, w.Column(1));

                // A row dragged onto the first row takes its place, also from name order.
                order.SelectedIndex = 0;
                // DragEventArgs carries screen coordinates, so the first row's corner is turned
                // into screen space and nudged inside it.
                var first = w.List.PointToScreen(w.List.Items[0].Bounds.Location);
                var drag = new DragEventArgs(new DataObject(w.List.Items[2]), 0, first.X + 2, first.Y + 2,
                    DragDropEffects.Move, DragDropEffects.Move);
                // In name order the third row is b10.txt; dropped on the first row it becomes
                // first and the order switches away from name order.
                Call(w.List, typeof(ListView), "OnDragDrop", drag);
                Assert.Equal(new[] { "b10.txt", "a.pdf", "b9.png" }, w.Column(1));

                // An unchecked row stays listed but leaves the count in the info line.
                w.List.Items[0].Checked = false;
                Assert.StartsWith("2 個・", w.Info);
                w.List.SelectedItems.Clear();
                w.List.Items[1].Selected = true;
                // ✕ removes only the selected row, a.pdf.
                w.Button("✕").PerformClick();
                Assert.Equal(new[] { "b10.txt", "b9.png" }, w.Column(1));
                w.Button("空にする").PerformClick();
                Assert.Empty(w.Column(1));
                Assert.Equal("ファイルやフォルダをここにドラッグ", w.Info);
                // With nothing listed the info line shows the drop hint and printing is disabled.
                Assert.False(w.Button("印刷する").Enabled);
            }
        }

        [Fact]
        public void ImagesAndTextPrintWithSeparatorsAndRowsEndTicked()
        {
            string dir = Window.Folder(), outDir = Window.Folder();
            using (var w = new Window())
            {
                // 100 lines make 2 pages at 68 a page; the 300×200 picture fills one.
                w.Add(Window.Lines(dir, "a.txt", 100), Window.Picture(dir, "b.png", 300, 200));
                w.Get<CheckBox>("sep").Checked = true;
                PrintToFiles(outDir, w.Print);
                Assert.Equal(new[] { "✓ 印刷に送りました", "✓ 印刷に送りました" }, w.Column(4));
                // The expected names, txt0 and img1 by row, and sep0 and sep1, show one job per
                // file plus one separator for each.
                Assert.Equal(new[] { "img1.pdf", "sep0.pdf", "sep1.pdf", "txt0.pdf" },
                    Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                Assert.Equal(2, PrintedPages(Path.Combine(outDir, "txt0.pdf")));
                Assert.Equal(1, PrintedPages(Path.Combine(outDir, "img1.pdf")));
                Assert.Equal(1, PrintedPages(Path.Combine(outDir, "sep0.pdf")));
                Assert.Equal("2 個を印刷に送りました", w.Info);
            }
        }

        [Fact]
        public void ASecondClickStopsAfterTheCurrentFile()
        {
            string dir = Window.Folder();
            using (var w = new Window())
            {
                w.Add(Window.Lines(dir, "a.txt", 300), Window.Lines(dir, "b.txt", 1), Window.Lines(dir, "c.txt", 1));
                // The stop button is looked up by text right after the first click, so that click
                // must already show it when it returns.
                PrintToFiles(Window.Folder(), delegate {
                    w.Button("印刷する").PerformClick();
                    w.Button("■ 止める").PerformClick();
                    // The wait ends when the go button reads 印刷する again, i.e. the run is over.
                    Window.Until(() => w.Get<Button>("go").Text == "印刷する");
                });
                // Stopping lets the current file finish; the third row, never reached, is marked
                // as stopped.
                Assert.Equal("止めました", w.Column(4)[2]);
                Assert.StartsWith("止めました。", w.Info);
            }
        }

        [Fact]
        public void AHundredPagesOrMoreAskFirstAndNoPrinterIsSaid()
        {
            string outDir = Window.Folder();
            using (var w = new Window())
            {
                // 6800 lines at 68 a page are exactly 100 pages, the smallest count that asks
                // first.
                w.Add(Window.Lines(Window.Folder(), "a.txt", 68 * 100));
                // Index 0 picks a printer and -1 leaves none chosen; both cases must ask before
                // printing.
                foreach (int printer in new[] { 0, -1 })
                {
                    w.Get<ComboBox>("printer").SelectedIndex = printer;
                    string asked = null;
                    // The dialog is closed without an answer, which must cancel the run.
                    Window.OnDialog(d => { asked = d.Text; d.Close(); });
                    PrintToFiles(outDir, w.Print);
                    Assert.Equal("ネコまとめ印刷", asked);
                }
                Assert.Equal("", w.Column(4)[0]);
                // Nothing was printed, so the state column stays empty and no job file exists.
                Assert.Empty(Directory.GetFiles(outDir));
            }
        }

        /// <summary>A small PDF with the given number of pages.</summary>
        static string Pdf(string path, int pages)
        {
            // Object 1 is the catalog and object 2 the page tree; its kids are objects 3 to pages
            // + 2, e.g. "3 0 R 4 0 R" for 2 pages.
            var objs = new System.Collections.Generic.List<string> { "<</Type /Catalog /Pages 2 0 R>>",
                "<</Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(3, pages).Select(i => i + " 0 R")) +
                "] /Count " + pages + ">>" };
            // Each page is an empty A4 page in points.
            for (int i = 0; i < pages; i++) objs.Add("<</Type /Page /Parent 2 0 R /MediaBox [0 0 595 842]>>");
            var sb = new StringBuilder("%PDF-1.4\n");
            var at = new System.Collections.Generic.List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // The file is ASCII, so the builder's length is each object's byte offset, which
                // the xref table needs.
                at.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // The table has one entry more than the objects, for the free object 0; 2 pages give 4
            // objects and a size of 5.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            // Offsets are written as ten zero-padded digits.
            foreach (int o in at) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<</Size ").Append(objs.Count + 1).Append(" /Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }

        [Fact]
        public void TextAndPdfsReachTheCupsQueue()
        {
            // A unique file name lets the job's output be picked out from other files in the
            // folder.
            string name = "queue-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Without ZENTEBEX_TOFILE the jobs go to the real queue, and the output is looked for
            // in ~/PDF.
            string outDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Func<string[]> made = () => Directory.Exists(outDir) ? Directory.GetFiles(outDir) : new string[0];
            string[] before = made();
            using (var w = new Window())
            {
                string dir = Window.Folder();
                w.Add(Pdf(Path.Combine(dir, name + ".pdf"), 2), Window.Lines(dir, "b.txt", 1));
                // 2 PDF pages plus 1 page of text give 3.
                Assert.Equal("2 個・約 3 ページ", w.Info);
                w.Print();
                Assert.Equal(new[] { "✓ 印刷に送りました", "✓ 印刷に送りました" }, w.Column(4));
                // cups-pdf writes each job into the user's PDF folder.
                Window.Until(() => made().Except(before).Count() == 2);
                // The extra second gives the new files time to be finished before one is read.
                Thread.Sleep(1000);
                // Single throws unless exactly one new file starts with the unique name.
                string pdf = made().Except(before).Single(f => Path.GetFileName(f).StartsWith(name));
                // The PDF that came out of the queue must still count 2 pages.
                Assert.Equal(2, Logic.EstimatePages(pdf, Kind.Pdf, File.ReadAllBytes));
            }
        }

        [Fact]
        public void WindowsHostsFailHereAndOnlyFailedRowsStayChecked()
        {
            string dir = Window.Folder();
            using (var w = new Window())
            {
                w.Add(Junk(dir, "a.docx"), Window.Lines(dir, "b.txt", 1), Junk(dir, "c.xyz"));
                PrintToFiles(Window.Folder(), w.Print);
                Assert.Equal(new[] { "✗ Word を印刷できるアプリがありません", "✓ 印刷に送りました",
                    "✗ そのほか を印刷できるアプリがありません" }, w.Column(4));
                // The row that was sent is unticked, while failed rows stay ticked to be tried
                // again.
                Assert.Equal(new[] { true, false, true }, w.List.Items.Cast<ListViewItem>().Select(i => i.Checked).ToArray());
                Assert.StartsWith("1 個を印刷に送りました・2 個はできませんでした", w.Info);

                LinkLabel sendTo = Window.All(w.Form).OfType<LinkLabel>().First(l => l.Text.Contains("送る"));
                // Raises the link's click handler directly with its first link.
                Call(sendTo, typeof(LinkLabel), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(sendTo.Links[0]));
                Assert.Equal("「送る」に入れられませんでした", w.Info);
            }
        }

        [Fact]
        public void PreviewShowsTheSelectedOrFirstPrintableFile()
        {
            string dir = Window.Folder();
            using (var w = new Window())
            {
                w.Add(Junk(dir, "a.docx"));
                w.Button("見本").PerformClick();
                // With only a Word file there is nothing the preview can show, so the info line
                // says so.
                Assert.Equal("見本が見られるのは画像と文字のファイルです", w.Info);
                w.Add(Window.Lines(dir, "b.txt", 1), Window.Picture(dir, "c.png", 2, 2));
                string title = null;
                Window.OnDialog(d => { title = d.Text; d.Close(); });
                w.Button("見本").PerformClick();
                // With no selection the preview skips a.docx and shows the first text or image
                // row.
                Assert.Equal("見本: b.txt", title);
                w.List.Items[2].Selected = true;
                Window.OnDialog(d => { title = d.Text; d.Close(); });
                w.Button("見本").PerformClick();
                // A selected row is previewed instead of the first.
                Assert.Equal("見本: c.png", title);
            }
        }

        [Fact]
        public void TheRecordIsSavedAsCsvWithARowForEachPrintedFile()
        {
            string dir = Window.Folder(), csv = Path.Combine(Window.Folder(), "record.csv");
            using (var w = new Window())
            {
                w.Button("記録を保存").PerformClick();
                // Saving before any printing only sets the info line.
                Assert.Equal("まだ印刷していません", w.Info);
                // The comma in the name forces that cell to be quoted in the CSV.
                w.Add(Window.Lines(dir, "a,b.txt", 1), Junk(dir, "c.xyz"));
                PrintToFiles(Window.Folder(), w.Print);
                Window.ChooseFile(csv);
                w.Button("記録を保存").PerformClick();
                Assert.Equal("記録を保存しました（Excel で開けます）", w.Info);
                byte[] b = File.ReadAllBytes(csv);
                // The file starts with the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, b.Take(3).ToArray());
                string[] rows = File.ReadAllLines(csv, Encoding.UTF8);
                // One header row plus one row for each of the two printed files.
                Assert.Equal(3, rows.Length);
                // The quoted path cell ends right after the name, followed by kind, pages and
                // copies.
                Assert.Contains("a,b.txt\",文字,1,1,", rows[1]);
                Assert.EndsWith(",印刷に送りました", rows[1]);
                Assert.EndsWith(",そのほか を印刷できるアプリがありません", rows[2]);
            }
        }

        [Fact]
        public void SettingsAreSavedOnChangeAndLoadedAtStart()
        {
            using (var w = new Window())
            {
                w.Get<ComboBox>("order").SelectedIndex = 3;
                w.Get<NumericUpDown>("copies").Value = 4;
                w.Get<CheckBox>("sep").Checked = true;
                w.Get<CheckBox>("duplex").Checked = true;
            }
            // Passing true keeps the settings file, so the second window must load what the first
            // saved.
            using (var w = new Window(true))
            {
                Assert.Equal(3, w.Get<ComboBox>("order").SelectedIndex);
                Assert.Equal(4, w.Get<NumericUpDown>("copies").Value);
                Assert.True(w.Get<CheckBox>("sep").Checked);
                Assert.True(w.Get<CheckBox>("duplex").Checked);
            }
            // A printer that is gone and values out of range fall back.
            File.WriteAllText(Path.Combine(Window.ConfDir, "batch-print.txt"), "printer=gone\norder=7\ncopies=0\n");
            using (var w = new Window(true))
            {
                // An unknown printer falls back to the system default printer.
                Assert.Equal(new System.Drawing.Printing.PrinterSettings().PrinterName, w.Get<ComboBox>("printer").SelectedItem);
                Assert.Equal(0, w.Get<ComboBox>("order").SelectedIndex);
                Assert.Equal(1, w.Get<NumericUpDown>("copies").Value);
            }
        }
    }
}
