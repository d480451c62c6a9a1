/*
 * Builds the scanner's main window: a black header with a connection pill, a row of action
 * buttons, a left navigation column, a status bar, and five stacked pages (truck info, fault
 * codes, live data, aftertreatment, settings), with one page shown at a time. Each action does its
 * adapter work on the thread pool through the one shared Session and stores the outcome in the
 * last-scan field. RenderAll then rebuilds every page's cards from that result. A 500 ms UI timer
 * pulls live snapshots, rebuilds the live tiles only when the set of shown names changes, and
 * feeds the same snapshot to the aftertreatment gauges. Session log messages are marshalled back
 * to the UI thread and shown in the status bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanraTec
{
    /// <summary>
    /// Owns one Session for the form's lifetime. Every scan, clear, demo and live-data call goes
    /// through it, and it is disposed when the form closes.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared adapter connection. FormClosing stops the live timer before disposing it, so no
        /// tick can reach a disposed session.
        /// </summary>
        private readonly Session session = new Session();
        /// <summary>
        /// The result every page renders from. It is null until a scan, demo or VIN lookup, and
        /// pages tell those apart by its Demo flag and by Protocol == "VIN lookup".
        /// </summary>
        private ScanResult last;
        /// <summary>
        /// The first result that still had faults when a clear was requested, kept so the PDF can
        /// show before and after. A new scan or demo resets it to null.
        /// </summary>
        private ScanResult beforeClear;
        /// <summary>
        /// Time of the most recent clear. It is passed to the PDF together with beforeClear and
        /// reset by every new scan or demo.
        /// </summary>
        private DateTime? clearedAt;
        private Label status, pill;
        /// <summary>
        /// truckFlow, codesFlow and svcFlow are vertical card lists. liveFlow is a wrapping tile
        /// grid. dpfFlow holds the aftertreatment gauge tiles and is re-inserted into svcFlow on
        /// each RenderService.
        /// </summary>
        private FlowLayoutPanel truckFlow, codesFlow, liveFlow, dpfFlow;
        private Panel content;
        /// <summary>
        /// pages and nav share indexes (0 truck, 1 codes, 2 live, 3 aftertreatment, 4 settings),
        /// and ShowPage, the nav Paint handler and the page checks elsewhere all depend on that
        /// order.
        /// </summary>
        private readonly List<Panel> pages = new List<Panel>();
        private readonly List<Button> nav = new List<Button>();
        private Button bScan, bVin, bClear, bDemo, bSave, bLive;
        private ComboBox heavyPick, lightPick;
        private TextBox vinBox;
        private Timer liveTimer;
        /// <summary>
        /// Index of the visible page. Each nav button's Paint handler compares it with its own
        /// index to decide whether to draw the accent bar.
        /// </summary>
        private int page;
        /// <summary>
        /// Maps a live value's name to the big value label on its tile. It is rebuilt together with
        /// the tiles whenever the shown set of names changes.
        /// </summary>
        private readonly Dictionary<string, Label> liveTiles = new Dictionary<string, Label>();
        /// <summary>
        /// Signature of the currently built live tiles (names joined with "|"). Setting it to ""
        /// forces the next RefreshLive to rebuild all tiles.
        /// </summary>
        private string liveShown = "";
        /// <summary>
        /// Gauge tiles for the current truck, keyed by value name. Scan and demo empty it, and
        /// RefreshDpf and RenderService treat an empty map as "no readings yet".
        /// </summary>
        private readonly Dictionary<string, Panel> dpfTiles = new Dictionary<string, Panel>();
        private FlowLayoutPanel svcFlow;
        /// <summary>
        /// Created in BuildDpfPage with an audit writer, so every service event lands in the file
        /// the history card reads.
        /// </summary>
        private ServiceManager service;

        public MainForm()
        {
            // The window title carries the running version, the same string the update installer
            // compares against.
            Text = "LanraTec " + Program.Version;
            Size = new Size(1220, 800);
            MinimumSize = new Size(940, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Font(10f);

            // Prefers the embedded icon resource and falls back to the icon associated with the
            // executable. Any failure is swallowed and leaves the default form icon.
            try
            {
                using (var icon = GetType().Assembly.GetManifestResourceStream("LanraTec.icon.ico"))
                    Icon = icon != null ? new Icon(icon) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // Fill first, then the top/bottom/left strips (dock fill must be added first).
            content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 10), BackColor = Theme.Bg };
            Controls.Add(content);
            // The nav, action bar and header are added in this order so the header docks above the
            // action bar and both sit above the left nav column.
            Controls.Add(BuildNav());
            Controls.Add(BuildActions());
            Controls.Add(BuildHeader());

            // One-line status bar that nearly every action writes to. Problem puts only the first
            // line of a message here.
            status = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = Theme.Panel,
                ForeColor = Theme.Muted,
                Padding = new Padding(14, 7, 0, 0),
                Font = Theme.Mono(9f),
                Text = "Ready. Plug the adapter into the truck, key ON, then press AUTO SCAN."
            };
            // Added after the other strips, so it docks across the full width at the bottom, under
            // the nav column as well.
            Controls.Add(status);

            // Pages must be added in the same order as the nav names in BuildNav, because ShowPage
            // links button n to pages[n].
            pages.Add(BuildTruckPage());
            pages.Add(BuildCodesPage());
            pages.Add(BuildLivePage());
            pages.Add(BuildDpfPage());
            pages.Add(BuildSettingsPage());
            // All pages start hidden (see Page), and ShowPage(0) reveals the truck page.
            foreach (var p in pages) content.Controls.Add(p);
            // Runs before liveTimer exists. With index 0 the timer check in ShowPage is never
            // reached, and RenderService tests for a null timer.
            ShowPage(0);
            RenderAll();

            // A Windows Forms timer, so RefreshLive runs on the UI thread and can touch controls
            // directly.
            liveTimer = new Timer { Interval = 500 };
            liveTimer.Tick += (s, e) => RefreshLive();
            // Session.Log is static and may be called from worker threads, so messages are posted
            // with BeginInvoke. Messages sent before the window handle exists are dropped.
            Session.Log = msg => { if (IsHandleCreated) BeginInvoke(new Action(() => { status.Text = msg; })); };
            // Stops polling first, then releases the adapter connection.
            FormClosing += (s, e) => { liveTimer.Stop(); session.Dispose(); };
        }

        // ---------------- layout ----------------

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs the base handler before asking DWM for a dark title bar. The attribute needs a
            // real window handle, which only exists from this point.
            base.OnHandleCreated(e);
            // Dark title bar on supporting Windows builds (no-op elsewhere).
            int on = 1;
            // The value is a 4-byte int passed by reference. Errors, including a missing DLL or
            // entry point, are swallowed, so older Windows just keeps its normal title bar.
            try { DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch { }
        }

        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, and callers ignore it.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Used by Dark to give controls the dark Explorer scrollbar theme.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr h, string app, string id);

        /// <summary>
        /// Gold-style buttons are those passed Accent, Green or Red. They keep that back colour
        /// (Green is swapped to Accent), use black text and no border. Any other colour is ignored
        /// and the button gets Panel2 with a 1 px gold-line border. For example, Btn("DEMO TRUCK",
        /// Theme.Panel, 160) comes out Panel2 with a border.
        /// </summary>
        private static Button Btn(string text, Color back, int width)
        {
            bool gold = back == Theme.Accent || back == Theme.Green || back == Theme.Red;
            if (back == Theme.Green) back = Theme.Accent;
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = 50,
                FlatStyle = FlatStyle.Flat,
                BackColor = gold ? back : Theme.Panel2,
                ForeColor = gold ? Color.Black : Theme.Text,
                Font = Theme.Bold(11f),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 12, 0)
            };
            // Only non-gold buttons get a border. The border colour is set for both kinds, but it
            // only shows when BorderSize is 1.
            b.FlatAppearance.BorderSize = gold ? 0 : 1;
            b.FlatAppearance.BorderColor = Theme.LineGold;
            b.FlatAppearance.MouseOverBackColor = gold
                ? Theme.GoldDeep : Color.FromArgb(38, 36, 30);
            b.FlatAppearance.MouseDownBackColor = gold
                ? Theme.GoldDeep : Theme.LineGold;
            return b;
        }

        /// <summary>Dark scrollbars instead of the default.</summary>
        internal static void Dark(Control c)
        {
            // SetWindowTheme needs an HWND, so the theme is applied from HandleCreated instead of
            // at once. Failures are ignored and leave the default scrollbars.
            c.HandleCreated += (s, e) =>
            {
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
            };
        }

        /// <summary>
        /// With down = true this gives a vertical, non-wrapping card list whose children FitWidths
        /// stretches. With down = false it gives a wrapping left-to-right tile grid, as on the live
        /// page.
        /// </summary>
        private static FlowLayoutPanel Flow(bool down)
        {
            var f = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Theme.Bg,
                FlowDirection = down ? FlowDirection.TopDown : FlowDirection.LeftToRight,
                WrapContents = !down
            };
            // Stretch cards both ways so widths track maximize/restore.
            if (down) f.Resize += (s, e) => FitWidths(f);
            Dark(f);
            return f;
        }

        /// <summary>
        /// Owner-drawn dropdown list in the dark palette. Tag "fixed" keeps FitWidths from
        /// stretching it past its 520 px.
        /// </summary>
        private static ComboBox DarkCombo()
        {
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 520,
                BackColor = Theme.Panel2,
                ForeColor = Theme.Text,
                FlatStyle = FlatStyle.Flat,
                Tag = "fixed",
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 24,
                Font = Theme.Font(10f)
            };
            // Paints the highlight or panel background first, then the item text with an ellipsis.
            // An Index of -1 (nothing to draw) gets only the background.
            c.DrawItem += (s, e) =>
            {
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(sel ? Theme.Accent : Theme.Panel2))
                    e.Graphics.FillRectangle(b, e.Bounds);
                if (e.Index >= 0)
                    TextRenderer.DrawText(e.Graphics, c.Items[e.Index].ToString(), c.Font,
                        new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height),
                        sel ? Color.Black : Theme.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
            Dark(c);
            return c;
        }

        /// <summary>
        /// Stretch every card to the viewport width minus the scrollbar, so text
        /// always fits as the window is resized. Cards that opt out (combos, rows)
        /// keep "fixed" in Tag.
        /// </summary>
        private static void FitWidths(FlowLayoutPanel f)
        {
            // The scrollbar width is always subtracted, whether or not a scrollbar is showing, so
            // cards don't jump when one appears. For example, a 900 px client area with a 17 px
            // scrollbar gives 879, and widths below 320 are raised to 320.
            int w = f.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            foreach (Control ctl in f.Controls)
                if (!"fixed".Equals(ctl.Tag)) ctl.Width = Math.Max(320, w);
        }

        /// <summary>Card that always sizes itself to its text and repaints on resize.</summary>
        private static Panel Card(string title, IEnumerable<string> lines, Color stripe, float titleSize)
        {
            // Starts 600 px wide until FitWidths stretches it. The height is computed once below
            // from the labels' preferred sizes and is not recalculated when the width changes.
            var p = new Panel { BackColor = Theme.Panel, Margin = new Padding(0, 0, 0, 10), Width = 600 };
            // Invalidates on resize so the painted outline and stripe are redrawn across the new
            // width.
            p.Resize += (s, e) => p.Invalidate();

            var t = new Label
            {
                Text = title,
                Font = Theme.Bold(titleSize),
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(20, 12),
                BackColor = Color.Transparent
            };
            // A null line list becomes an empty body. Lines are joined with "\n" into one
            // auto-sized label.
            string body = string.Join("\n", lines ?? new string[0]);
            var l = new Label
            {
                Text = body,
                Font = Theme.Font(10f),
                ForeColor = Theme.Muted,
                AutoSize = true,
                Location = new Point(20, 14 + t.PreferredHeight),
                BackColor = Color.Transparent
            };
            p.Controls.Add(t);
            p.Controls.Add(l);
            // The height is the body top plus the body height plus 14 px of bottom padding, and an
            // empty body adds nothing. For example, a 25 px title puts the body at 39, and a 60 px
            // body then gives 39 + 60 + 14 = 113.
            p.Height = l.Top + (body == "" ? 0 : l.PreferredHeight) + 14;
            // Passing Theme.Line as the stripe means no accent stripe (Color.Empty). Any other
            // colour is drawn as a 3 px stripe.
            Theme.Outline(p, Theme.Line, stripe == Theme.Line ? Color.Empty : stripe, 3);
            return p;
        }

        /// <summary>
        /// Section heading in upper-case accent colour. Tag "fixed" leaves it at its auto size
        /// inside stretched lists.
        /// </summary>
        private static Label Heading(string text) => new Label
        {
            Text = text.ToUpper(),
            Font = Theme.Bold(12.5f),
            ForeColor = Theme.Accent,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 8),
            Tag = "fixed"
        };

        private Control BuildHeader()
        {
            // The header is black so it matches the black backgrounds of the image boxes and
            // version label.
            var h = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.Black };
            // Gold hairline at the bottom of the branded header.
            h.Paint += (s, e) =>
            {
                // One-pixel gold line on the header's last row.
                using (var pen = new Pen(Theme.LineGold))
                    e.Graphics.DrawLine(pen, 0, h.Height - 1, h.Width, h.Height - 1);
            };

            // Emblem and wordmark images at their natural size.
            var emblemImg = Theme.Res("header-emblem.png");
            // Theme.Res can return null. The offsets below then count that image as zero width, so
            // the text still lines up.
            var wordmarkImg = Theme.Res("header-wordmark.png");
            var emblem = new PictureBox
            {
                Image = emblemImg,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(20, 12),
                BackColor = Color.Black
            };
            var wordmark = new PictureBox
            {
                Image = wordmarkImg,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(20 + (emblemImg != null ? emblemImg.Width : 0) + 10, 14),
                BackColor = Color.Black
            };
            var version = new Label
            {
                Text = "v" + Program.Version + "  |  TRUCK SCANNER",
                Font = Theme.Mono(8.5f),
                ForeColor = Theme.Muted,
                AutoSize = true,
                BackColor = Color.Black,
                Location = new Point(wordmark.Left + (wordmarkImg != null ? wordmarkImg.Width : 0) + 16, 30)
            };

            // Text and colour are set by RenderPill. The fixed 380×32 size leaves room for the
            // adapter name.
            pill = new Label
            {
                Text = "NOT CONNECTED",
                Font = Theme.Bold(10f),
                ForeColor = Theme.Muted,
                BackColor = Theme.Panel,
                AutoSize = false,
                Size = new Size(380, 32),
                TextAlign = ContentAlignment.MiddleCenter,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Theme.Outline(pill, Theme.LineGold, Color.Empty, 0);

            h.Controls.AddRange(new Control[] { emblem, wordmark, version, pill });
            // Keeps the pill 22 px from the right edge on every header resize and repaints so the
            // hairline spans the new width.
            h.Resize += (s, e) =>
            {
                pill.Location = new Point(h.Width - pill.Width - 22, 20);
                h.Invalidate();
            };
            return h;
        }

        private Control BuildActions()
        {
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 82,
                Padding = new Padding(22, 16, 22, 0),
                BackColor = Theme.Bg,
                WrapContents = false
            };
            // AUTO SCAN and FETCH VIN both go to DoScan and differ only in the vinOnly flag.
            bScan = Btn("AUTO SCAN", Theme.Accent, 190);
            bVin = Btn("FETCH VIN", Theme.Panel2, 160);
            bClear = Btn("CLEAR CODES", Theme.Panel2, 170);
            bDemo = Btn("DEMO TRUCK", Theme.Panel, 160);
            bSave = Btn("SAVE REPORT", Theme.Panel, 160);
            bScan.Click += (s, e) => DoScan(false);
            bVin.Click += (s, e) => DoScan(true);
            bClear.Click += (s, e) => DoClear();
            bDemo.Click += (s, e) => DoDemo();
            bSave.Click += (s, e) => SaveReport();
            bar.Controls.AddRange(new Control[] { bScan, bVin, bClear, bDemo, bSave });
            return bar;
        }

        private Control BuildNav()
        {
            var side = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 190,
                BackColor = Theme.Panel,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(0, 14, 0, 0),
                WrapContents = false
            };
            side.Paint += (s, e) =>
            {
                using (var line = new Pen(Theme.Line))
                    e.Graphics.DrawLine(line, side.Width - 1, 0, side.Width - 1, side.Height);
            };
            // The order of these names must match the order pages are added in the constructor.
            string[] names = { "TRUCK INFO", "FAULT CODES", "LIVE DATA", "AFTERTREATMENT", "SETTINGS" };
            for (int i = 0; i < names.Length; i++)
            {
                // A per-iteration copy: the loop variable is shared by all lambdas, so capturing i
                // would make every button open index 5.
                int idx = i;
                var b = new Button
                {
                    Text = "   " + names[i],
                    Width = 190,
                    Height = 50,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = Theme.Bold(11.5f),
                    ForeColor = Theme.Muted,
                    BackColor = Theme.Panel,
                    Margin = new Padding(0),
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Theme.Panel2;
                b.Click += (s, e) => ShowPage(idx);
                // Draws a 3×30 accent bar only on the selected button. ShowPage invalidates every
                // button so the bar moves.
                b.Paint += (s, e) =>
                {
                    if (page == idx)
                        using (var bar = new SolidBrush(Theme.Accent))
                            e.Graphics.FillRectangle(bar, 0, 10, 3, 30);
                };
                nav.Add(b);
                side.Controls.Add(b);
            }
            return side;
        }

        /// <summary>
        /// Every page starts hidden and fills the content panel. ShowPage makes exactly one of them
        /// visible.
        /// </summary>
        private Panel Page() => new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };

        private Panel BuildTruckPage()
        {
            var p = Page();
            truckFlow = Flow(true);
            p.Controls.Add(truckFlow);

            // VIN lookup strip docked under the truck card list, so it stays visible while the
            // cards scroll.
            var look = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = Theme.Bg,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            look.Controls.Add(new Label { Text = "Look up any VIN:", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(0, 9, 8, 0) });
            // Input is forced to upper case and capped at 17 characters, the VIN length the lookup
            // error message describes.
            vinBox = new TextBox
            {
                Width = 260,
                BackColor = Theme.Panel2,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.Mono(12.5f),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 17
            };
            var go = Btn("LOOK UP", Theme.Panel2, 120);
            go.Height = 32;
            go.Font = Theme.Bold(9.5f);
            go.Click += (s, e) => LookupVin();
            // Enter runs the lookup. SuppressKeyPress keeps the key from being passed on to the
            // text box.
            vinBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LookupVin(); } };
            look.Controls.AddRange(new Control[] { vinBox, go });
            p.Controls.Add(look);
            return p;
        }

        private Panel BuildCodesPage()
        {
            var p = Page();
            codesFlow = Flow(true);
            p.Controls.Add(codesFlow);
            return p;
        }

        private Panel BuildLivePage()
        {
            var p = Page();
            liveFlow = Flow(false);
            p.Controls.Add(liveFlow);

            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 62,
                BackColor = Theme.Bg,
                WrapContents = false
            };
            bLive = Btn("START LIVE DATA", Theme.Green, 200);
            bLive.Click += (s, e) => ToggleLive();
            bar.Controls.Add(bLive);
            var pick = Btn("CHOOSE VALUES", Theme.Panel2, 180);
            // After the chooser is confirmed, clearing the signature forces a tile rebuild, and
            // RefreshLive runs at once so the change shows even when live data is stopped.
            pick.Click += (s, e) =>
            {
                using (var d = new LiveChooser(session.Kind, session.ObdSupported))
                    if (d.ShowDialog(this) == DialogResult.OK) { liveShown = ""; RefreshLive(); }
            };
            bar.Controls.Add(pick);
            bar.Controls.Add(new Label { Text = "Pick the values you want to watch. Fewer values = faster updates on pickups.\nA value only shows when the truck sends it.", AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(6, 9, 0, 0) });
            p.Controls.Add(bar);
            return p;
        }

        private Panel BuildDpfPage()
        {
            var p = Page();
            // svcFlow is the page's scrolling list. dpfFlow is not added here: RenderService
            // re-inserts it on every rebuild, and its tiles survive because clearing a control
            // collection removes controls without disposing them.
            svcFlow = Flow(true);
            p.Controls.Add(svcFlow);
            dpfFlow = new FlowLayoutPanel
            {
                Height = 140,
                BackColor = Theme.Bg,
                WrapContents = true,
                AutoScroll = false,
                Margin = new Padding(0, 0, 0, 6)
            };
            // FitWidths stretches dpfFlow like any card, since it has no "fixed" tag, and that
            // resize recomputes how many tile rows it needs.
            dpfFlow.Resize += (s, e) => FitDpf();
            // Service events are appended to the JSONL file at Service.AuditPath, the same file
            // the history card reads.
            service = new ServiceManager(e => JsonlAudit.Write(Service.AuditPath, e), null);
            return p;
        }

        /// <summary>Repopulates the Service page: live readings, identity, operations, history.</summary>
        private void RenderService()
        {
            // Rebuilds the whole aftertreatment page inside Suspend/ResumeLayout so the controls
            // are laid out once at the end instead of once per added control.
            svcFlow.SuspendLayout();
            svcFlow.Controls.Clear();

            svcFlow.Controls.Add(Heading("Live aftertreatment readings"));
            // The placeholder shows only while live data is stopped (or the timer doesn't exist
            // yet) and no gauge tiles exist. Its wording depends on whether a session is
            // connected.
            if (liveTimer == null || !liveTimer.Enabled)
                if (dpfTiles.Count == 0)
                    svcFlow.Controls.Add(new Label
                    {
                        Tag = "fixed",
                        AutoSize = true,
                        ForeColor = Theme.Muted,
                        Margin = new Padding(0, 0, 0, 8),
                        Text = session.IsConnected
                            ? "Starting live data..."
                            : "Scan a truck (or load the DEMO TRUCK) to see soot load, ash load and DEF readings."
                    });
            // The same dpfFlow instance goes back in each time, so gauges keep their values across
            // rebuilds.
            svcFlow.Controls.Add(dpfFlow);

            // Identity
            bool real = last != null && !last.Demo && last.Protocol != "VIN lookup";
            var id = ServiceManager.FromScan(real ? last : null);
            svcFlow.Controls.Add(Heading("Controller identity"));
            // The problem count drives the card title, the stripe colour and whether Capabilities
            // gets the identity at all.
            var problems = id.Problems();
            var lines = new List<string>
            {
                "VIN                              " + Or(id.Vin),
                "Model year                   " + (id.ModelYear == 0 ? "not identified" : id.ModelYear.ToString()),
                "Engine                         " + Or(id.Engine),
                "Engine controller        " + Or(id.Ecm) + "   calibration " + Or(id.EcmCalibration),
                "Aftertreatment ctrl      " + Or(id.AftertreatmentController) + "   calibration " + Or(id.AftertreatmentCalibration),
                "Emissions generation   " + Or(id.EmissionsGeneration),
                "Application                  " + Or(id.Application)
            };
            // For non-real results, an explanatory first line is put above the blank identity
            // fields.
            if (!real) lines.Insert(0, last != null && last.Demo
                ? "Demo truck: no real controller to identify."
                : "Scan a truck to read its controllers.");
            // The title pluralises the count, for example "Identity incomplete (3 items)". Only a
            // complete identity gets the green stripe.
            svcFlow.Controls.Add(Card(
                problems.Count == 0 ? "Identity complete"
                    : "Identity incomplete (" + problems.Count + " item" + (problems.Count == 1 ? "" : "s") + ")",
                lines, problems.Count == 0 ? Theme.Green : Theme.Line, 12f));

            // Operations
            svcFlow.Controls.Add(Heading("Service functions"));
            svcFlow.Controls.Add(new Label
            {
                Tag = "fixed",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, 0, 0, 8),
                Text = "These turn on only for an exact engine/aftertreatment controller with a verified, authorized service procedure installed.\nNone are installed in this version. Use the truck maker's tool for regens and resets."
            });
            // Capabilities gets null unless the identity is complete. The loop below indexes its
            // result with every ServiceOperation value.
            var caps = service.Capabilities(problems.Count == 0 ? id : null);
            // One card per enum value, in the enum's declared order.
            foreach (ServiceOperation op in Enum.GetValues(typeof(ServiceOperation)))
            {
                // Reasons are checked in order: not a real scan, then identity gaps, then
                // capability. Gaps list at most three items, so five problems show three names
                // followed by "...".
                string why = !real
                    ? (last != null && last.Demo ? "Demo truck: scan a real truck." : "Scan a truck first.")
                    : (problems.Count > 0 ? "Controller identity incomplete: " + string.Join(", ", problems.Take(3)) + (problems.Count > 3 ? "..." : "")
                    : caps[op] ? "Verified routine installed." : "No verified routine installed for this exact controller and calibration.");
                var body = new List<string> { "Status: " + (caps[op] ? "Available" : "Not available for this truck"), "Why: " + why };
                // Each operation group gets its own prerequisite line: parked regen, the two
                // resets, and everything else.
                if (op == ServiceOperation.ParkedRegen)
                    body.Add("Needs: truck parked, verified start conditions, a clear outdoor area and a technician supervising the whole time.");
                else if (op == ServiceOperation.DpfServiceReset || op == ServiceOperation.ScrRepairReset)
                    body.Add("Needs: the repair done first (clean/replace) and a repair note. A reset doesn't remove soot or ash.");
                else
                    body.Add("Needs: the component serviced first, a repair note, and the maker's authorized calibration procedure for this exact controller.");

                var card = Card(Service.Label(op), body, caps[op] ? Theme.Green : Theme.Line, 12f);
                // Sits 140 px from the card's right edge and is anchored right, so it follows the
                // card as FitWidths widens it. It is created disabled.
                var go = new Button
                {
                    Text = "START",
                    Size = new Size(120, 36),
                    Location = new Point(card.Width - 140, 14),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Theme.Panel2,
                    ForeColor = Theme.Muted,
                    Font = Theme.Bold(10f),
                    Enabled = false
                };
                go.FlatAppearance.BorderSize = 0;
                card.Controls.Add(go);
                svcFlow.Controls.Add(card);
            }

            // History
            svcFlow.Controls.Add(Heading("Operation history"));
            // Entries come from the audit file, and the summary title counts however many the call
            // returned.
            var entries = JsonlAudit.Read(Service.AuditPath, 10);
            string summary = entries.Count == 0 ? "No service operations recorded"
                : "Last " + entries.Count + " entries";
            svcFlow.Controls.Add(Card(summary,
                entries.Count == 0
                    ? new[] { "Every service attempt is logged here before anything is sent to the truck." }
                    : entries.Select(h => (h.TryGetValue("utc_epoch", out var u) ? new DateTime(1970, 1, 1).AddSeconds(Convert.ToDouble(u)).ToLocalTime().ToString("g") : "")
                        + "   " + (h.TryGetValue("event", out var ev) ? ev : "")
                        + "   " + (h.TryGetValue("operation", out var op) ? op : "")
                        + "   " + (h.TryGetValue("state", out var st) ? st : "")).ToArray(),
                Theme.Line, 12f));

            // Cards were built 600 px wide, so they are stretched to the current viewport before
            // layout resumes.
            FitWidths(svcFlow);
            svcFlow.ResumeLayout();
        }

        /// <summary>Sizes the DPF tile panel to hold its rows of tiles as the window is resized.</summary>
        private void FitDpf()
        {
            // Each tile is 216 px wide with a 12 px right margin, a 228 px stride. A 700 px panel
            // holds 3 per row, so 4 tiles need 2 rows of 140 = 280 px. With no controls, count is
            // 1, so one row is still reserved.
            int count = Math.Max(1, dpfFlow.Controls.Count);
            int per = Math.Max(1, dpfFlow.Width / 228);   // 216 px tile + 12 margin
            int rows = (count + per - 1) / per;
            int want = rows * 140;
            if (dpfFlow.Height != want) dpfFlow.Height = want;
        }

        /// <summary>
        /// Blank or whitespace-only identity fields show as "not identified".
        /// </summary>
        private static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "not identified" : s;

        private Panel BuildSettingsPage()
        {
            var p = Page();
            var flow = Flow(true);
            p.Controls.Add(flow);

            flow.Controls.Add(Heading("Adapter"));
            // Both combos exist before LoadAdapters fills them just below.
            heavyPick = DarkCombo();
            lightPick = DarkCombo();
            flow.Controls.Add(new Label { Text = "Heavy duty (RP1210 / J1939):", AutoSize = true, ForeColor = Theme.Muted, Tag = "fixed" });
            flow.Controls.Add(heavyPick);
            flow.Controls.Add(new Label { Text = "Light duty (J2534 / OBD-II):", AutoSize = true, ForeColor = Theme.Muted, Tag = "fixed", Margin = new Padding(0, 10, 0, 0) });
            flow.Controls.Add(lightPick);
            var fresh = Btn("FIND ADAPTERS", Theme.Panel2, 180);
            // Tag "fixed" keeps the button at its own width in the stretched list.
            fresh.Tag = "fixed";
            fresh.Margin = new Padding(0, 12, 0, 0);
            fresh.Click += (s, e) => LoadAdapters();
            flow.Controls.Add(fresh);
            // Adapter drivers are enumerated once while the form is built. FIND ADAPTERS runs the
            // same scan again.
            LoadAdapters();

            flow.Controls.Add(Heading("Updates"));
            flow.Controls.Add(new Label
            {
                Tag = "fixed",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Text = "Updates are manual. Get the update zip from the office (USB stick, email or download), then pick it here.\nThis laptop has version " + Program.Version + ". The app checks the file and restarts on the new version."
            });
            var zipbtn = Btn("INSTALL UPDATE ZIP", Theme.Accent, 260);
            zipbtn.Tag = "fixed";
            zipbtn.Margin = new Padding(0, 10, 0, 0);
            zipbtn.Click += (s, e) => InstallUpdateZip();
            flow.Controls.Add(zipbtn);

            flow.Controls.Add(Heading("Files"));
            var reports = Btn("OPEN SAVED REPORTS", Theme.Panel2, 230);
            reports.Tag = "fixed";
            reports.Click += (s, e) => OpenFolder("Reports");
            var logs = Btn("OPEN LOGS (FOR SUPPORT)", Theme.Panel2, 230);
            logs.Tag = "fixed";
            logs.Margin = new Padding(0, 10, 0, 0);
            logs.Click += (s, e) => OpenFolder("Logs");
            flow.Controls.AddRange(new Control[] { reports, logs });

            flow.Controls.Add(Heading("Code descriptions"));
            flow.Controls.Add(new Label
            {
                Tag = "fixed",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Text = "Generic OBD-II and common J1939 codes are built in. Add maker-specific codes or reword any description here\n(one per line: CODE|description). Saved on this laptop; scan again to see them."
            });
            var custom = Btn("EDIT MY CODE DESCRIPTIONS", Theme.Panel2, 300);
            custom.Tag = "fixed";
            custom.Margin = new Padding(0, 10, 0, 0);
            custom.Click += (s, e) =>
            {
                // Opens the custom code file in Notepad, with the path quoted in case it has
                // spaces. A launch failure is reported through Problem.
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + Codes.EnsureCustomFile() + "\""); }
                catch (Exception ex) { Problem("Couldn't open the file: " + ex.Message); }
            };
            flow.Controls.Add(custom);

            flow.Controls.Add(Heading("About"));
            flow.Controls.Add(new Label
            {
                Tag = "fixed",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Text = "LanraTec " + Program.Version + "  -  free truck scanner from Tellerix Diesel Services, Ohio  -  truckshop.example  -  555-010-0199\n"
                    + "Heavy duty J1939 (RP1210): NEXIQ USB-Link 2 and 3. Light duty OBD-II CAN (J2534): NEXIQ USB-Link 2/3 and GODIAG cables.\n"
                    + "Reads vehicle and module info, fault codes and live data, and clears fault codes. No tuning or emissions changes.\n"
                    + "VIN lookups use the free NHTSA decoder (only the VIN is sent). Provided as-is, without warranty."
            });
            return p;
        }

        /// <summary>
        /// Switches the visible page and restyles the nav buttons. Entering live data (2) or
        /// aftertreatment (3) while connected starts live data if it isn't running. Leaving those
        /// pages does not stop it.
        /// </summary>
        private void ShowPage(int i)
        {
            page = i;
            for (int p = 0; p < pages.Count; p++) pages[p].Visible = p == i;
            for (int n = 0; n < nav.Count; n++)
            {
                nav[n].ForeColor = n == i ? Theme.Text : Theme.Muted;
                nav[n].BackColor = n == i ? Theme.Panel2 : Theme.Panel;
                nav[n].Invalidate();
            }
            if ((i == 2 || i == 3) && session.IsConnected && !liveTimer.Enabled) ToggleLive();
            // The aftertreatment page is rebuilt on every visit so identity and history are
            // current.
            if (i == 3) RenderService();
            // Re-fits all three card lists, so a page shown after a window resize gets correct
            // card widths.
            FitWidths(truckFlow);
            FitWidths(codesFlow);
            FitWidths(svcFlow);
        }

        /// <summary>
        /// Rebuilds every view that depends on the last result or connection state. The live page
        /// is left to RefreshLive.
        /// </summary>
        private void RenderAll()
        {
            RenderTruck();
            RenderCodes();
            RenderPill();
            RenderService();
        }

        private void RenderPill()
        {
            // A disconnected session short-circuits before Kind or AdapterName are read.
            if (!session.IsConnected)
            {
                pill.Text = "NOT CONNECTED";
                pill.ForeColor = Theme.Muted;
                return;
            }
            // Kind "heavy" and "light" get their own labels, and any other kind is shown as DEMO.
            // Only "demo" is coloured amber.
            pill.Text = (session.Kind == "heavy" ? "HEAVY DUTY" : session.Kind == "light" ? "LIGHT DUTY" : "DEMO")
                + "  -  " + session.AdapterName.ToUpper();
            pill.ForeColor = session.Kind == "demo" ? Theme.Amber : Theme.Green;
        }

        private static string V(ScanResult r, string k)
        {
            // A missing vehicle key yields "", which every caller tests for.
            return r.Vehicle.TryGetValue(k, out string v) ? v : "";
        }

        private void RenderTruck()
        {
            truckFlow.SuspendLayout();
            truckFlow.Controls.Clear();

            if (last == null)
            {
                truckFlow.Controls.Add(Card("No truck scanned yet", new[]
                {
                    "1.  Plug the adapter into the truck's diagnostic port and into this computer.",
                    "2.  Turn the key ON (engine can be off).",
                    "3.  Press AUTO SCAN. Heavy duty (J1939) is tried first, then light duty (OBD-II).",
                    "",
                    "No truck handy? Press DEMO TRUCK to look around."
                }, Theme.Accent, 18f));
            }
            else
            {
                // Joins only the non-empty parts. Year "2019", no make, model "T680" and no series
                // give "2019 T680".
                string title = string.Join(" ", new[] { V(last, "ModelYear"), V(last, "Make"), V(last, "Model"), V(last, "Series") }
                    .Where(x => x != ""));
                // Falls back to the VIN, then to a fixed text when the truck reported no VIN.
                if (title == "") title = last.Vin != "" ? "VIN " + last.Vin : "Truck connected (no VIN reported)";

                string engine = string.Join(" ", new[] {
                    V(last, "EngineManufacturer"), V(last, "EngineModel"),
                    V(last, "DisplacementL") != "" ? double.Parse(V(last, "DisplacementL"), System.Globalization.CultureInfo.InvariantCulture).ToString("0.0") + "L" : "",
                    V(last, "EngineCylinders") != "" ? V(last, "EngineCylinders") + " cyl" : "",
                    V(last, "EngineHP") != "" ? V(last, "EngineHP") + " hp" : ""
                }.Where(x => x != ""));

                var lines = new List<string>();
                if (engine != "") lines.Add("Engine      " + engine);
                if (V(last, "FuelTypePrimary") != "") lines.Add("Fuel          " + V(last, "FuelTypePrimary"));
                if (V(last, "BodyClass") != "") lines.Add("Body         " + V(last, "BodyClass"));
                if (V(last, "GVWR") != "") lines.Add("GVWR        " + V(last, "GVWR"));
                // The VIN and scan-time lines are always present. The other lines appear only when
                // the value is non-empty.
                lines.Add("VIN           " + (last.Vin == "" ? "not reported by the truck" : last.Vin));
                if (last.Protocol != "") lines.Add("Network    " + last.Protocol);
                if (last.Adapter != "") lines.Add("Adapter     " + last.Adapter);
                if (last.BatteryVolts != "") lines.Add("Battery      " + last.BatteryVolts);
                // Taken is parsed with the current culture and shown in the short "g" format. Demo
                // results get a warning suffix.
                lines.Add("Scanned     " + DateTime.Parse(last.Taken).ToString("g") + (last.Demo ? "   (DEMO - not a real truck)" : ""));

                truckFlow.Controls.Add(Card(title, lines, last.Demo ? Theme.Amber : Theme.Accent, 20f));

                // One card per module, with its address in the title, only when modules were
                // reported.
                if (last.Modules.Count > 0)
                {
                    truckFlow.Controls.Add(Heading("Computers on this truck  (" + last.Modules.Count + ")"));
                    foreach (var m in last.Modules)
                        truckFlow.Controls.Add(Card(m.Name + "     " + m.Address, m.Lines(), Theme.Line, 12f));
                }
            }
            FitWidths(truckFlow);
            truckFlow.ResumeLayout();
        }

        private void RenderCodes()
        {
            codesFlow.SuspendLayout();
            codesFlow.Controls.Clear();

            // A VIN lookup carries no fault data, so it is treated the same as no scan.
            if (last == null || last.Protocol == "VIN lookup")
            {
                codesFlow.Controls.Add(Card("No scan yet", new[] { "Press AUTO SCAN to read fault codes from every module." }, Theme.Line, 14f));
            }
            else if (last.Faults.Count == 0)
            {
                // Green stripe and the module count when the scan found no codes.
                codesFlow.Controls.Add(Card("No fault codes", new[] { "None of the " + last.Modules.Count + " modules reported a code." }, Theme.Green, 16f));
            }
            else
            {
                // Groups faults by their status text, giving a summary such as "2 active,  1
                // pending".
                var counts = last.Faults.GroupBy(f => f.Status).Select(g => g.Count() + " " + g.Key.ToLower());
                codesFlow.Controls.Add(Card(last.Faults.Count + " fault code" + (last.Faults.Count == 1 ? "" : "s"), new[]
                {
                    string.Join(",  ", counts),
                    "Active = happening now.  Previous/Stored = happened before.  Pending = seen once, not confirmed.  Permanent = clears itself after repairs and drive cycles."
                }, Theme.Red, 16f));

                // Active / Stored / Permanent first - those are what the tech needs.
                foreach (var f in last.Faults.OrderBy(x => x.Status == "Active" || x.Status == "Stored" || x.Status == "Permanent" ? 0 : 1))
                {
                    // OrderBy is a stable sort, so faults keep their reported order within each
                    // bucket. Active, Stored and Permanent get a red stripe and everything else
                    // amber.
                    Color stripe = f.Status == "Active" || f.Status == "Stored" || f.Status == "Permanent" ? Theme.Red : Theme.Amber;
                    var lines = new List<string> { f.Description, "Module: " + f.Module };
                    if (f.Count > 0) lines.Add("Times seen: " + f.Count);
                    // The definition source is shown only when present and not the
                    // Codes.NotAvailable marker.
                    if (f.Source != "" && f.Source != Codes.NotAvailable)
                        lines.Add("Definition: " + f.Source + ". Confirm with the maker's service info before replacing parts.");
                    codesFlow.Controls.Add(Card(f.Code + "     " + f.Status.ToUpper(), lines, stripe, 13f));
                }
            }
            FitWidths(codesFlow);
            codesFlow.ResumeLayout();
        }

        /// <summary>
        /// Disables only the five action buttons; navigation and the live button stay usable. A
        /// null message leaves the status text alone.
        /// </summary>
        private void Busy(bool on, string msg)
        {
            foreach (var b in new[] { bScan, bVin, bClear, bDemo, bSave }) b.Enabled = !on;
            UseWaitCursor = on;
            if (msg != null) status.Text = msg;
        }

        private void Problem(string msg)
        {
            // The status bar gets the first line only, and the full message goes to a modal
            // warning.
            status.Text = msg.Split('\n')[0];
            MessageBox.Show(this, msg, "LanraTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ---------------- actions ----------------

        private async void DoScan(bool vinOnly)
        {
            StopLive();
            Busy(true, vinOnly ? "Reading VIN..." : "Scanning the truck. Heavy duty first, then light duty. This takes 10-20 seconds...");
            // Adapter choices are read on the UI thread before Task.Run. The "Automatic" string
            // entries are not device objects, so the casts yield null.
            var rp = heavyPick.SelectedItem as Rp1210Device;
            var j = lightPick.SelectedItem as J2534Device;
            try
            {
                // Keep a connection that already works: re-poll it instead of re-handshaking.
                bool reuse = session.IsConnected && session.Kind != "demo";
                // The adapter work runs on the thread pool. The code after await continues on the
                // UI thread, so control updates below are allowed.
                var result = await Task.Run(() => reuse
                    ? session.Rescan(vinOnly)
                    : session.Connect(vinOnly, rp, j));
                last = result;
                // A fresh scan starts a new before/after history for the report.
                beforeClear = null;
                clearedAt = null;
                // The last truck's DPF tiles go; RefreshDpf builds this truck's from its live values.
                dpfTiles.Clear();
                dpfFlow.Controls.Clear();
                RenderAll();
                // FETCH VIN always lands on the truck page. A full scan opens fault codes only
                // when there are any.
                ShowPage(vinOnly ? 0 : (last.Faults.Count > 0 ? 1 : 0));
                status.Text = "Scan done: " + last.Modules.Count + " module(s), " + last.Faults.Count + " fault code(s). Report saved.";
            }
            catch (Exception ex)
            {
                // The session is closed after a failure so the next attempt takes the Connect path
                // instead of Rescan, and the pill is refreshed to match.
                session.Close();
                RenderPill();
                Problem(ex.Message);
            }
            finally { Busy(false, null); }
        }

        /// <summary>
        /// Runs synchronously. It resets the same per-truck state a real scan does and then shows
        /// the truck page.
        /// </summary>
        private void DoDemo()
        {
            StopLive();
            Demo.Cleared = false;      // re-demo starts from the "before" state
            last = session.StartDemo();
            beforeClear = null;
            clearedAt = null;
            dpfTiles.Clear();
            dpfFlow.Controls.Clear();
            RenderAll();
            ShowPage(0);
            status.Text = "Demo truck loaded. This is sample data, not a real truck.";
        }

        private async void DoClear()
        {
            // Refuses to clear without a live session, and asks for confirmation before anything
            // is sent.
            if (!session.IsConnected) { Problem("Scan the truck first (AUTO SCAN), then clear codes."); return; }
            if (MessageBox.Show(this,
                    "Clear fault codes on every module of this truck?\n\nKey ON, engine OFF.\nCodes for problems that aren't fixed will come back.",
                    "Clear codes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Live polling is stopped before the clear so the two don't share the session.
            StopLive();
            Busy(true, "Clearing codes...");
            try
            {
                // The snapshot is taken only once, from a result that had faults. With 6 faults, a
                // clear that leaves 2, and another clear, beforeClear still holds the 6-fault
                // result.
                if (last != null && last.Faults.Count > 0 && beforeClear == null)
                    beforeClear = last;

                // ClearCodes returns per-module text. It is shown only if codes remain after the
                // re-read.
                string result = await Task.Run(() => session.ClearCodes());
                clearedAt = DateTime.Now;
                status.Text = "Clear sent. Re-reading codes...";

                // Re-poll the same connection so "after" is really after the clear.
                int before = beforeClear != null ? beforeClear.Faults.Count : 0;
                last = await Task.Run(() => session.Rescan(false));
                RenderAll();
                ShowPage(1);
                int now = last.Faults.Count;
                // Compares against the snapshot. 6 before and 2 now gives "Some codes cleared. 2
                // still showing."; with no snapshot (before 0) and 3 now, it reports "3 code(s)
                // still showing after clearing."
                status.Text = now == 0
                    ? "Codes cleared. None are showing now."
                    : (before > 0 && now < before ? "Some codes cleared. " + now + " still showing." : now + " code(s) still showing after clearing.");
                // The extra explanation dialog appears only when codes survive the clear.
                if (now > 0)
                    MessageBox.Show(this,
                        status.Text + "\n\nWhat each module did:\n" + result
                        + "\n\nCodes that come straight back are for problems still present on the truck. "
                        + "Generic clearing (OBD-II Mode 04) only clears emission codes on modules that allow it; "
                        + "maker-specific codes and locked modules (common on Isuzu and other medium-duty) need the maker's tool, such as Isuzu IDSS.",
                        "Clear codes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { Problem(ex.Message); }
            finally { Busy(false, null); }
        }

        /// <summary>
        /// Builds a result from the VIN alone, with no adapter and no faults. It doesn't touch the
        /// session, the pill or the gauges, so only the truck and code views are rebuilt.
        /// </summary>
        private async void LookupVin()
        {
            string vin = vinBox.Text.Trim().ToUpper();
            if (!Lookup.LooksLikeVin(vin)) { Problem("A VIN is 17 letters and numbers (no I, O or Q)."); return; }
            Busy(true, "Looking up " + vin + "...");
            try
            {
                var r = new ScanResult { Vin = vin, Protocol = "VIN lookup", Adapter = "" };
                // The offline decode fills the vehicle map first. Online values overwrite matching
                // keys.
                foreach (var kv in Lookup.OfflineVin(vin)) r.Vehicle[kv.Key] = kv.Value;
                try
                {
                    // An online failure is not fatal. The status note set in the catch survives
                    // because the final message checks for its prefix.
                    var web = await Task.Run(() => Session.DecodeVinOnline(vin));
                    foreach (var kv in web) r.Vehicle[kv.Key] = kv.Value;
                }
                catch { status.Text = "No internet: showing the basic offline decode only."; }
                last = r;
                RenderTruck();
                RenderCodes();
                if (!status.Text.StartsWith("No internet")) status.Text = "VIN looked up.";
            }
            catch (Exception ex) { Problem(ex.Message); }
            finally { Busy(false, null); }
        }

        /// <summary>
        /// Asks for report details, builds a safe default file name and writes either a PDF or a
        /// plain-text report.
        /// </summary>
        private void SaveReport()
        {
            if (last == null) { Problem("Nothing to save yet. Scan a truck first (or load the DEMO TRUCK)."); return; }
            // Grab the odometer for the report form, if live data has it.
            var snap = session.LiveSnapshot(true);
            var odoV = snap.FirstOrDefault(v => v.Name == "Odometer");

            ReportInfo info;
            bool openAfter;
            using (var ask = new ReportDialog(snap.Count > 0, odoV != null ? odoV.Value + " mi" : ""))
            {
                if (ask.ShowDialog(this) != DialogResult.OK) return;   // cancelled: no file, no log noise
                info = ask.Info;
                openAfter = ask.OpenAfter;
            }

            string dir = System.IO.Path.Combine(Session.DataDir, "Reports");
            System.IO.Directory.CreateDirectory(dir);
            // Report id precedence: unit number, then VIN, then "scan".
            string id = info.Unit != "" ? "Unit " + info.Unit
                       : last.Vin != "" ? last.Vin : "scan";
            // Unit "42" and invoice "INV7" give "Health Report - Unit 42 - INV7 - " followed by
            // the yyyy-MM-dd HHmm time stamp.
            string file = "Health Report - " + id + (info.Invoice != "" ? " - " + info.Invoice : "")
                + " - " + DateTime.Now.ToString("yyyy-MM-dd HHmm");
            // Every character not allowed in a file name, such as a "/" in an invoice number,
            // becomes "-".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) file = file.Replace(c, '-');
            file += ".pdf";

            using (var dlg = new SaveFileDialog
            {
                Filter = "PDF report|*.pdf|Text report|*.txt",
                FileName = file,
                InitialDirectory = dir
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The extension the user chose picks the format. Only the PDF carries the
                    // before-clear snapshot, clear time, live values and form details.
                    if (dlg.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        System.IO.File.WriteAllText(dlg.FileName, Session.Report(last));
                    else
                    {
                        UseWaitCursor = true;
                        PdfReport.Save(dlg.FileName, last, beforeClear, clearedAt, snap, info);
                        // Opens the PDF in the default viewer if asked. A launch failure is
                        // ignored because the file is already saved.
                        if (openAfter) { try { System.Diagnostics.Process.Start(dlg.FileName); } catch { } }
                    }
                    status.Text = "Saved " + dlg.FileName;
                }
                catch (Exception ex) { Problem("Couldn't save the report: " + ex.Message); }
                finally { UseWaitCursor = false; }
            }
        }

        /// <summary>
        /// Toggles polling. Starting needs a connected session (a demo counts), and the button
        /// turns red while running.
        /// </summary>
        private void ToggleLive()
        {
            if (liveTimer.Enabled) { StopLive(); return; }
            if (!session.IsConnected) { Problem("Scan the truck first (AUTO SCAN) or load the DEMO TRUCK."); return; }
            session.StartLive();
            liveTimer.Start();
            bLive.Text = "STOP LIVE DATA";
            bLive.BackColor = Theme.Red;
            status.Text = "Live data running.";
        }

        private void StopLive()
        {
            // Returns at once when polling is already off, so callers may call it freely before
            // other session work.
            if (!liveTimer.Enabled) return;
            liveTimer.Stop();
            session.StopLive();
            bLive.Text = "START LIVE DATA";
            bLive.BackColor = Theme.Accent;
            status.Text = "Live data stopped.";
        }

        /// <summary>
        /// Pulls the full snapshot once per tick. The live grid shows only the chosen names, in
        /// snapshot order, while the gauges get every value.
        /// </summary>
        private void RefreshLive()
        {
            var snap = session.LiveSnapshot();
            var wanted = LiveDecode.Chosen();
            var show = snap.Where(v => wanted.Contains(v.Name)).ToList();

            // Tiles are rebuilt only when the name list or its order changes, for example "Engine
            // speed|Coolant temp". Otherwise only the value text is updated, which avoids
            // rebuilding controls every 500 ms.
            string sig = string.Join("|", show.Select(v => v.Name));
            if (sig != liveShown)
            {
                liveShown = sig;
                liveFlow.SuspendLayout();
                liveFlow.Controls.Clear();
                liveTiles.Clear();
                foreach (var v in show)
                {
                    var tile = new Panel { Width = 230, Height = 104, BackColor = Theme.Panel, Margin = new Padding(0, 0, 12, 12) };
                    Theme.Outline(tile, Theme.Line, Color.Empty, 0);
                    tile.Controls.Add(new Label { Text = v.Name.ToUpper(), Font = Theme.Mono(8.5f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(15, 13) });
                    var val = new Label { Font = Theme.Bold(25f), ForeColor = Theme.Text, AutoSize = true, Location = new Point(11, 36) };
                    tile.Controls.Add(val);
                    liveTiles[v.Name] = val;
                    liveFlow.Controls.Add(tile);
                }
                liveFlow.ResumeLayout();
            }
            // Every name in show has a tile here, because the tiles were built from the same list
            // whenever the signature differed.
            foreach (var v in show) liveTiles[v.Name].Text = v.Value + " " + v.Unit;

            RefreshDpf(snap);
        }

        /// <summary>
        /// Creates gauge tiles the first time a DPF/DEF value appears and updates them after that.
        /// Unlisted names sort after the four fixed ones and keep their snapshot order.
        /// </summary>
        private void RefreshDpf(List<LiveValue> snap)
        {
            var order = new[] { "DPF soot load", "DPF ash load", "DEF tank level", "DEF tank temp" };
            // True when this call starts with no tiles. It triggers a one-off aftertreatment
            // rebuild so the placeholder text disappears once readings arrive.
            bool first = dpfTiles.Count == 0;
            var dpf = snap.Where(v => v.Group == "DPF / DEF")
                          .OrderBy(v => Array.IndexOf(order, v.Name) < 0 ? 99 : Array.IndexOf(order, v.Name))
                          .ToList();
            // Light-duty sessions get the note once. The name check stops duplicates, and it stays
            // until a scan or demo clears dpfFlow.
            if (session.Kind == "light" && dpfTiles.Count == 0 && !dpfFlow.Controls.ContainsKey("lightnote"))
            {
                var note = Card("Pickups", new[] { "Soot load on light duty trucks is maker-specific data and isn't in this version yet." }, Theme.Line, 12f);
                note.Name = "lightnote";
                note.Width = 640;
                dpfFlow.Controls.Add(note);
            }
            foreach (var v in dpf)
            {
                if (!dpfTiles.TryGetValue(v.Name, out var tile))
                {
                    // 216 px wide plus a 12 px margin gives the 228 px stride FitDpf divides by.
                    // The 128 px height fits inside FitDpf's 140 px row.
                    tile = new Panel { Width = 216, Height = 128, BackColor = Theme.Panel, Margin = new Padding(0, 0, 12, 0) };
                    Theme.Outline(tile, Theme.Line, Color.Empty, 0);
                    tile.Controls.Add(new Label { Text = v.Name.ToUpper(), Font = Theme.Mono(9f), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(16, 14) });
                    tile.Controls.Add(new Label { Name = "val", Font = Theme.Bold(26f), ForeColor = Theme.Text, AutoSize = true, Location = new Point(12, 36) });
                    // Local alias so the paint lambda refers to this particular tile.
                    var gauge = tile;
                    tile.Paint += (s, e) =>
                    {
                        // Tag holds the last value that parsed as a number. No bar is drawn until
                        // one has.
                        if (!(gauge.Tag is double level)) return;
                        double pct = Math.Max(0, Math.Min(100, level));
                        // Only percentage readings get a bar. Values in other units show text
                        // only.
                        bool isPct = gauge.Controls["val"].Text.EndsWith("%");
                        if (!isPct) return;
                        // DEF is bad when low, soot/ash are bad when high
                        string text = gauge.Controls[0].Text;
                        // Name label Controls[0] decides the scale. DEF readings are red below
                        // 15%, so 10% is red. Other readings are amber from 60% and red from 80%,
                        // so soot at 65% is amber.
                        Color fill = text.Contains("DEF")
                            ? (pct < 15 ? Theme.Red : Theme.Green)
                            : (pct >= 80 ? Theme.Red : (pct >= 60 ? Theme.Amber : Theme.Green));
                        using (var trk = new SolidBrush(Theme.Panel2))
                            e.Graphics.FillRectangle(trk, 16, 96, gauge.Width - 32, 12);
                        using (var b = new SolidBrush(fill))
                            e.Graphics.FillRectangle(b, 16, 96, (int)((gauge.Width - 32) * pct / 100.0), 12);
                    };
                    dpfTiles[v.Name] = tile;
                    dpfFlow.Controls.Add(tile);
                }
                tile.Controls["val"].Text = v.Value + " " + v.Unit;
                // Parsing uses the current culture. A value that doesn't parse leaves the previous
                // Tag, and so the previous bar, in place.
                if (double.TryParse(v.Value, out double n)) tile.Tag = n;
                tile.Invalidate();
            }
            // Row count is re-fitted after tiles may have been added.
            FitDpf();
            if (first && dpfTiles.Count > 0 && page == 3) RenderService();
        }

        /// <summary>
        /// Rebuilds both adapter lists with "Automatic" first. DoScan's casts turn that entry into
        /// null.
        /// </summary>
        private void LoadAdapters()
        {
            heavyPick.Items.Clear();
            lightPick.Items.Clear();
            heavyPick.Items.Add("Automatic");
            lightPick.Items.Add("Automatic");
            // Enumeration errors are swallowed, leaving only the automatic entry.
            try { foreach (var d in Rp1210.FindDevices()) heavyPick.Items.Add(d); } catch { }
            try { foreach (var d in J2534.FindDevices()) lightPick.Items.Add(d); } catch { }
            // A list with no devices gets a label that says none were found. Both selections reset
            // to the first entry on every call.
            if (heavyPick.Items.Count == 1) heavyPick.Items[0] = "Automatic  (no NEXIQ USB-Link 2 / 3 driver found)";
            if (lightPick.Items.Count == 1) lightPick.Items[0] = "Automatic  (no NEXIQ USB-Link or GODIAG driver found)";
            heavyPick.SelectedIndex = 0;
            lightPick.SelectedIndex = 0;
        }

        /// <summary>
        /// Unpacks the chosen update, compares its version with the running one, and hands the
        /// extracted program to the updater after confirmation.
        /// </summary>
        private void InstallUpdateZip()
        {
            string path;
            using (var dlg = new OpenFileDialog
            {
                Filter = "LanraTec update|*.zip|LanraTec program|LanraTec*.exe",
                Title = "Pick the LanraTec update zip"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            string exe = null;
            try
            {
                exe = ManualUpdate.Unpack(path, out string ver);
                // Both strings must parse as dotted numeric versions. A malformed one throws and
                // is reported through the catch below.
                int cmp = new Version(ver).CompareTo(new Version(Program.Version));
                // Newer versions get a plain question. Equal or older versions get a reinstall or
                // downgrade warning.
                string q = cmp > 0
                    ? "Install LanraTec " + ver + "?\n\nThis laptop has " + Program.Version + ". The app will close and reopen on the new version."
                    : "That update is version " + ver + " and this laptop has " + Program.Version
                      + (cmp == 0 ? " already. Reinstall it?" : ". Go back to the older version?");
                if (MessageBox.Show(this, q, "LanraTec", MessageBoxButtons.YesNo, cmp > 0 ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                // Polling and the adapter connection are released before the swap and exit.
                StopLive();
                session.Close();
                Session.WriteLog("installing " + ver + " from " + path);
                Updater.Swap(exe, ver);
                exe = null;   // handed over to the updater; don't delete it
                Application.Exit();
            }
            catch (Exception ex) { Problem("Couldn't install that update: " + ex.Message); }
            finally
            {
                // Runs on cancel and on errors too. The return inside try still reaches this
                // block, so an unpacked program that was not handed over gets deleted.
                if (exe != null)
                    try { System.IO.File.Delete(exe); } catch { }
            }
        }

        private void OpenFolder(string sub)
        {
            // Creates the data subfolder if needed so the folder browser always has something to
            // open, and quotes the path for spaces.
            string dir = System.IO.Path.Combine(Session.DataDir, sub);
            System.IO.Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
        }
    }
}
