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
            if (!string.IsNullOrEmpty(printer)) document.PrinterSettings.PrinterName = printer;
            document.PrintPage += (sender, e) => e.Graphics.DrawString(this.text, font, Brushes.Black, e.MarginBounds);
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
