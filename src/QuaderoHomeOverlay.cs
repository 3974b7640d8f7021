/*
 * A borderless tool-window form that covers a host form's client area while nothing is playing,
 * offering an open link, an update-check link, a file drop target and up to six recent local
 * files. Attach wires it to one host. ShowIdle and HideIdle set the _idle flag, which the host's
 * Move, Resize and VisibleChanged handlers read to decide whether to follow the host or reappear.
 * Each ShowIdle rebuilds the recent list from settings, matches the host's client rectangle on
 * screen, and centers the controls in one column. Files open either through the shared
 * "open-files" command or directly through the player's LoadFiles.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MpvNet.Windows.WinForms
{
    /// <summary>
    /// Quadero's opening surface: a child form owned by the player, shown while no file
    /// is loaded and sized to cover the host's client area.
    /// </summary>
    public sealed class QuaderoHomeOverlay : Form
    {
        /// <summary>
        /// The form, every label and link, and the painted rule all use this palette; each control
        /// sets BackColor to Stage so it blends into the form.
        /// </summary>
        static readonly Color Stage = Color.FromArgb(14, 14, 16);
        static readonly Color Paper = Color.FromArgb(237, 232, 225);
        static readonly Color Dim = Color.FromArgb(138, 132, 124);
        static readonly Color Brass = Color.FromArgb(196, 165, 116);
        static readonly Color Hint = Color.FromArgb(110, 106, 100);

        /// <summary>
        /// _idle records that the overlay should be showing, and stays true even when ShowIdle
        /// returns early because the host is hidden, so the host's VisibleChanged handler can show
        /// it later.
        /// </summary>
        Form? _host;
        bool _idle;

        readonly Label _wordmark = new Label();
        readonly Label _tagline = new Label();
        readonly LinkLabel _open = new LinkLabel();
        readonly LinkLabel _update = new LinkLabel();
        readonly Label _hint = new Label();
        /// <summary>
        /// Holds the recent-files header and links, and its children are replaced on every
        /// RebuildRecent.
        /// </summary>
        readonly FlowLayoutPanel _recent = new FlowLayoutPanel();

        public QuaderoHomeOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Stage;
            ForeColor = Paper;
            DoubleBuffered = true;
            // AllowDrop enables the drag handlers below, and KeyPreview lets the form's KeyDown
            // see Ctrl+O even when a child control has focus.
            AllowDrop = true;
            KeyPreview = true;
            Text = "BrabeNor Home";
            Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);

            _wordmark.AutoSize = true;
            _wordmark.Text = "Quadero";
            _wordmark.Font = new Font("Segoe UI Semibold", 36f, FontStyle.Bold, GraphicsUnit.Point);
            _wordmark.ForeColor = Paper;
            _wordmark.BackColor = Stage;

            _tagline.AutoSize = true;
            _tagline.Text = "打开本地视频，直接播放";
            _tagline.Font = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point);
            _tagline.ForeColor = Dim;
            _tagline.BackColor = Stage;

            _open.Text = "打开视频";
            _open.AutoSize = true;
            _open.BackColor = Stage;
            _open.LinkColor = Paper;
            _open.ActiveLinkColor = Brass;
            _open.VisitedLinkColor = Paper;
            _open.DisabledLinkColor = Dim;
            _open.LinkBehavior = LinkBehavior.AlwaysUnderline;
            _open.Font = new Font("Segoe UI Semibold", 13f, FontStyle.Regular, GraphicsUnit.Point);
            _open.Cursor = Cursors.Hand;
            // TabStop is off on both links, so keyboard focus does not land on them.
            _open.TabStop = false;
            _open.LinkClicked += delegate { OpenFiles(); };

            _update.Text = "检查更新";
            _update.AutoSize = true;
            _update.BackColor = Stage;
            _update.LinkColor = Dim;
            _update.ActiveLinkColor = Brass;
            _update.VisitedLinkColor = Dim;
            _update.DisabledLinkColor = Hint;
            _update.LinkBehavior = LinkBehavior.AlwaysUnderline;
            _update.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
            _update.Cursor = Cursors.Hand;
            _update.TabStop = false;
            // _host is null until Attach runs, and is passed as it stands.
            _update.LinkClicked += delegate { Branding.QuaderoUpdater.CheckManual(_host); };

            // right-click opens too, and it's the natural place for the update check.
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开视频", null, delegate { OpenFiles(); });
            menu.Items.Add("检查更新", null, delegate { Branding.QuaderoUpdater.CheckManual(_host); });
            ContextMenuStrip = menu;

            _hint.AutoSize = true;
            _hint.Text = "也可以把文件拖到这里";
            _hint.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
            _hint.ForeColor = Hint;
            _hint.BackColor = Stage;

            _recent.FlowDirection = FlowDirection.TopDown;
            _recent.WrapContents = false;
            _recent.AutoSize = true;
            _recent.BackColor = Stage;

            Controls.Add(_wordmark);
            Controls.Add(_tagline);
            Controls.Add(_open);
            Controls.Add(_hint);
            Controls.Add(_update);
            Controls.Add(_recent);

            // dropping a file anywhere on the home view opens it
            DragEnter += delegate (object _, DragEventArgs e)
            {
                // Only file-drop data gets the Copy effect; other drags leave Effect unchanged.
                if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
                    e.Effect = DragDropEffects.Copy;
            };
            DragDrop += delegate (object _, DragEventArgs e)
            {
                // The as cast gives null when the payload is not a string array, and an empty
                // array is ignored as well.
                var paths = e.Data?.GetData(DataFormats.FileDrop) as string[];
                if (paths != null && paths.Length > 0)
                    Global.Player.LoadFiles(paths, true, false);
            };

            // Ctrl+O while the home view answers keys is a normal open.
            KeyDown += delegate (object _, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.O && e.Control)
                {
                    // Handled is set before opening so the key is not processed further.
                    e.Handled = true;
                    OpenFiles();
                }
            };

            // This fires on every size change, including the one SyncToHost makes by assigning
            // Bounds.
            Resize += delegate { LayoutIdle(); };
        }

        /// <summary>Attach to the player's host form: it owns us, follows its bounds, and
        /// hides whenever the host is minimized or otherwise not visible.</summary>
        public void Attach(Form host)
        {
            // Attaching the same host again returns here, so its handlers are not subscribed
            // twice.
            if (ReferenceEquals(_host, host)) return;
            _host = host;
            Owner = host;
            host.Move += delegate { SyncToHost(); };
            host.Resize += delegate { SyncToHost(); };
            // Hiding the host hides the overlay without clearing _idle, so when the host is
            // visible again and _idle is still true, ShowIdle restores it.
            host.VisibleChanged += delegate { if (!host.Visible || host.WindowState == FormWindowState.Minimized) Visible = false; else if (_idle) ShowIdle(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW: no alt-tab / taskbar entry ever
                return cp;
            }
        }

        public void ShowIdle()
        {
            _idle = true;
            // _idle is set before this guard, so a request made while the host is hidden is
            // remembered.
            if (_host == null || !_host.Visible || _host.WindowState == FormWindowState.Minimized) return;
            RebuildRecent();
            // The first show passes the host as owner while creating the handle; later shows only
            // toggle Visible.
            if (!IsHandleCreated) Show(_host);
            else Visible = true;
            // The bounds are synced before layout so LayoutIdle centers against the final client
            // size.
            SyncToHost();
            LayoutIdle();
            BringToFront();
        }

        public void HideIdle()
        {
            _idle = false;
            Hide();
        }

        void SyncToHost()
        {
            // Host moves are ignored while not idle, so a hidden overlay is not repositioned.
            if (_host == null || !_idle) return;
            // Converts the client rectangle to screen coordinates, because the overlay is a
            // top-level form: a 1280x720 client area at screen (100,150) gives Bounds
            // (100,150,1280,720).
            Bounds = _host.RectangleToScreen(_host.ClientRectangle);
        }

        void LayoutIdle()
        {
            int cx = ClientSize.Width / 2;
            // For a 1280x720 client, cx is 640 and topY is max(48, 240) = 240; for a
            // 300-pixel-high client, topY is max(48, 30) = 48, so the column never starts above 48
            // px.
            int topY = Math.Max(48, ClientSize.Height / 2 - 120);
            // Each control is centered by subtracting half its AutoSize width, and each following
            // one sits below the previous Bottom with gaps of 8, 28, 14, 18 and 28.
            _wordmark.Location = new Point(cx - _wordmark.Width / 2, topY);
            _tagline.Location = new Point(cx - _tagline.Width / 2, _wordmark.Bottom + 8);
            _open.Location = new Point(cx - _open.Width / 2, _tagline.Bottom + 28);
            _hint.Location = new Point(cx - _hint.Width / 2, _open.Bottom + 14);
            _update.Location = new Point(cx - _update.Width / 2, _hint.Bottom + 18);
            // The panel is centered as if at least 280 wide, so a narrow or empty panel has its
            // left edge at cx - 140.
            _recent.Location = new Point(cx - Math.Max(_recent.Width, 280) / 2, _update.Bottom + 28);
        }

        void RebuildRecent()
        {
            // The old header and links are disposed with their fonts, so a rebuild frees their
            // handles instead of leaving them behind.
            var old = _recent.Controls.Cast<Control>().ToArray();
            _recent.Controls.Clear();
            foreach (var c in old) { c.Font.Dispose(); c.Dispose(); }
            var recent = Global.App.Settings.RecentFiles;
            // A null or empty list leaves the panel empty, with no header.
            if (recent == null || recent.Count == 0) return;
            var header = new Label { AutoSize = true, Text = "最近播放", ForeColor = Dim, BackColor = Stage,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point), Margin = new Padding(0, 0, 0, 8) };
            _recent.Controls.Add(header);
            int shown = 0;
            foreach (var entry in recent)
            {
                // Only links actually added count toward the cap of six, so skipped entries let
                // later ones through.
                if (shown >= 6) break;
                var path = entry;
                // Text from the first '|' on is dropped, so "C:\v\a.mkv|x" becomes "C:\v\a.mkv".
                if (path.Contains('|')) path = path.Substring(0, path.IndexOf('|'));
                // Blank entries and entries containing "://" are skipped, and the next check skips
                // files no longer on disk.
                if (string.IsNullOrWhiteSpace(path) || path.Contains("://")) continue;
                if (!System.IO.File.Exists(path)) continue;
                var name = System.IO.Path.GetFileName(path);
                // A maximum width of 520 with height 0 caps the width but leaves the height free,
                // so long names wrap instead of widening the panel.
                var link = new LinkLabel { AutoSize = true, Text = name, LinkColor = Paper, ActiveLinkColor = Brass,
                    VisitedLinkColor = Paper, BackColor = Stage, Tag = path,
                    Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point),
                    MaximumSize = new Size(520, 0), Margin = new Padding(0, 2, 0, 2) };
                // The path is read from Tag when the link is clicked, not captured as a string.
                link.LinkClicked += delegate { if (link.Tag is string p) Global.Player.LoadFiles(new[] { p }, true, false); };
                _recent.Controls.Add(link);
                shown++;
            }
        }

        static void OpenFiles()
        {
            // Opening goes through the shared command table with no arguments.
            GuiCommand.Current.Commands["open-files"].Invoke(Array.Empty<string>());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // one brass rule under the primary action
            using (var pen = new Pen(Brass, 1f))
            {
                // The rule is drawn on the form surface 4 px above the link's bottom edge,
                // spanning the link's width, so it follows _open to wherever LayoutIdle last
                // placed it.
                int y = _open.Bottom - 4;
                e.Graphics.DrawLine(pen, _open.Left, y, _open.Right, y);
            }
        }
    }
}
