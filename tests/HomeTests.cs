/*
 * End-to-end tests of the idle home view. Each test builds and shows the real main window, waits
 * for the overlay that mpv's idle state brings up, and drives it by calling its protected handlers
 * through reflection. Modal dialogs are answered from a timer, and waits poll with a 15-second
 * limit. All tests share the static Global player and settings, so the settings folder is
 * redirected and tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MpvNet;
using MpvNet.Windows.WinForms;
using MpvNet.Windows.WinForms.Branding;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quadero.Tests
{
    /// <summary>Each test starts the player window as the program does and works the home view it shows.</summary>
    public class HomeTests : IDisposable
    {
        /// <summary>
        /// Created once per run; declared before Clip because static initializers run in text order
        /// and MakeClip needs the folder.
        /// </summary>
        static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadero-tests")).FullName;
        static readonly string Clip = MakeClip(Path.Combine(Temp, "clip.y4m"));
        readonly MainForm _main;
        readonly QuaderoHomeOverlay _home;

        public HomeTests()
        {
            // the settings land in this folder, not the user's; Global is not named here, as Mono
            // initializes it when it compiles a method that names it
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp);
            _main = new MainForm();
            _main.Show();
            // The home view is a separate form owned by the main window; Single fails the test
            // unless exactly one is present.
            _home = _main.OwnedForms.OfType<QuaderoHomeOverlay>().Single();
            // The overlay appears only after mpv reports idle on its own thread and the window
            // runs the BeginInvoke'd call, so messages must be pumped until then.
            Until(() => _home.Visible);
        }

        /// <summary>
        /// Closing the window makes the player quit mpv and join its event thread before the next
        /// test builds a new window.
        /// </summary>
        public void Dispose() => _main.Close();

        [Fact]
        public void HomeViewCoversClientAreaAndFollowsWindow()
        {
            Until(() => _home.Bounds == _main.RectangleToScreen(_main.ClientRectangle));
            var before = _home.Location;
            // moved from outside, as a user moves it: Mono's top-level X window is the host's WholeWindow
            var x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd").GetMethod("ObjectFromHandle").Invoke(null, new object[] { _main.Handle });
            // WaitForExit ensures the move was sent before polling; the location check then proves
            // the overlay really moved.
            Process.Start("xdotool", $"windowmove {x11.GetType().GetProperty("WholeWindow").GetValue(x11)} 200 150").WaitForExit();
            Until(() => _home.Bounds == _main.RectangleToScreen(_main.ClientRectangle) && _home.Location != before);
            _main.Hide();
            // Checked without waiting, so hiding the owner must hide the overlay at once.
            Assert.False(_home.Visible);
            _main.Show();
            Until(() => _home.Visible);
        }

        [Fact]
        public void DroppedFilesPlay()
        {
            // Calling the protected handler directly needs no real drag session.
            Raise(_home, "OnDragDrop", Drag(new DataObject(DataFormats.FileDrop, new[] { Clip })));
            Plays(Clip);
        }

        [Fact]
        public void DropsWithoutFilesAreIgnored()
        {
            var recent = Global.App.Settings.RecentFiles.ToArray();
            var text = Drag(new DataObject(DataFormats.Text, "a.mkv"));
            Raise(_home, "OnDragEnter", text);
            // A text-only payload must leave the effect at the None that Drag starts with, which
            // refuses the drop.
            Assert.Equal(DragDropEffects.None, text.Effect);
            Raise(_home, "OnDragDrop", text);
            // The right format with an empty file list leaves nothing to play.
            Raise(_home, "OnDragDrop", Drag(new DataObject(DataFormats.FileDrop, new string[0])));
            Assert.Equal(recent, Global.App.Settings.RecentFiles);
        }

        [Fact]
        public void RecentListShowsSixExistingLocalFilesAndPlaysOne()
        {
            var files = Enumerable.Range(1, 7).Select(i => Path.Combine(Temp, $"recent{i}.y4m")).ToArray();
            foreach (var f in files) File.Copy(Clip, f, true);
            Global.App.Settings.RecentFiles.Clear();
            // The list holds recent1 with "|12" extra data, then a URL, a blank entry and a
            // missing file, then recent2 to recent7.
            Global.App.Settings.RecentFiles.AddRange(new[] { files[0] + "|12", "https://example.com/a.mkv", " ", Path.Combine(Temp, "gone.mkv") }.Concat(files.Skip(1)));
            _home.ShowIdle();
            var shown = Recent();
            // Expected: the header, then recent1 to recent6, since the suffix is cut, the three
            // non-file entries are skipped and the seventh file falls past six.
            Assert.Equal(new[] { "最近播放" }.Concat(files.Take(6).Select(Path.GetFileName)), shown.Select(c => c.Text));
            // shown[0] is the header, so shown[3] is the third file link, recent3, which is
            // files[2].
            Raise(shown[3], "OnLinkClicked", new LinkLabelLinkClickedEventArgs(((LinkLabel)shown[3]).Links[0]));
            Plays(files[2]);
        }

        [Fact]
        public void CtrlOOpensDialogAndPlaysThePick()
        {
            var recent = Global.App.Settings.RecentFiles.ToArray();
            var ctrlO = new KeyEventArgs(Keys.Control | Keys.O);
            // On cancel the key must still be marked handled and nothing may be recorded.
            Modal(f => f.CancelButton.PerformClick(), () => Raise(_home, "OnKeyDown", ctrlO));
            Assert.True(ctrlO.Handled);
            Assert.Equal(recent, Global.App.Settings.RecentFiles);
            // Then the clip's path is typed into the dialog's focused control and accepted.
            Modal(f => { f.ActiveControl.Text = Clip; f.AcceptButton.PerformClick(); }, () => Raise(_home, "OnKeyDown", ctrlO));
            Plays(Clip);
        }

        [Fact]
        public void UpdateCheckTellsNewerCurrentOrFailed()
        {
            // For null nothing is started, so the request fails and the connection message is
            // expected.
            Assert.Contains("无法连接", CheckForUpdates(null));
            Assert.Contains("有新版本 9.9.9", CheckForUpdates("9.9.9"));
            Assert.Contains("已是最新版本", CheckForUpdates(typeof(QuaderoUpdater).Assembly.GetName().Version.ToString(3)));
            Assert.Contains("不是版本号", CheckForUpdates("soon"));
        }

        string CheckForUpdates(string? served)
        {
            // Runs the script four directories above the test binaries with the version it should
            // serve.
            var stub = served == null ? null : Process.Start("sh", $"{AppDomain.CurrentDomain.BaseDirectory}/../../../../stubs/update-server {served}");
            try
            {
                // Polls until the URL answers, so the menu click does not race the server's start.
                if (stub != null) Until(() => { try { new WebClient().DownloadString(Global.App.Settings.UpdateUrl); return true; } catch (WebException) { return false; } });
                string? message = null;
                // The second context-menu item runs the check; Mono's message box keeps its text
                // in the private msgbox_text field, and closing it lets the blocking click return.
                Modal(f => { message = (string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f); f.Close(); },
                    () => _home.ContextMenuStrip.Items[1].PerformClick());
                return message!;
            }
            finally { stub?.Kill(); stub?.WaitForExit(); }
        }

        /// <summary>
        /// The single flow panel holds the header label followed by one link per recent file.
        /// </summary>
        Control[] Recent() => _home.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().ToArray();

        /// <summary>The home view hides while the file plays, then comes back with it first in the recent list.</summary>
        void Plays(string path)
        {
            // The view hides when mpv leaves idle to play and returns when the two-second clip
            // ends.
            Until(() => !_home.Visible);
            Assert.Equal(path, Global.App.Settings.RecentFiles[0]);
            Until(() => _home.Visible);
            // Index 1, because index 0 is the header.
            Assert.Equal(Path.GetFileName(path), Recent()[1].Text);
        }

        static DragEventArgs Drag(IDataObject data) => new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);

        /// <summary>
        /// Calls the protected On* handler as if the event had fired; only non-public instance
        /// methods are looked up.
        /// </summary>
        static void Raise(Control target, string method, EventArgs e) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { e });

        /// <summary>Runs open, and answers the modal form it shows (Mono's dialogs are plain forms).</summary>
        static void Modal(Action<Form> answer, Action open)
        {
            // Ticks arrive through the message loop the modal dialog runs, so answer can act while
            // open is still blocked.
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (form == null) return;
                    // Stopped before answering, so a later tick cannot answer a dialog twice.
                    timer.Stop();
                    answer(form);
                };
                timer.Start();
                // Returns once the dialog closes; disposing the timer then ends polling even if no
                // modal form appeared.
                open();
            }
        }

        static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // Runs queued window messages, including the BeginInvoke calls from mpv's thread,
                // which the waiting test thread would otherwise never process.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>A two-second 16x16 YUV4MPEG2 video.</summary>
        static string MakeClip(string path)
        {
            // Each frame is a "FRAME" line plus 4:2:0 planes: 256 luma bytes and two 64-byte
            // chroma planes, 384 bytes.
            var frame = Encoding.ASCII.GetBytes("FRAME\n").Concat(new byte[16 * 16 * 3 / 2]).ToArray();
            // F10:1 is 10 frames per second, so 20 frames last two seconds.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("YUV4MPEG2 W16 H16 F10:1 C420jpeg\n").Concat(Enumerable.Repeat(frame, 20).SelectMany(b => b)).ToArray());
            return path;
        }
    }
}
