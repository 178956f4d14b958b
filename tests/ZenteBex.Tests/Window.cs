/*
 * Shows a MainForm for the tests and works it through its own controls: private fields are read by
 * reflection, buttons are found by text through a recursive walk of the controls, and Until pumps
 * the message loop on the test thread until a condition holds, so the form's pending work and
 * events run. The dialog helpers arm a Windows Forms timer before the step that opens a modal
 * dialog, since the timer still ticks inside that dialog's loop. The assembly attribute runs the
 * tests one at a time, as they share the settings file and the ZENTEBEX_TOFILE variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenteBex.Tests
{
    /// <summary>
    /// MainForm, shown and used through its own controls as a user would.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// The folder holding batch-print.txt, the settings file the form saves and loads.
        /// </summary>
        public static readonly string ConfDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        public readonly MainForm Form;

        /// <summary>
        /// Unless keepSettings is true the settings file is deleted, so each window starts from
        /// defaults.
        /// </summary>
        public Window(bool keepSettings = false)
        {
            // Program.Main makes this folder before the form saves into it.
            Directory.CreateDirectory(ConfDir);
            if (!keepSettings) File.Delete(Path.Combine(ConfDir, "batch-print.txt"));
            Form = new MainForm();
            Form.Show();
        }

        public T Get<T>(string field)
        {
            // A wrong field name gives a null FieldInfo and throws; a wrong type throws on the
            // cast.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }
        public ListView List { get { return Get<ListView>("lv"); } }
        public string Info { get { return Get<Label>("info").Text; } }

        public Button Button(string text)
        {
            // First throws when no button has exactly this text.
            return All(Form).OfType<Button>().First(b => b.Text == text);
        }
        internal static IEnumerable<Control> All(Control c)
        {
            // Depth first, each control before its children.
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control g in All(k)) yield return g;
            }
        }

        /// <summary>One column of every row: 1 name, 2 kind, 3 pages, 4 state.</summary>
        public string[] Column(int i)
        {
            return List.Items.Cast<ListViewItem>().Select(x => x.SubItems[i].Text).ToArray();
        }

        public void Add(params string[] paths)
        {
            Form.AddPaths(paths);
            // Waits until no pages cell shows "…", i.e. every added file is counted.
            Until(() => !Column(3).Contains("…"));
        }

        public void Print()
        {
            Button("印刷する").PerformClick();
            // Waits for the go button to read 印刷する again, which marks the end of the run.
            Until(() => Get<Button>("go").Text == "印刷する");
        }

        /// <summary>Runs act on the next dialog that the form opens, from inside its modal loop.</summary>
        public static void OnDialog(Action<Form> act)
        {
            // Polls every 200 ms for a visible open form other than MainForm.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += delegate {
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible);
                if (d == null) return;
                // The timer is stopped and disposed before act runs, so act runs once.
                t.Stop();
                t.Dispose();
                act(d);
            };
            t.Start();
        }

        /// <summary>Types a full path into the next file dialog and presses its default button.</summary>
        public static void ChooseFile(string path)
        {
            OnDialog(d => {
                // The file name box is taken to be the first visible, enabled, editable combo box.
                All(d).OfType<ComboBox>().First(c => c.Visible && c.Enabled && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                d.AcceptButton.PerformClick();
            });
        }

        public static void Until(Func<bool> done, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Waits at most seconds, pumping messages every 20 ms; the last check fails the test
            // with "timed out".
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        public static string Folder()
        {
            // A GUID keeps each folder new, so tests never see each other's files.
            string d = Path.Combine(Path.GetTempPath(), "zentebex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Lines(string dir, string name, int count)
        {
            string p = Path.Combine(dir, name);
            File.WriteAllLines(p, Enumerable.Range(1, count).Select(i => "line " + i));
            return p;
        }

        public static string Picture(string dir, string name, int w, int h)
        {
            string p = Path.Combine(dir, name);
            using (var b = new System.Drawing.Bitmap(w, h)) b.Save(p, System.Drawing.Imaging.ImageFormat.Png);
            return p;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
