/*
 * Collects files into a checked list and sends the checked ones to one chosen printer on a
 * background thread. Files arrive by drag and drop, the file dialog or AddPaths, with folders
 * expanded, and a thread-pool pass fills in page estimates. Images and plain text are drawn
 * through PrintDocument by the Pages subclasses. Word, Excel and PowerPoint files go through COM
 * automation, and other files go to SumatraPDF or to the shell's print verbs. The items list is
 * the shared state: most edits are refused while worker is set, and the worker reports each result
 * back through BeginInvoke. Settings are rewritten to a key=value file on every change, and each
 * printed file adds a row to a log that can be saved as CSV.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenteBex {
    internal class MainForm : Form {
        /// <summary>
        /// Amber fills the header band and the print button, Paper is the form background and Ink
        /// colours the header links.
        /// </summary>
        static readonly Color Amber = Color.FromArgb(245, 158, 11);
        static readonly Color Paper = Color.FromArgb(255, 251, 240);
        static readonly Color Ink = Color.FromArgb(18, 18, 18);
        /// <summary>
        /// Settings file read by LoadConf and rewritten by SaveConf. It holds one key=value pair
        /// per line.
        /// </summary>
        static readonly string Conf = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolsavikTools", "batch-print.txt");

        /// <summary>
        /// The files in display order. Fill rebuilds the ListView from this list, and each row's
        /// Tag points back to its Item.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        readonly ListView lv;
        readonly ComboBox printer, order;
        readonly NumericUpDown copies;
        readonly CheckBox sep, duplex;
        readonly Button go;
        readonly Label info;
        /// <summary>
        /// One row per printed file: time, path, kind, pages, copies, printer and result. The
        /// worker adds rows under the lock, and SaveLog writes them under the same lock.
        /// </summary>
        readonly List<string[]> log = new List<string[]>();
        /// <summary>
        /// Next value handed out as Item.Added, so that sorting by Added reproduces the order in
        /// which files came in. Renumber resets it to the item count.
        /// </summary>
        int addedSeq;
        /// <summary>
        /// Set on the UI thread by the stop button and by form closing, and read by the worker
        /// between files and between shell copies. It is volatile so the worker sees the change.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// Non-null while a print run is active, and used everywhere as the busy flag. Run clears
        /// it on the UI thread as its last step.
        /// </summary>
        Thread worker;
        readonly bool pdfOk;

        /// <summary>
        /// Settings captured in Start so that the worker never reads controls. Office fills the
        /// three COM slots lazily, and QuitOffice releases them after the run.
        /// </summary>
        class Job {
            public string Printer, ToFile;
            public int Copies;
            public bool Sep, Duplex;
            public object Word, Excel, Ppt; // 印刷まで終わらせて片づける
        }

        // ---- 印刷するページ ----

        abstract class Pages : IDisposable {
            /// <summary>
            /// Draws zero-based page `page` into `area` and returns true if another page follows.
            /// PrintDoc and Preview call Landscape with the same number just before each Draw.
            /// </summary>
            public abstract bool Draw(Graphics g, Rectangle area, int page);
            public virtual bool Landscape(int page) { return false; }
            public virtual void Dispose() { }
        }

        /// <summary>
        /// Pages for a raster image, one page per frame, so a multi-frame image prints one frame
        /// per sheet. The bytes are read first and the image is built from a MemoryStream, so the
        /// file itself is not held open while printing.
        /// </summary>
        class ImagePages : Pages {
            readonly Image img;
            readonly int frames;
            public ImagePages(string p) {
                img = Image.FromStream(new MemoryStream(File.ReadAllBytes(p)));
                // Formats without a page dimension throw here, and are treated as a single frame.
                try { frames = img.GetFrameCount(FrameDimension.Page); } catch (Exception) { frames = 1; }
            }
            public override bool Landscape(int page) {
                // Size is that of the active frame, so the page's own frame is selected first.
                if (frames > 1) img.SelectActiveFrame(FrameDimension.Page, page);
                return Logic.WantLandscape(img.Size);
            }
            public override bool Draw(Graphics g, Rectangle area, int page) {
                if (frames > 1) img.SelectActiveFrame(FrameDimension.Page, page);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, Logic.Fit(img.Size, area));
                // With 3 frames, pages 0 and 1 return true and page 2 returns false, which ends
                // the document.
                return page + 1 < frames;
            }
            public override void Dispose() {
                img.Dispose();
            }
        }

        /// <summary>
        /// Pages for a text file. The decoded text is wrapped to 92 columns, then split into pages
        /// by line height. It never overrides Landscape, so text always prints portrait.
        /// </summary>
        class TextPages : Pages {
            readonly List<string> lines;
            readonly string title;
            int per;
            /// <summary>
            /// Both fonts belong to this instance and are released in Dispose.
            /// </summary>
            readonly Font font = new Font("MS Gothic", 9.5f);
            readonly Font small = new Font("Yu Gothic UI", 7.5f);
            public TextPages(string p) {
                title = Path.GetFileName(p);
                lines = Logic.Wrap(Logic.DecodeText(File.ReadAllBytes(p)), 92);
            }
            public override bool Draw(Graphics g, Rectangle area, int page) {
                float h = font.GetHeight(g);
                // Lines per page are recomputed on each Draw from the area height minus the
                // 20-pixel header row. For example, an area 1000 high with 15-pixel lines gives
                // 980 / 15 = 65 lines. For 130 lines the total is (130 + 64) / 65 = 2. Page 0
                // returns 65 < 130, which is true, and page 1 returns 130 < 130, which is false.
                per = Math.Max(1, (int)((area.Height - 20) / h));
                int total = Math.Max(1, (lines.Count + per - 1) / per);
                g.DrawString(title + "　" + (page + 1) + " / " + total, small, Brushes.Gray, area.X, area.Y);
                for (int i = 0; i < per && page * per + i < lines.Count; i++)
                    g.DrawString(lines[page * per + i], font, Brushes.Black, area.X, area.Y + 20 + i * h);
                return (page + 1) * per < lines.Count;
            }
            public override void Dispose() {
                font.Dispose();
                small.Dispose();
            }
        }

        // ファイルの前にはさむ紙
        class Separator : Pages {
            readonly string path;
            readonly int n, total;
            public Separator(string p, int n, int total) {
                path = p;
                this.n = n;
                this.total = total;
            }
            public override bool Draw(Graphics g, Rectangle a, int page) {
                using (var big = new Font("Yu Gothic UI", 26f, FontStyle.Bold))
                using (var small = new Font("Yu Gothic UI", 12f))
                using (var pen = new Pen(Color.Black, 3f)) {
                    var c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawRectangle(pen, a.X, a.Y + a.Height / 3, a.Width, a.Height / 3);
                    g.DrawString(Path.GetFileName(path), big, Brushes.Black,
                        new RectangleF(a.X + 10, a.Y + a.Height / 3, a.Width - 20, a.Height / 3 - 40), c);
                    g.DrawString(n + " / " + total + "　　" + Path.GetDirectoryName(path) + "　　" +
                        DateTime.Now.ToString("yyyy/MM/dd HH:mm"), small, Brushes.DimGray,
                        new RectangleF(a.X, a.Y + a.Height * 2 / 3 - 40, a.Width, 34), c);
                }
                // Always false, so each separator is exactly one page.
                return false;
            }
        }

        /// <summary>
        /// Fixed-choice dropdown that starts on its first entry.
        /// </summary>
        static ComboBox Combo(params string[] s) {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            c.Items.AddRange(s);
            c.SelectedIndex = 0;
            return c;
        }
        static Label L(string t) {
            return new Label { Text = t, AutoSize = true, Margin = new Padding(6, 7, 2, 0) };
        }
        static Button B(string t) {
            return new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat };
        }

        public MainForm() {
            // Computed once here. Summary uses it to warn when a PDF is checked but cannot be sent
            // to print.
            pdfOk = CanPrintPdf();
            Text = "ネコまとめ印刷（ファイルをまとめて印刷）";
            BackColor = Paper;
            Font = new Font("Yu Gothic UI", 9.5f);
            // DPI scaling against a 96-DPI design, so the fixed pixel sizes below grow on high-DPI
            // screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(780, 520);
            MinimumSize = new Size(620, 380);
            AllowDrop = true;
            // Lets the form's KeyDown see Ctrl+Up, Ctrl+Down and Delete before the focused control
            // does.
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            // 見出し帯
            var head = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Amber };
            head.Controls.Add(new Label {
                Text = "＝・ω・＝  ネコまとめ印刷",
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold)
            });
            var sendto = new LinkLabel {
                Text = "右クリックの「送る」に入れる",
                Dock = DockStyle.Right, Width = 190,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Ink, ActiveLinkColor = Ink
            };
            // Shows one of two messages depending on the bool returned by Program.AddSendTo.
            sendto.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) {
                info.Text = Program.AddSendTo()
                    ? "エクスプローラーでファイルを選び、右クリック →「送る」→「ネコまとめ印刷」で入れられます"
                    : "「送る」に入れられませんでした";
            };
            var support = new LinkLabel {
                Text = "♥ 応援", Dock = DockStyle.Right, Width = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Ink, ActiveLinkColor = Ink
            };
            support.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) {
                // Any failure to launch the link is ignored.
                try { Process.Start("https://tools.example/batch-print/#support"); } catch (Exception) { }
            };
            head.Controls.Add(sendto);
            head.Controls.Add(support);
            // 帯の左のラベルを最前面に
            head.Controls.OfType<Label>().First().BringToFront();

            // 操作欄（上段）
            var top = new FlowLayoutPanel {
                Dock = DockStyle.Top, Height = 34, Padding = new Padding(6, 4, 6, 0), WrapContents = false
            };
            printer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
            copies = new NumericUpDown { Width = 48, Minimum = 1, Maximum = 99, Value = 1 };
            sep = new CheckBox { Text = "区切りの紙", AutoSize = true };
            duplex = new CheckBox { Text = "両面", AutoSize = true };
            // The selected index is passed to Logic.Sort. Index 2 is the hand-made order: Drop and
            // MoveSel switch to it, and AddPaths and Resort treat it specially.
            order = Combo("名前順", "更新日順", "入れた順", "種類ごと");
            var up = B("↑"); var down = B("↓"); var del = B("✕");
            foreach (Button b in new[] { up, down, del }) {
                b.AutoSize = false; b.Size = new Size(30, 25);
            }
            top.Controls.AddRange(new Control[] {
                L("プリンター"), printer, L("部数"), copies, duplex, sep, L("並び"), order, up, down, del
            });
            var tip = new ToolTip();
            tip.SetToolTip(sep, "ファイルごとに、ファイル名を大きく書いた紙を1枚はさむ（仕分けしやすく）");
            tip.SetToolTip(duplex, "画像・文字のファイルを両面で（プリンターが両面に対応しているとき）。PDF・Office はそのアプリの設定のまま");
            tip.SetToolTip(up, "選んだファイルを上へ（Ctrl+↑）");
            tip.SetToolTip(down, "選んだファイルを下へ（Ctrl+↓）");
            tip.SetToolTip(del, "選んだファイルを外す（Delete）");

            // 下段
            var bottom = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(6, 6, 6, 0),
                FlowDirection = FlowDirection.RightToLeft
            };
            var add = B("＋ ファイルを選ぶ"); var clear = B("空にする"); var prev = B("見本"); var save = B("記録を保存");
            go = new Button {
                Text = "印刷する", AutoSize = true, BackColor = Amber, FlatStyle = FlatStyle.Flat,
                Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold)
            };
            info = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(8, 8, 0, 0) };
            tip.SetToolTip(prev, "選んだ画像・文字のファイルを、印刷したときの形で見る");
            tip.SetToolTip(save, "印刷したファイルの一覧（日時・ページ・結果）を CSV に");
            // The panel flows right to left, so the first control, the print button, sits at the
            // right edge.
            bottom.Controls.AddRange(new Control[] { go, prev, save, info, clear, add });

            // 一覧
            lv = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = false, CheckBoxes = true, AllowDrop = true
            };
            // Column order matches the string array built in Fill: number, name, kind, pages,
            // state.
            lv.Columns.Add("#", 36);
            lv.Columns.Add("ファイル", 330);
            lv.Columns.Add("種類", 80);
            lv.Columns.Add("ページ", 60, HorizontalAlignment.Right);
            lv.Columns.Add("", 220);

            foreach (string s in PrinterSettings.InstalledPrinters) printer.Items.Add(s);
            // A fresh PrinterSettings carries the system default printer, which is used when no
            // saved printer is still installed. LoadConf runs before the change handlers below are
            // attached, so loading does not start SaveConf or Resort.
            LoadConf(new PrinterSettings().PrinterName);

            lv.DragEnter += DEnter;
            lv.DragDrop += Drop;
            // A dragged row is carried as the ListViewItem itself. DEnter and Drop recognise this
            // by its type and reorder instead of adding files.
            lv.ItemDrag += delegate(object s, ItemDragEventArgs e) {
                lv.DoDragDrop(e.Item, DragDropEffects.Move); // 並べ替え用
            };
            // Keeps Item.On in step with the row's checkbox. A row without an Item tag is ignored.
            lv.ItemChecked += delegate(object s, ItemCheckedEventArgs e) {
                var x = e.Item.Tag as Item;
                if (x != null) { x.On = e.Item.Checked; Summary(); }
            };
            DragEnter += DEnter;
            DragDrop += Drop;

            add.Click += delegate {
                using (var d = new OpenFileDialog { Multiselect = true, Title = "印刷するファイルを選ぶ" }) {
                    if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
                }
            };
            // Clearing is refused during a run, because the worker holds its own list of these
            // same Item objects.
            clear.Click += delegate { if (worker == null) { items.Clear(); Fill(); Summary(); } };
            up.Click += delegate { MoveSel(-1); };
            down.Click += delegate { MoveSel(1); };
            del.Click += delegate { Remove(); };
            // Also fires when Drop or MoveSel set the index in code. In that case the re-sort runs
            // on the Added values those methods have just renumbered.
            order.SelectedIndexChanged += delegate { Resort(); SaveConf(); };
            printer.SelectedIndexChanged += delegate { SaveConf(); };
            copies.ValueChanged += delegate { SaveConf(); Summary(); };
            sep.CheckedChanged += delegate { SaveConf(); Summary(); };
            duplex.CheckedChanged += delegate { SaveConf(); };
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.Up) { MoveSel(-1); e.Handled = true; return; }
                if (e.Control && e.KeyCode == Keys.Down) { MoveSel(1); e.Handled = true; return; }
                // Delete is acted on only when the list has focus, so Delete keeps its normal
                // meaning in the other controls.
                if (e.KeyCode == Keys.Delete && lv.Focused) Remove();
            };
            go.Click += delegate {
                // A second click during a run only asks the worker to stop. Run then marks the
                // remaining files as stopped and restores the button text.
                if (worker != null) { stop = true; go.Text = "止めています…"; return; }
                Start();
            };
            prev.Click += delegate { Preview(); };
            save.Click += delegate { SaveLog(); };
            // The worker is a background thread, so it does not keep the process alive once the
            // form has closed.
            FormClosing += delegate { stop = true; };

            // lv is added first, so it is docked last and fills what remains. head is added last,
            // so it is docked first and sits above the top row.
            Controls.Add(lv);
            Controls.Add(top);
            Controls.Add(bottom);
            Controls.Add(head);
            Summary();
        }

        /// <summary>
        /// Dropped files are copied in, and dragged rows are moved. Anything else is refused.
        /// </summary>
        void DEnter(object s, DragEventArgs e) {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : e.Data.GetDataPresent(typeof(ListViewItem)) ? DragDropEffects.Move : DragDropEffects.None;
        }
        /// <summary>
        /// File drops go to AddPaths, which checks for a run itself. A row drop reorders, and is
        /// ignored while printing.
        /// </summary>
        void Drop(object s, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                AddPaths((string[])e.Data.GetData(DataFormats.FileDrop));
                return;
            }
            var d = e.Data.GetData(typeof(ListViewItem)) as ListViewItem;
            if (d == null || worker != null) return;
            var p = lv.PointToClient(new Point(e.X, e.Y));
            var at = lv.GetItemAt(p.X, p.Y);
            var it = (Item)d.Tag;
            // The target is the row under the cursor, or the last position when the drop lands on
            // empty space. Take A B C D with A dropped on C: to = 2, removing A gives B C D, and
            // inserting at 2 gives B C A D. Dropping D on B gives to = 1 and the order A D B C.
            int to = at == null ? items.Count - 1 : items.IndexOf((Item)at.Tag);
            // to is negative only when the row under the cursor no longer maps to an item in the
            // list.
            if (to < 0) return;
            items.Remove(it);
            // With a drop on empty space, to was Count - 1 before the removal. The clamp then
            // inserts at the new end.
            items.Insert(Math.Min(to, items.Count), it);
            Renumber();
            // If the index is not already 2, this fires Resort by Added. The Renumber above makes
            // that re-sort keep the new order. Fill(it) then selects the moved row again.
            order.SelectedIndex = 2; // 動かしたら手で並べと みなす
            Fill(it);
        }

        // ---- ファイルを入れる ----

        public void AddPaths(IEnumerable<string> paths) {
            if (worker != null) return;
            // Folders are replaced by every file beneath them. A folder that cannot be read adds
            // nothing.
            var list = Logic.Expand(paths, Directory.Exists,
                delegate(string d) {
                    try { return Directory.GetFiles(d, "*", SearchOption.AllDirectories); }
                    catch (Exception) { return new string[0]; }
                });
            // Duplicates are found by path, ignoring case, against the items already in the list.
            var have = new HashSet<string>(items.Select(delegate(Item i) { return i.Path; }),
                StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (string p in list) {
                if (have.Contains(p) || !File.Exists(p)) continue;
                // Fill shows a negative Pages value as "…", meaning not yet counted. The
                // background pass below only estimates items whose Pages is still negative.
                var it = new Item { Path = p, Kind = Logic.KindOf(p), Added = addedSeq++ };
                try { it.Modified = File.GetLastWriteTime(p); } catch (Exception) { }
                items.Add(it);
                n++;
            }
            // In hand-made order the new files stay at the end. Any other order re-sorts the whole
            // list.
            if (order.SelectedIndex != 2) Resort(); else Fill();
            info.Text = n + " 個を入れました";
            Summary();
            // ページ数はバックグラウンドで数える
            ThreadPool.QueueUserWorkItem(delegate {
                foreach (Item it in items.Where(delegate(Item x) { return x.Pages < 0; }).ToList()) {
                    it.Pages = Logic.EstimatePages(it.Path, it.Kind, delegate(string p) {
                        var f = new FileInfo(p);
                        return f.Length > 200 * 1024 * 1024 ? new byte[0] : File.ReadAllBytes(p);
                    });
                }
                // BeginInvoke throws once the form's handle is gone. That failure is swallowed, so
                // a count that finishes after closing does nothing.
                try { BeginInvoke(new Action(delegate { Fill(); Summary(); })); } catch (Exception) { }
            });
        }

        void Resort() {
            // Logic.Sort receives all four keys (name, modification time, added number, kind) and
            // picks one by the selected index. The result replaces the contents of items in place.
            var sorted = Logic.Sort(items, order.SelectedIndex,
                delegate(Item i) { return Path.GetFileName(i.Path); },
                delegate(Item i) { return i.Modified; },
                delegate(Item i) { return i.Added; },
                delegate(Item i) { return i.Kind; });
            items.Clear();
            items.AddRange(sorted);
            // Outside hand-made order, Added is rewritten to match the new order. Switching to
            // hand-made order later then keeps whatever order was last shown.
            if (order.SelectedIndex != 2) Renumber();
            Fill();
        }
        void Renumber() {
            // Added becomes each item's position, so sorting by Added reproduces the current
            // order, and new files number on from the count.
            for (int i = 0; i < items.Count; i++) items[i].Added = i;
            addedSeq = items.Count;
        }
        void MoveSel(int d) {
            if (worker != null || lv.SelectedItems.Count == 0) return;
            var sel = lv.SelectedItems.Cast<ListViewItem>().Select(delegate(ListViewItem x) {
                return (Item)x.Tag;
            }).ToList();
            // Indices are processed from the leading edge: top first when moving up, bottom first
            // when moving down. This way a block of rows shifts as one. Indices 2 and 3 moving up
            // swap 2 with 1, then 3 with 2.
            var idx = sel.Select(delegate(Item x) { return items.IndexOf(x); })
                .OrderBy(delegate(int i) { return d < 0 ? i : -i; }).ToList();
            // If any selected row is already at the edge it is heading to, nothing moves.
            if (d < 0 && idx.Min() == 0 || d > 0 && idx.Max() == items.Count - 1) return;
            foreach (int i in idx) {
                Item t = items[i];
                items[i] = items[i + d];
                items[i + d] = t;
            }
            // A manual move switches to added order. Renumber comes first, so the re-sort that
            // the switch starts keeps this order.
            Renumber();
            order.SelectedIndex = 2;
            Fill(sel.ToArray());
        }
        void Remove() {
            if (worker != null) return;
            foreach (ListViewItem it in lv.SelectedItems) items.Remove((Item)it.Tag);
            Fill();
            Summary();
        }

        // ---- 表示 ----

        void Fill(params Item[] select) {
            // BeginUpdate and EndUpdate hold off redrawing until the whole list is rebuilt.
            lv.BeginUpdate();
            lv.Items.Clear();
            for (int i = 0; i < items.Count; i++) {
                Item it = items[i];
                var li = new ListViewItem(new[] {
                    (i + 1).ToString(),
                    Path.GetFileName(it.Path),
                    Logic.KindName(it.Kind),
                    it.Pages > 0 ? it.Pages.ToString() : it.Pages == 0 ? "?" : "…",
                    it.State
                });
                li.Tag = it;
                li.Checked = it.On;
                li.ToolTipText = it.Path;
                if (it.State.StartsWith("✗")) li.ForeColor = Color.FromArgb(180, 35, 24);
                else if (it.State.StartsWith("✓")) li.ForeColor = Color.FromArgb(4, 120, 87);
                lv.Items.Add(li);
                if (select.Contains(it)) li.Selected = true;
            }
            lv.ShowItemToolTips = true;
            lv.EndUpdate();
        }
        void Summary() {
            var on = items.Where(delegate(Item i) { return i.On; }).ToList();
            // During a run, Run owns the status text and the button.
            if (worker != null) return;
            if (on.Count == 0) {
                info.Text = "ファイルやフォルダをここにドラッグ";
                go.Enabled = false;
                return;
            }
            int pages = on.Where(delegate(Item i) { return i.Pages > 0; })
                .Sum(delegate(Item i) { return i.Pages; });
            // Items counted as unknown are those with zero or negative Pages. They are left out of
            // the total.
            int unknown = on.Count(delegate(Item i) { return i.Pages <= 0; });
            // The pages are multiplied by the copies, and separators add one sheet per file, as
            // each is printed once. Files with an unknown count are left out. 3 files with 10
            // pages in all, separators on and 2 copies gives 10 × 2 + 3 = 23.
            int total = pages * (int)copies.Value + (sep.Checked ? on.Count : 0);
            info.Text = on.Count + " 個・約 " + total + " ページ" +
                (unknown > 0 ? "＋わからない物 " + unknown + " 個" : "");
            go.Enabled = true;
            // The warning is added when any checked item is a PDF and CanPrintPdf found no way to
            // print one.
            if (on.Any(delegate(Item i) { return i.Kind == Kind.Pdf; }) && !pdfOk)
                info.Text += "　⚠ PDF を開くアプリが Edge なので PDF は印刷できません（Acrobat Reader か SumatraPDF を入れてください）";
        }

        // ---- 印刷（別スレッド・止められる）----

        void Start() {
            // Only checked items are printed. This list is handed to the worker, which works on it
            // rather than on items.
            var list = items.Where(delegate(Item i) { return i.On; }).ToList();
            if (list.Count == 0) return;
            if (printer.SelectedItem == null) {
                MessageBox.Show(this, "プリンターがありません。Windows の設定でプリンターを追加してください",
                    "ネコまとめ印刷");
                return;
            }
            int total = list.Where(delegate(Item i) { return i.Pages > 0; })
                .Sum(delegate(Item i) { return i.Pages; }) * (int)copies.Value;
            // The estimate here includes copies but not separators. For example, 30 pages × 4
            // copies = 120 asks for confirmation first.
            if (total >= 100 && MessageBox.Show(this, "約 " + total + " ページ印刷します。よろしいですか？",
                    "ネコまとめ印刷", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            foreach (Item i in list) i.State = "待っています";
            Fill();
            stop = false;
            go.Text = "■ 止める";
            // When the environment variable is set, PrintDoc writes each drawn document as
            // name.pdf in that folder. The Office and shell paths ignore it.
            var job = new Job {
                Printer = (string)printer.SelectedItem, Copies = (int)copies.Value,
                Sep = sep.Checked, Duplex = duplex.Checked,
                ToFile = Environment.GetEnvironmentVariable("ZENTEBEX_TOFILE")
            };
            worker = new Thread(delegate() { Run(list, job); }) { IsBackground = true };
            // SetApartmentState must come before Start. The thread is STA, and the Office COM
            // objects are created and used on it.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Works through each file in turn: it marks the state, prints an optional separator,
        /// dispatches by kind and logs the result. Office returns false only when the application
        /// cannot be created, and then Shell is used instead. Any exception marks that file failed,
        /// and the loop goes on to the next one.
        /// </summary>
        void Run(List<Item> list, Job job) {
            int ok = 0, ng = 0;
            for (int n = 0; n < list.Count; n++) {
                Item it = list[n];
                // After a stop request, each remaining file is still visited so that it is marked
                // as stopped.
                if (stop) { Ui(delegate { it.State = "止めました"; Fill(); }); continue; }
                Ui(delegate { it.State = "印刷しています…"; Fill(); });
                // st and it are declared inside the loop, so each queued Ui callback keeps its own
                // file and result.
                string st;
                try {
                    if (!File.Exists(it.Path)) throw new Exception("ファイルが見つかりません");
                    // The separator prints once, whatever the copy count, and is numbered n + 1 of
                    // the files in this run.
                    if (job.Sep) PrintDoc(job, "sep" + n, new Separator(it.Path, n + 1, list.Count), 1);
                    switch (it.Kind) {
                        case Kind.Image:
                            PrintDoc(job, "img" + n, new ImagePages(it.Path), job.Copies);
                            break;
                        case Kind.Text:
                            PrintDoc(job, "txt" + n, new TextPages(it.Path), job.Copies);
                            break;
                        case Kind.Word:
                            if (!Office(job, it, "Word")) Shell(job, it);
                            break;
                        case Kind.Excel:
                            if (!Office(job, it, "Excel")) Shell(job, it);
                            break;
                        case Kind.PowerPoint:
                            if (!Office(job, it, "PowerPoint")) Shell(job, it);
                            break;
                        default:
                            Shell(job, it);
                            break;
                    }
                    st = "✓ 印刷に送りました";
                    ok++;
                } catch (Exception e) {
                    st = "✗ " + e.Message;
                    ng++;
                }
                lock (log) log.Add(new[] {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), it.Path, Logic.KindName(it.Kind),
                    it.Pages > 0 ? it.Pages.ToString() : "", job.Copies.ToString(), job.Printer, st.Substring(2)
                });
                Ui(delegate { it.State = st; Fill(); });
            }
            // The Office applications stay open across files and are shut down once, here, even
            // after a stop.
            QuitOffice(job);
            if (ng > 0 && !stop) Ui(delegate {
                // After a finished run with failures, only the failed files stay checked, so the
                // next print resends just those.
                foreach (Item i in list) i.On = i.State.StartsWith("✗");
                Fill();
            });
            Ui(delegate {
                worker = null;
                go.Text = "印刷する";
                info.Text = (stop ? "止めました。" : "") + ok + " 個を印刷に送りました" +
                    (ng > 0 && !stop ? "・" + ng + " 個はできませんでした（赤い行。直してもう一度「印刷する」で、その分だけ印刷）" : "");
                Program.Trim();
            });
        }

        /// <summary>
        /// Posts to the UI thread. Calls are run in the order they were posted, so the final
        /// cleanup in Run comes after every state update. The exception thrown once the form's
        /// handle is gone is ignored.
        /// </summary>
        void Ui(Action a) { try { BeginInvoke(a); } catch (Exception) { } }

        // ---- 印刷ジョブ ----

        void PrintDoc(Job job, string name, Pages src, int copies) {
            // Takes ownership of src and disposes it along with the document.
            using (Pages p = src)
            using (var doc = new PrintDocument()) {
                doc.PrinterSettings.PrinterName = job.Printer;
                doc.DocumentName = name;
                // StandardPrintController prints without the default progress dialog.
                doc.PrintController = new StandardPrintController();
                // IsValid is false when the stored printer name no longer matches an installed
                // printer.
                if (!doc.PrinterSettings.IsValid) throw new Exception("プリンターが見つかりません");
                if (job.ToFile != null) {
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = Path.Combine(job.ToFile, name + ".pdf");
                }
                // Copies are capped at the driver's maximum where it gives one (Mono gives 0 for
                // CUPS queues). The value is at most 99, so the short cast always fits.
                int most = doc.PrinterSettings.MaximumCopies;
                // With copies 5 and a driver maximum of 3, the driver is asked for 3. Copies and
                // collation are left to the driver, so the pages are drawn once.
                doc.PrinterSettings.Copies = (short)(most > 0 ? Math.Min(copies, most) : copies);
                doc.PrinterSettings.Collate = true;
                // Separators are kept single-sided, even when duplex printing is on.
                if (job.Duplex && doc.PrinterSettings.CanDuplex && !(p is Separator))
                    doc.PrinterSettings.Duplex = Duplex.Vertical;
                int page = 0;
                // page is shared by both handlers. QueryPageSettings runs before each PrintPage,
                // so Landscape sees the page about to be drawn, and PrintPage then advances the
                // counter.
                doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e) {
                    e.PageSettings.Landscape = p.Landscape(page);
                };
                doc.PrintPage += delegate(object s, PrintPageEventArgs e) {
                    e.HasMorePages = p.Draw(e.Graphics, e.MarginBounds, page++);
                };
                doc.Print();
            }
        }

        /// <summary>
        /// Looks for SumatraPDF.exe in a SumatraPDF folder under local app data and under both
        /// Program Files folders. An empty root, from a missing x86 variable, is skipped.
        /// </summary>
        static string Sumatra() {
            string[] roots = {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? ""
            };
            foreach (string r in roots) {
                string p = Path.Combine(r, "SumatraPDF", "SumatraPDF.exe");
                if (r != "" && File.Exists(p)) return p;
            }
            return null;
        }

        // PDF を「印刷」で送れるか（規定アプリが Edge だと印刷の動詞がない）。
        public static bool CanPrintPdf() {
            // SumatraPDF being present is enough to print PDFs.
            if (Sumatra() != null) return true;
            try {
                string tmp = Path.Combine(Path.GetTempPath(), "solsavik-check.pdf");
                // A small file with a .pdf extension is created once in the temp folder and then
                // reused. It exists only so the shell can report the verbs registered for that
                // file type.
                if (!File.Exists(tmp)) File.WriteAllBytes(tmp, new byte[] { 0x25, 0x50, 0x44, 0x46 });
                return new ProcessStartInfo(tmp).Verbs.Any(delegate(string v) {
                    return v.Equals("printto", StringComparison.OrdinalIgnoreCase)
                        || v.Equals("print", StringComparison.OrdinalIgnoreCase);
                });
            } catch (Exception) { return true; }
        }

        void Shell(Job job, Item it) {
            // 関連付けたアプリに印刷させる。PDF は SumatraPDF があれば使う
            string sumatra = it.Kind == Kind.Pdf ? Sumatra() : null;
            if (sumatra != null) {
                // Copies and duplex travel in the settings string. For 2 copies with duplex on it
                // is "2x,duplex".
                string args = "-print-to \"" + job.Printer + "\" -print-settings \"" + job.Copies + "x" +
                    (job.Duplex ? ",duplex" : "") + "\" -silent -exit-when-done \"" + it.Path + "\"";
                using (Process x = Process.Start(new ProcessStartInfo(sumatra, args) {
                        UseShellExecute = false, CreateNoWindow = true })) {
                    // Waits up to 2 × 60000 ms, which is two minutes. A timeout or a non-zero exit
                    // code marks the file failed.
                    if (!x.WaitForExit(2 * 60000)) throw new Exception("SumatraPDF の印刷が終わりません");
                    if (x.ExitCode != 0) throw new Exception("SumatraPDF で印刷できませんでした");
                }
                return;
            }
            var si = new ProcessStartInfo(it.Path) {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true
            };
            string[] verbs;
            try { verbs = si.Verbs; } catch (Exception) { verbs = new string[0]; }
            bool toDefault = job.Printer == new PrinterSettings().PrinterName;
            // printto passes the printer name to the associated application. The plain print verb
            // only reaches the default printer, so it is used only when the default is the target.
            if (verbs.Contains("printto", StringComparer.OrdinalIgnoreCase)) {
                si.Verb = "printto";
                si.Arguments = "\"" + job.Printer + "\"";
            } else if (verbs.Contains("print", StringComparer.OrdinalIgnoreCase) && toDefault) {
                si.Verb = "print";
            } else if (verbs.Contains("print", StringComparer.OrdinalIgnoreCase)) {
                // ふだん使うプリンター以外に送る方法がないアプリ
                throw new Exception("このファイルを開くアプリは、ふだん使うプリンターでしか印刷できません");
            } else {
                throw new Exception(Logic.KindName(it.Kind) + " を印刷できるアプリがありません" +
                    (it.Kind == Kind.Pdf ? "（Acrobat Reader などを入れると印刷できます）" : ""));
            }
            // Each launch prints one copy, and a stop request ends the loop between copies.
            for (int c = 0; c < job.Copies && !stop; c++) {
                using (Process x = Process.Start(si)) {
                    // Process.Start returns null when the shell hands the file to a process that
                    // is already running, and then there is nothing to wait for. A launch still
                    // running after 30 s gets a further 3 s pause. Otherwise the pause is 0.8 s.
                    if (x != null && !x.WaitForExit(30000)) Thread.Sleep(3000);
                    else Thread.Sleep(800);
                }
            }
        }

        /// <summary>
        /// Creates each Office application at most once per run and keeps it in the Job. It returns
        /// false only when creation fails. Errors while opening or printing propagate to Run and
        /// mark the file failed.
        /// </summary>
        bool Office(Job job, Item it, string app) {
            // アプリ1つを使い回す
            dynamic a;
            try {
                if (app == "Word")
                    a = job.Word = job.Word ?? Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
                else if (app == "Excel")
                    a = job.Excel = job.Excel ?? Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                else
                    a = job.Ppt = job.Ppt ?? Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application"));
            } catch (Exception) { return false; }
            // ふだん使うプリンター以外は、既定の書き換えを避けて印刷先だけ切り替える
            bool toDefault = job.Printer == new PrinterSettings().PrinterName;
            if (app == "Word") {
                a.Visible = false;
                a.DisplayAlerts = 0;
                if (!toDefault) a.WordBasic.FilePrintSetup(Printer: job.Printer, DoNotSetAsSysDefault: 1);
                // The document opens read-only and is not added to the recent list. PrintOut is
                // called with Background false, so it returns after printing and not while the job
                // is still being built. Its eighth argument is the copy count.
                dynamic doc = a.Documents.Open(it.Path, false, true, false);
                // The document is closed without saving, even when printing throws.
                try { doc.PrintOut(false, false, 0, "", "", "", 0, job.Copies); }
                finally { doc.Close(false); }
            } else if (app == "Excel") {
                a.Visible = false;
                a.DisplayAlerts = false;
                // The workbook opens read-only, without updating links. The fifth PrintOut
                // argument names the printer for this call only, in the form built by
                // ExcelPrinter.
                dynamic wb = a.Workbooks.Open(it.Path, 0, true);
                try {
                    if (toDefault) wb.PrintOut(Copies: job.Copies);
                    else wb.PrintOut(Type.Missing, Type.Missing, job.Copies, false, ExcelPrinter(job.Printer));
                } finally { wb.Close(false); }
            } else {
                // The presentation opens read-only and without a window. The fourth PrintOut
                // argument is the copy count.
                dynamic pres = a.Presentations.Open(it.Path, -1, 0, 0);
                try {
                    pres.PrintOptions.ActivePrinter = job.Printer;
                    pres.PrintOut(Type.Missing, Type.Missing, "", job.Copies);
                } finally { pres.Close(); }
            }
            return true;
        }

        // Excel の ActivePrinter は「プリンター名 on ポート」の形で渡す。
        static string ExcelPrinter(string name) {
            try {
                using (RegistryKey devices = Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows NT\\CurrentVersion\\Devices")) {
                    string v = devices == null ? null : devices.GetValue(name) as string;
                    if (v != null && v.Contains(",")) return name + " on " + v.Split(',')[1];
                }
            } catch (Exception) { }
            return name;
        }
        /// <summary>
        /// Each application that was created is quit and its COM reference released. Every step has
        /// its own catch, so one failure does not stop the others from being closed.
        /// </summary>
        static void QuitOffice(Job job) {
            object[] apps = { job.Word, job.Excel, job.Ppt };
            foreach (object a in apps) {
                if (a == null) continue;
                try {
                    dynamic d = a;
                    // 変更の保存を聞かれないように
                    if (a == job.Word) d.Quit(false); else d.Quit();
                } catch (Exception) { }
                try { Marshal.FinalReleaseComObject(a); } catch (Exception) { }
            }
        }

        // ---- 見本・記録・設定 ----

        void Preview() {
            // Uses the first selected row, or else the first image or text file in the list.
            Item it = lv.SelectedItems.Count > 0
                ? (Item)lv.SelectedItems[0].Tag
                : items.FirstOrDefault(delegate(Item i) { return i.Kind == Kind.Image || i.Kind == Kind.Text; });
            if (it == null || (it.Kind != Kind.Image && it.Kind != Kind.Text)) {
                info.Text = "見本が見られるのは画像と文字のファイルです";
                return;
            }
            Pages src;
            try {
                // The same Pages classes as printing are used, so the preview matches the printed
                // output.
                src = it.Kind == Kind.Image ? (Pages)new ImagePages(it.Path) : new TextPages(it.Path);
            } catch (Exception e) {
                info.Text = "開けませんでした: " + e.Message;
                return;
            }
            using (src)
            using (var doc = new PrintDocument()) {
                if (printer.SelectedItem != null) doc.PrinterSettings.PrinterName = (string)printer.SelectedItem;
                int page = 0;
                // The preview dialog can render the document more than once, so the page counter
                // goes back to 0 at each start.
                doc.BeginPrint += delegate { page = 0; };
                doc.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e) {
                    e.PageSettings.Landscape = src.Landscape(page);
                };
                doc.PrintPage += delegate(object s, PrintPageEventArgs e) {
                    e.HasMorePages = src.Draw(e.Graphics, e.MarginBounds, page++);
                };
                // Showing the dialog drives the whole rendering, and the document and the Pages
                // are disposed when it closes.
                using (var dlg = new PrintPreviewDialog {
                        Document = doc, Width = 700, Height = 820,
                        Text = "見本: " + Path.GetFileName(it.Path), UseAntiAlias = true })
                    dlg.ShowDialog(this);
            }
        }

        void SaveLog() {
            if (log.Count == 0) { info.Text = "まだ印刷していません"; return; }
            using (var d = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "印刷の記録_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv" }) {
                if (d.ShowDialog(this) == DialogResult.OK) {
                    // UTF-8 with a byte-order mark, which is how Excel recognises the encoding.
                    // Logic.LogCsv turns the rows into text.
                    lock (log) File.WriteAllText(d.FileName, Logic.LogCsv(log), new UTF8Encoding(true));
                    info.Text = "記録を保存しました（Excel で開けます）";
                }
            }
        }

        /// <summary>
        /// Each line is split at its first '=', so a value may itself contain '='. Lines with no
        /// key before '=' are skipped, and an unreadable file leaves every setting at its default.
        /// </summary>
        void LoadConf(string def) {
            var rows = new Dictionary<string, string>();
            try {
                foreach (string l in File.ReadAllLines(Conf)) {
                    int e = l.IndexOf('=');
                    if (e > 0) rows[l.Substring(0, e)] = l.Substring(e + 1);
                }
            } catch (Exception) { }
            string v;
            // The saved printer is used only if it is still installed. Otherwise the default is
            // tried, and if that is absent too, the first printer in the list.
            printer.SelectedItem = rows.TryGetValue("printer", out v) && printer.Items.Contains(v) ? v : def;
            if (printer.SelectedIndex < 0 && printer.Items.Count > 0) printer.SelectedIndex = 0;
            int n;
            // Order must be 0–3 and copies 1–99. Out-of-range or unparsable values leave the
            // control as it is.
            if (rows.TryGetValue("order", out v) && int.TryParse(v, out n) && n >= 0 && n < 4) order.SelectedIndex = n;
            if (rows.TryGetValue("copies", out v) && int.TryParse(v, out n) && n >= 1 && n <= 99) copies.Value = n;
            sep.Checked = rows.TryGetValue("sep", out v) && v == "1";
            duplex.Checked = rows.TryGetValue("duplex", out v) && v == "1";
        }
        /// <summary>
        /// The whole file is rewritten on every setting change, with the same five keys LoadConf
        /// reads. Write errors are ignored.
        /// </summary>
        void SaveConf() {
            try {
                File.WriteAllText(Conf, "printer=" + printer.SelectedItem + "\norder=" + order.SelectedIndex +
                    "\ncopies=" + copies.Value + "\nsep=" + (sep.Checked ? 1 : 0) + "\nduplex=" +
                    (duplex.Checked ? 1 : 0) + "\n", new UTF8Encoding(false));
            } catch (Exception) { }
        }
    }
}
