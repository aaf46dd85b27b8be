// Stand-in for the ActiveReports COM report exporter (AR_Provider.Exporter): prints the Recordset's columns and rows as text, titled with the layout's report name, into a PDF or a TIFF.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using ADODB;

namespace AR_Provider
{
    public class Exporter
    {
        private const int MaxColumnWidth = 40;
        private const int LinesPerPage = 60;

        public byte[] GenerateReportPdf(ref Recordset data, string layoutInfo)
        {
            string title = ReportName(layoutInfo);
            List<string> lines = TextLines(data);
            return Pdf(title, lines);
        }

        public bool GenerateReportTiff(ref Recordset data, string layoutInfo, string fileName)
        {
            string title = ReportName(layoutInfo);
            List<string> lines = TextLines(data);
            using (Font titleFont = new Font(FontFamily.GenericMonospace, 14f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font font = new Font(FontFamily.GenericMonospace, 12f, GraphicsUnit.Pixel))
            {
                int longest = title.Length;
                foreach (string line in lines)
                {
                    longest = Math.Max(longest, line.Length);
                }
                int lineHeight = font.Height + 2;
                int width = 40 + (int)Math.Ceiling(longest * font.Size * 0.62f);
                int height = 40 + titleFont.Height + 10 + lines.Count * lineHeight;
                using (Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                {
                    image.SetResolution(96f, 96f);
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);
                        g.DrawString(title, titleFont, Brushes.Black, 20f, 20f);
                        float y = 20f + titleFont.Height + 10f;
                        foreach (string line in lines)
                        {
                            g.DrawString(line, font, Brushes.Black, 20f, y);
                            y += lineHeight;
                        }
                    }
                    image.Save(fileName, ImageFormat.Tiff);
                }
            }
            return File.Exists(fileName);
        }

        /// <summary>
        /// The report's name: the layout's DocumentName (or Name) attribute; a layout that is not
        /// XML is refused, as the renderer refuses it.
        /// </summary>
        private static string ReportName(string layoutInfo)
        {
            XmlDocument layout = new XmlDocument();
            try
            {
                layout.LoadXml(layoutInfo ?? "");
            }
            catch (XmlException ex)
            {
                throw new ArgumentException("The report layout could not be loaded: " + ex.Message, "layoutInfo", ex);
            }
            string name = layout.DocumentElement.GetAttribute("DocumentName");
            if (string.IsNullOrEmpty(name))
            {
                name = layout.DocumentElement.GetAttribute("Name");
            }
            return string.IsNullOrEmpty(name) ? "Report" : name;
        }

        /// <summary>
        /// A header line of the column names, a rule, then one line per row, in columns padded to
        /// the widest value (at most 40 characters).
        /// </summary>
        private static List<string> TextLines(Recordset data)
        {
            int count = data.Fields.Count;
            List<string[]> cells = new List<string[]>();
            string[] header = new string[count];
            for (int i = 0; i < count; i++)
            {
                header[i] = data.Fields[i].Name;
            }
            cells.Add(header);
            if (data.RecordCount > 0)
            {
                for (data.MoveFirst(); !data.EOF; data.MoveNext())
                {
                    string[] row = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        object value = data.Fields[i].Value;
                        row[i] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    }
                    cells.Add(row);
                }
                data.MoveFirst();
            }

            int[] widths = new int[count];
            foreach (string[] row in cells)
            {
                for (int i = 0; i < count; i++)
                {
                    row[i] = row[i].Replace('\r', ' ').Replace('\n', ' ');
                    if (row[i].Length > MaxColumnWidth)
                    {
                        row[i] = row[i].Substring(0, MaxColumnWidth);
                    }
                    widths[i] = Math.Max(widths[i], row[i].Length);
                }
            }

            List<string> lines = new List<string>();
            int total = 0;
            foreach (string[] row in cells)
            {
                StringBuilder line = new StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    line.Append(row[i].PadRight(widths[i])).Append("  ");
                }
                lines.Add(line.ToString().TrimEnd());
                total = Math.Max(total, line.Length);
                if (lines.Count == 1)
                {
                    lines.Add(null);
                }
            }
            lines[1] = new string('-', Math.Max(total - 2, 0));
            return lines;
        }

        /// <summary>
        /// A PDF 1.4 of Letter pages in Courier, the title on each page.
        /// </summary>
        private static byte[] Pdf(string title, List<string> lines)
        {
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add(null);
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>");
            objects.Add("<< /Title (" + PdfText(title) + ") /Producer (AR_Provider stand-in) >>");

            List<string> kids = new List<string>();
            for (int start = 0; start == 0 || start < lines.Count; start += LinesPerPage)
            {
                StringBuilder content = new StringBuilder();
                content.Append("BT /F2 14 Tf 36 750 Td (").Append(PdfText(title)).Append(") Tj ET\n");
                content.Append("BT /F1 8 Tf 11 TL 36 726 Td\n");
                for (int i = start; i < Math.Min(start + LinesPerPage, lines.Count); i++)
                {
                    content.Append("(").Append(PdfText(lines[i])).Append(") Tj T*\n");
                }
                content.Append("ET\n");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
                int contentId = objects.Count;
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + contentId + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

            Encoding latin1 = Encoding.GetEncoding(28591);
            using (MemoryStream pdf = new MemoryStream())
            {
                List<long> offsets = new List<long>();
                Write(pdf, latin1, "%PDF-1.4\n");
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(pdf.Position);
                    Write(pdf, latin1, (i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = pdf.Position;
                StringBuilder trailer = new StringBuilder();
                trailer.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    trailer.Append(offset.ToString("D10")).Append(" 00000 n \n");
                }
                trailer.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 5 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                Write(pdf, latin1, trailer.ToString());
                return pdf.ToArray();
            }
        }

        /// <summary>
        /// Escapes text for a PDF string; characters outside Latin-1 become '?'.
        /// </summary>
        private static string PdfText(string text)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    escaped.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    escaped.Append(' ');
                }
                else
                {
                    escaped.Append(c > '\u00ff' ? '?' : c);
                }
            }
            return escaped.ToString();
        }

        private static void Write(Stream stream, Encoding encoding, string text)
        {
            byte[] bytes = encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
