// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. Exporting a document to a PDF file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using XDPeople.Entities;
using XDPeople.Utils.Printing;

namespace XDPeople.Utils.Printing
{
    public enum PrintingMode
    {
        None
    }

    public enum ExportFormats
    {
        PDF
    }

    public enum PrintingType
    {
        Crystal_Reports,
        Zebra
    }

    /// <summary>
    /// How to print or export: with ExportFormats.PDF, LayoutName is the file to write.
    /// </summary>
    public class PrintingSetting
    {
        public PrintingMode PrintMode { get; set; }
        public ExportFormats ExportFormat { get; set; }
        public int CopyNumber { get; set; }
        public string LayoutName { get; set; }
        public PrintingType PrinterType { get; set; }
    }
}

namespace XDPeople.GC.Printing
{
    public class PrintResult
    {
    }

    public static class PrintEngine
    {
        /// <summary>
        /// Writes the document as a one-page PDF 1.4 at setting.LayoutName: the layout name, the
        /// header (type, series/number, date, entity, reference), one text row per line and the
        /// totals.
        /// </summary>
        public static bool Export(ItemTransactionDocument document, Layout layout, PrintingSetting setting)
        {
            var culture = CultureInfo.InvariantCulture;
            var rows = new List<string>
            {
                layout.Name,
                $"{document.TypeEntity?.Description ?? document.TypeEntity?.KeyId} {document.TypeEntity?.KeyId} {document.Series}/{document.Number}{(document.IsVoid ? " (VOID)" : string.Empty)}",
                $"Date: {document.CreateDate.ToString("yyyy-MM-dd", culture)}",
                $"Entity: {document.EntityId} {document.EntityName}",
                $"Reference: {document.ExtraDocReference}",
                string.Empty
            };
            rows.AddRange(document.Details.Select(l => string.Format(culture, "{0,-15} {1,-40} {2,10:0.###} x {3,10:0.00}  {4,5:0.##}%  {5,12:0.00}",
                l.ItemKeyId, l.Description, l.Quantity, l.UnitPrice, l.TaxValue?.Tax ?? 0, l.NetTotal + l.TaxTotal)));
            rows.Add(string.Empty);
            rows.Add(string.Format(culture, "Net {0:0.00}   Tax {1:0.00}   Total {2:0.00} {3}", document.NetTotal, document.TaxTotal, document.Total, document.Currency?.KeyId));

            var content = new StringBuilder("BT /F1 9 Tf 11 TL 40 800 Td\n");
            foreach (var row in rows)
            {
                content.Append('(').Append((row ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            content.Append("ET");

            var latin1 = Encoding.GetEncoding(28591);
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

            File.WriteAllBytes(setting.LayoutName, latin1.GetBytes(pdf.ToString()));
            return true;
        }
    }
}
