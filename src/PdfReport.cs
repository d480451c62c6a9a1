/*
 * Writes a scan's health report as a PDF at the given path, replacing any file already there. Save
 * lays the sections out in a fixed order: title, optional demo banner, job, scan and vehicle
 * label/value blocks, optional module list, fault tables, then an optional live snapshot. Every
 * section starts through Heading, so headings always get the same spacing. Pairs, Faults and the
 * live block share Table and Cell, which give each grid a grey header row and turn null text into
 * an empty cell. The static fonts are built once and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace LanraTec
{
    /// <summary>The truck health report as a PDF, in the standard Helvetica fonts.</summary>
    public static class PdfReport
    {
        static readonly Font Title = new Font(Font.HELVETICA, 18, Font.BOLD);
        static readonly Font Head = new Font(Font.HELVETICA, 12, Font.BOLD);
        static readonly Font Body = new Font(Font.HELVETICA, 9.5f);
        static readonly Font Small = new Font(Font.HELVETICA, 8.5f);
        /// <summary>
        /// Bold red, used only for the demo banner.
        /// </summary>
        static readonly Font Mark = new Font(Font.HELVETICA, 12, Font.BOLD, new BaseColor(200, 60, 40));

        // beforeClear and clearedAt are set when codes were cleared since the scan that found
        // them; then both lists go in, before and after. snap is the live snapshot.
        public static void Save(string path, ScanResult last, ScanResult beforeClear, DateTime? clearedAt, List<LiveValue> snap, ReportInfo info)
        {
            // US Letter with a 40-point margin on every side; nothing is written until the writer
            // below is bound to this document and Open is called.
            var doc = new Document(PageSize.Letter, 40, 40, 40, 40);
            // FileMode.Create truncates an existing file, so saving twice to one path keeps only
            // the second report.
            using (var fs = new FileStream(path, FileMode.Create))
            {
                // The returned writer isn't kept, but GetInstance ties it to doc so that every
                // doc.Add below lands in fs; it must come before Open.
                PdfWriter.GetInstance(doc, fs);
                doc.Open();
                doc.Add(new Paragraph("Truck Health Report", Title));
                // Only last is checked for the demo flag; beforeClear's flag is never read.
                if (last.Demo) doc.Add(new Paragraph("DEMO - sample data, not a real truck", Mark));

                // A flat label, value, label, value array that Pairs reads two at a time, so each
                // label must be followed by its value; blank values such as untouched dialog
                // fields produce no line.
                var job = new[] { "Customer", info.Customer, "Unit #", info.Unit, "Invoice", info.Invoice,
                    "Technician", info.Tech, "Mileage", info.Mileage, "Notes", info.Notes };
                Pairs(doc, "Job", job);
                Pairs(doc, "Scan", new[] { "App version", Program.Version, "Scanned", last.Taken,
                    "Adapter", last.Adapter, "Network", last.Protocol, "Battery", last.BatteryVolts });

                // The VIN line is kept even when empty, because "" is swapped for "(not
                // reported)"; a null Vin is not equal to "" and is dropped by Pairs instead.
                var veh = new List<string> { "VIN", last.Vin == "" ? "(not reported)" : last.Vin };
                // Vehicle entries keep the dictionary's enumeration order, and any with a blank
                // value are dropped by Pairs.
                foreach (var kv in last.Vehicle) { veh.Add(kv.Key); veh.Add(kv.Value); }
                Pairs(doc, "Vehicle", veh.ToArray());

                if (info.IncludeModules)
                {
                    Heading(doc, "Modules (" + last.Modules.Count + ")");
                    foreach (var m in last.Modules)
                    {
                        doc.Add(new Paragraph(m.Name + "   [" + m.Address + "]", Body));
                        // Each module's detail lines sit under its name, indented six spaces in
                        // the smaller font.
                        foreach (var line in m.Lines()) doc.Add(new Paragraph("      " + line, Small));
                    }
                }

                // A non-null beforeClear picks two tables. For example, 3 codes before and none
                // after gives "Fault codes before the clear (3)" and then "Fault codes after the
                // clear, cleared <time> (0)" followed by "No fault codes."; the time uses the
                // current culture's "g" pattern.
                if (beforeClear != null)
                {
                    Faults(doc, "Fault codes before the clear (" + beforeClear.Faults.Count + ")", beforeClear.Faults);
                    Faults(doc, "Fault codes after the clear" + (clearedAt.HasValue ? ", cleared " + clearedAt.Value.ToString("g") : "")
                        + " (" + last.Faults.Count + ")", last.Faults);
                }
                else Faults(doc, "Fault codes (" + last.Faults.Count + ")", last.Faults);

                // A null or empty snapshot skips the whole section, heading included, even when
                // the tech ticked the box.
                if (info.IncludeLive && snap != null && snap.Count > 0)
                {
                    Heading(doc, "Live data snapshot");
                    var t = Table(new float[] { 3, 2, 1 }, "Value", "Reading", "Unit");
                    foreach (var v in snap) { Cell(t, v.Name); Cell(t, v.Value); Cell(t, v.Unit); }
                    doc.Add(t);
                }
                // Close must run inside the using block so the PDF is finished while fs is still
                // open.
                doc.Close();
            }
        }

        static void Heading(Document doc, string text)
        {
            doc.Add(new Paragraph(text, Head) { SpacingBefore = 12, SpacingAfter = 4 });
        }

        // Label / value pairs; empty values are left out.
        static void Pairs(Document doc, string title, string[] kv)
        {
            Heading(doc, title);
            // Stops at i + 1 < Length, so a trailing label with no value is ignored;
            // whitespace-only values are skipped, label and all.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (!string.IsNullOrWhiteSpace(kv[i + 1])) doc.Add(new Paragraph(kv[i] + ":  " + kv[i + 1], Body));
        }

        static void Faults(Document doc, string title, List<Fault> faults)
        {
            Heading(doc, title);
            // An empty list keeps its heading but gets a sentence instead of an empty table; a
            // null list would throw on Count.
            if (faults.Count == 0) { doc.Add(new Paragraph("No fault codes.", Body)); return; }
            var t = Table(new float[] { 1.2f, 2, 1.6f, 5, 0.8f }, "Status", "Module", "Code", "Description", "Count");
            foreach (var f in faults)
            {
                Cell(t, f.Status); Cell(t, f.Module); Cell(t, f.Code); Cell(t, f.Description);
                // A count of zero or below leaves the cell blank, so "0" never shows.
                Cell(t, f.Count > 0 ? f.Count.ToString() : "");
            }
            doc.Add(t);
        }

        static PdfPTable Table(float[] widths, params string[] heads)
        {
            // The widths are relative and the table spans the page; HeaderRows = 1 repeats the
            // heads on each page the table runs onto. The callers pass as many heads as widths, so
            // the first row fills exactly.
            var t = new PdfPTable(widths) { WidthPercentage = 100, HeaderRows = 1 };
            foreach (var h in heads) t.AddCell(new PdfPCell(new Phrase(h, Small)) { BackgroundColor = new BaseColor(230, 230, 230) });
            return t;
        }

        /// <summary>
        /// Null becomes "" so that a missing field still takes its cell and the following cells
        /// stay in their columns.
        /// </summary>
        static void Cell(PdfPTable t, string text) { t.AddCell(new PdfPCell(new Phrase(text ?? "", Small))); }
    }
}
