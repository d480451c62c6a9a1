/*
 * A modal form that collects job details and three report options, then hands them back to the
 * caller. The constructor builds a header, a scrolling top-down list filled by Field and Check in
 * display order, and a bottom bar with SAVE and CANCEL. Both buttons set DialogResult before
 * closing, and Enter and Esc map to them. After ShowDialog returns, the caller reads Info and
 * OpenAfter; each read of Info builds a new ReportInfo from the current control values.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanraTec
{
    /// <summary>The job notes a tech types before a report is saved.</summary>
    public class ReportDialog : Form
    {
        /// <summary>
        /// hasLive decides whether the live-data box can be ticked at all; odometer only pre-fills
        /// the mileage box, which the tech can still edit.
        /// </summary>
        public ReportDialog(bool hasLive, string odometer)
        {
            Text = "Save report";
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(10);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowIcon = false; ShowInTaskbar = false;
            ClientSize = new Size(560, 660);

            var head = new Panel { Dock = DockStyle.Top, Height = 70 };
            head.Controls.Add(new Label { Text = "JOB NOTES", Font = Theme.Bold(14), ForeColor = Theme.Accent, AutoSize = true, Location = new Point(24, 12) });
            head.Controls.Add(new Label { Text = "Printed at the top of the PDF report. Leave blank what doesn't apply.", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(26, 44) });

            var list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(24, 4, 24, 10),
            };
            // Each Field call appends a label and a box to the list and returns the box, so the
            // order of these calls is the order on screen.
            customer = Field(list, "Customer", "", false);
            unit = Field(list, "Unit #", "", false);
            invoice = Field(list, "Invoice / RO #", "", false);
            tech = Field(list, "Technician", "", false);
            mileage = Field(list, "Mileage", odometer, false);
            // Notes is the only multi-line box.
            notes = Field(list, "Notes", "", true);
            // Without live values there is nothing to include, so the box is off and locked.
            live = Check(list, "Include the live data snapshot", hasLive);
            live.Enabled = hasLive;
            modules = Check(list, "Include the module list", true);
            open = Check(list, "Open the report after saving", true);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(24, 12, 24, 0), WrapContents = false };
            var ok = LiveChooser.Small("SAVE", true);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            var cancel = LiveChooser.Small("CANCEL", false);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // SAVE is added first, so it sits left of CANCEL in the left-to-right bar.
            bar.Controls.AddRange(new Control[] { ok, cancel });
            // WinForms docks from the last-added control back to the first, so head takes the top
            // and bar the bottom before list fills what is left; adding list last would let it
            // cover the other two.
            Controls.Add(list); Controls.Add(bar); Controls.Add(head);
            // Enter clicks SAVE and Esc clicks CANCEL from anywhere in the form, including inside
            // a text box.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Assigned once in the constructor and only read by Info and OpenAfter.
        /// </summary>
        private readonly TextBox customer, unit, invoice, tech, mileage, notes;
        private readonly CheckBox live, modules, open;

        public ReportInfo Info
        {
            get
            {
                // Every text is trimmed, so a whitespace-only entry becomes "" and its line is
                // left out of the PDF's label/value blocks.
                return new ReportInfo
                {
                    Customer = customer.Text.Trim(), Unit = unit.Text.Trim(), Invoice = invoice.Text.Trim(),
                    Tech = tech.Text.Trim(), Mileage = mileage.Text.Trim(), Notes = notes.Text.Trim(),
                    IncludeLive = live.Checked, IncludeModules = modules.Checked,
                };
            }
        }

        /// <summary>
        /// Kept outside ReportInfo, because it decides what the caller does after saving rather
        /// than what goes into the report.
        /// </summary>
        public bool OpenAfter { get { return open.Checked; } }

        /// <summary>
        /// multi switches between an 80-pixel box with a vertical scroll bar and a 26-pixel
        /// single-line box; text is the starting value.
        /// </summary>
        private static TextBox Field(Control list, string label, string text, bool multi)
        {
            list.Controls.Add(new Label { Text = label, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
            var box = new TextBox
            {
                Text = text, Width = 480, Multiline = multi, Height = multi ? 80 : 26,
                ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None,
                BackColor = Theme.Panel2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            };
            list.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// on sets only the starting tick state.
        /// </summary>
        private static CheckBox Check(Control list, string text, bool on)
        {
            var cb = new CheckBox { Text = text, Checked = on, AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 8, 0, 0), Cursor = Cursors.Hand };
            list.Controls.Add(cb);
            return cb;
        }
    }
}
