/*
 * Shows a resizable dialog where the user ticks which live values to display, grouped under
 * headings in LiveDecode.Groups order, with each box pre-ticked from the saved selection in
 * LiveDecode.Chosen. The kind argument picks the header hint and decides which entries are greyed
 * as not available. Every checkbox goes into the shared boxes list, which the ALL, NONE and
 * DEFAULT buttons rewrite in place. SAVE hands the names of the ticked boxes to
 * LiveDecode.SaveChosen and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanraTec
{
    // Catalogue entry: grouped, plain-English name, and which protocol it's read from.
    public class LiveItem
    {
        public LiveItem(string group, string name, string source, byte pid, bool def)
        { Group = group; Name = name; Source = source; Pid = pid; Default = def; }
        public string Group, Name, Source;
        public byte Pid;          // 0 = not an OBD-II pid
        public bool Default;
    }

    public class LiveChooser : Form
    {
        /// <summary>
        /// kind is compared with "light" and "heavy", and any other value counts as both. supported
        /// is only read when kind is "light".
        /// </summary>
        public LiveChooser(string kind, HashSet<byte> supported)
        {
            Text = "Choose live values";
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(10);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false; ShowIcon = false; ShowInTaskbar = false;
            ClientSize = new Size(820, 640); MinimumSize = new Size(600, 420);

            var head = new Panel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(24, 16, 24, 0) };
            head.Controls.Add(new Label { Text = "CHOOSE LIVE VALUES", Font = Theme.Bold(14), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(24, 12) });
            string hint = kind == "light" ? "Grey = this pickup's engine doesn't send it."
                        : kind == "heavy" ? "Heavy duty trucks broadcast these; the ones the truck sends will show."
                        : "Each value says if it comes from heavy duty trucks, pickups, or both.";
            head.Controls.Add(new Label { Text = hint, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(26, 44) });

            var list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(24, 4, 24, 10),
            };
            MainForm.Dark(list);
            // Entries are matched by name, so a box starts ticked when its Name is in this saved
            // set.
            var chosen = LiveDecode.Chosen();
            foreach (var g in LiveDecode.Groups)
            {
                // Groups with no catalogue entries get no heading, and entries whose group is not
                // in LiveDecode.Groups are never shown.
                var items = LiveDecode.Catalog.Where(c => c.Group == g).ToList();
                if (items.Count == 0) continue;
                list.Controls.Add(new Label { Text = g.ToUpper(), Font = Theme.Bold(11), ForeColor = Theme.Accent, AutoSize = true, Margin = new Padding(0, 12, 0, 4) });
                foreach (var c in items)
                {
                    // For a light truck with PIDs {12, 13}, an entry with Pid 12 stays normal,
                    // while Pid 0 or Pid 5 is greyed. An empty or null set greys nothing. For
                    // heavy, only the exact source "Pickup (OBD-II)" is greyed. Greyed boxes can
                    // still be ticked and saved.
                    bool na = (kind == "light" && supported != null && supported.Count > 0 && (c.Pid == 0 || !supported.Contains(c.Pid)))
                           || (kind == "heavy" && c.Source == "Pickup (OBD-II)");
                    var cb = new CheckBox
                    {
                        Text = c.Name + "     " + c.Source + (na ? "  -  not on this truck" : ""),
                        Tag = c.Name, Checked = chosen.Contains(c.Name),
                        AutoSize = true, ForeColor = na ? Theme.Dim : Theme.Text,
                        Margin = new Padding(6, 2, 0, 2), Cursor = Cursors.Hand,
                    };
                    // This list is what the button handlers act on, so it must hold every box
                    // built here.
                    boxes.Add(cb);
                    list.Controls.Add(cb);
                }
            }

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(24, 12, 24, 0), WrapContents = false };
            var all  = Small("ALL", false);   all.Click  += (s, e) => boxes.ForEach(b => b.Checked = true);
            var none = Small("NONE", false);  none.Click += (s, e) => boxes.ForEach(b => b.Checked = false);
            var def  = Small("DEFAULT", false); def.Click += (s, e) =>
            {
                // The default set is built again on each click from the catalogue's Default flags,
                // and boxes are matched through their Tag names.
                var d = new HashSet<string>(LiveDecode.Catalog.Where(c => c.Default).Select(c => c.Name));
                boxes.ForEach(b => b.Checked = d.Contains((string)b.Tag));
            };
            var save = Small("SAVE", true);
            save.Click += (s, e) =>
            {
                // Only ticked names are passed on, so any value left unticked is absent from the
                // saved selection.
                LiveDecode.SaveChosen(boxes.Where(b => b.Checked).Select(b => (string)b.Tag));
                DialogResult = DialogResult.OK; Close();
            };
            bar.Controls.AddRange(new Control[] { save, all, none, def });
            // The Fill list is added first so it takes the space left over after the bar and the
            // header dock.
            Controls.Add(list); Controls.Add(bar); Controls.Add(head);
            // Pressing Enter runs the same save handler.
            AcceptButton = save;
        }

        /// <summary>
        /// A primary button is 150 wide, uses the accent colour with black text and has no border.
        /// Other buttons are 120 wide with a 1-pixel gold border.
        /// </summary>
        internal static Button Small(string text, bool primary)
        {
            var btn = new Button
            {
                Text = text, Height = 38, Width = primary ? 150 : 120,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                BackColor = primary ? Theme.Accent : Theme.Panel2,
                ForeColor = primary ? Color.Black : Theme.Text,
                Font = Theme.Bold(10), Margin = new Padding(0, 0, 10, 0),
            };
            btn.FlatAppearance.BorderSize = primary ? 0 : 1;
            btn.FlatAppearance.BorderColor = Theme.LineGold;
            return btn;
        }

        private readonly List<CheckBox> boxes = new List<CheckBox>();
    }
}
