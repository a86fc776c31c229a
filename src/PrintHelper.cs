/*
 * Prints a block of text on one printer in 9-point monospace, over as many pages as it needs. The
 * constructor hooks a PrintPage handler that measures how much of the remaining text fits inside
 * the margins, draws that part, cuts it off the held text, and asks for another page while any
 * text is left. Print runs the job, and Dispose releases the font and the document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace CloudPrinter
{
    class PrintHelper : IDisposable
    {
        private PrintDocument document = new PrintDocument();
        private Font font = new Font(FontFamily.GenericMonospace, 9);
        private string text;

        public PrintHelper(string printer, string text)
        {
            this.text = text;
            // A null or empty name leaves the document on the system's default printer.
            if (!string.IsNullOrEmpty(printer)) document.PrinterSettings.PrinterName = printer;
            document.PrintPage += (sender, e) =>
            {
                // In points, where mono's MeasureString and DrawString agree; MarginBounds is in hundredths of an inch.
                e.Graphics.PageUnit = GraphicsUnit.Point;
                // Multiplying by 0.72 turns hundredths of an inch into points, so a margin box 650
                // wide becomes 468 points wide.
                var bounds = new RectangleF(e.MarginBounds.X * 0.72f, e.MarginBounds.Y * 0.72f, e.MarginBounds.Width * 0.72f, e.MarginBounds.Height * 0.72f);
                int characters, lines;
                e.Graphics.MeasureString(this.text, font, bounds.Size, StringFormat.GenericTypographic, out characters, out lines);
                e.Graphics.DrawString(this.text.Substring(0, characters), font, Brushes.Black, bounds, StringFormat.GenericTypographic);
                this.text = this.text.Substring(characters);
                e.HasMorePages = this.text.Length > 0;
            };
        }

        public void Print()
        {
            document.Print();
        }

        public void Dispose()
        {
            font.Dispose();
            document.Dispose();
        }
    }
}
