// Stand-in for FastReport (the report engine CloudPrinter renders its .frx templates with),
// which no registry here serves. Only the members that src/ calls, doing the plain work:
// Load reads the .frx XML, Prepare makes one page per ReportPage and a line per band
// (a band with DataSource="name" once per row of that table), filling [table.COLUMN];
// Print and PrintPrepared draw the lines on a printer, Export writes them as text.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Export.Text;

namespace FastReport
{
    public enum PageRange { All, PageNumbers }

    public class PrintSettings
    {
        /// <summary>
        /// This stub never shows a dialog, whatever ShowDialog holds, while FastReport shows its
        /// print dialog when ShowDialog is true.
        /// </summary>
        public bool ShowDialog = true;
        public PageRange PageRange = PageRange.All;
        public string Printer = "";
        public string PageNumbers = "";
    }

    public class PreparedPages : List<List<string>> { }

    public class Report : IDisposable
    {
        private XDocument frx;
        private Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();

        public bool AutoFillDataSet;
        public PrintSettings PrintSettings = new PrintSettings();
        public PreparedPages PreparedPages = new PreparedPages();

        public void Load(string fileName)
        {
            frx = XDocument.Load(fileName);
        }

        public void RegisterData(DataTable data, string name)
        {
            tables[name] = data;
        }

        public void Prepare()
        {
            PreparedPages.Clear();
            foreach (var page in frx.Root.Elements("ReportPage"))
            {
                var lines = new List<string>();
                foreach (var band in page.Elements().Where(e => e.Name.LocalName.EndsWith("Band")))
                {
                    var source = (string)band.Attribute("DataSource");
                    if (source == null)
                        lines.Add(Fill(band, null));
                    else if (Table(source) != null)
                        foreach (DataRow row in Table(source).Rows) lines.Add(Fill(band, row));
                }
                PreparedPages.Add(lines);
            }
        }

        private string Fill(XElement band, DataRow bandRow)
        {
            var texts = band.Descendants("TextObject").Select(t => Regex.Replace((string)t.Attribute("Text") ?? "", @"\[(\w+)\.(\w+)\]", m =>
            {
                var table = Table(m.Groups[1].Value);
                var row = bandRow != null && bandRow.Table == table ? bandRow : table?.Rows.Cast<DataRow>().FirstOrDefault();
                return row != null && row.Table.Columns.Contains(m.Groups[2].Value) ? row[m.Groups[2].Value].ToString() : "";
            }));
            return string.Join(" ", texts);
        }

        private DataTable Table(string name)
        {
            tables.TryGetValue(name, out var table);
            return table;
        }

        /// <summary>
        /// Prints the pages as they stand, without preparing first. FastReport's Print prepares the
        /// report before printing, but here Prepare must already have been called.
        /// </summary>
        public void Print()
        {
            PrintPrepared();
        }

        public void PrintPrepared()
        {
            var pages = PrintSettings.PageRange == PageRange.PageNumbers
                ? PrintSettings.PageNumbers.Split(',').Select(n => PreparedPages[int.Parse(n) - 1]).ToList()
                : PreparedPages.ToList();
            TextExportPrint.PrintPages(PrintSettings.Printer, "FastReport", pages);
        }

        public void Export(TextExport export, Stream stream)
        {
            var text = string.Join("\f", PreparedPages.Select(p => string.Join("\n", p) + "\n"));
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Frees nothing, unlike FastReport's Report, which disposes its pages and objects.
        /// </summary>
        public void Dispose() { }
    }
}

namespace FastReport.Utils
{
    public class ReportSettings
    {
        public bool ShowProgress = true;
    }

    public static class Config
    {
        public static ReportSettings ReportSettings = new ReportSettings();
    }
}

namespace FastReport.Export.Text
{
    public class TextExport { }

    public static class TextExportPrint
    {
        public static void PrintStream(string printer, string documentName, int copies, Stream stream)
        {
            stream.Position = 0;
            var pages = new StreamReader(stream).ReadToEnd().Split('\f').Select(p => p.TrimEnd('\n').Split('\n').ToList()).ToList();
            for (int i = 0; i < copies; i++) PrintPages(printer, documentName, pages);
        }

        internal static void PrintPages(string printer, string documentName, List<List<string>> pages)
        {
            if (pages.Count == 0) return;
            using (var document = new PrintDocument())
            using (var font = new Font(FontFamily.GenericMonospace, 9))
            {
                document.DocumentName = documentName;
                if (!string.IsNullOrEmpty(printer)) document.PrinterSettings.PrinterName = printer;
                int page = 0;
                document.PrintPage += (sender, e) =>
                {
                    float y = e.MarginBounds.Top;
                    foreach (var line in pages[page])
                    {
                        e.Graphics.DrawString(line, font, Brushes.Black, e.MarginBounds.Left, y);
                        y += font.GetHeight(e.Graphics);
                    }
                    e.HasMorePages = ++page < pages.Count;
                };
                document.Print();
            }
        }
    }
}
