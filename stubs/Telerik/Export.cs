// Stand-in for Telerik's RadGrid exports for running the project here, holding only what the
// project calls: Excel/Word as HTML tables, CSV, and a minimal PDF 1.4 of our own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;

namespace Telerik.Web.UI
{
    internal static class GridExporter
    {
        internal static void Html(GridTableView view, string contentType, string extension)
        {
            string rows = string.Concat(Lines(view).Select((line, i) => "<tr>" + string.Concat(line.Select(
                v => (i == 0 ? "<th>" : "<td>") + HttpUtility.HtmlEncode(v) + (i == 0 ? "</th>" : "</td>"))) + "</tr>"));
            Send(contentType, extension, "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />"
                + "</head><body><table border=\"1\">" + rows + "</table></body></html>");
        }

        internal static void Csv(GridTableView view)
        {
            Send("text/csv", "csv", string.Concat(Lines(view).Select(line => string.Join(",", line.Select(
                v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"")) + "\r\n")));
        }

        // A4 landscape, Helvetica at most 8 pt so that the longest line fits, header + 50 rows a page;
        // objects: catalog, pages, font, page + content...
        internal static void Pdf(GridTableView view)
        {
            // Each row becomes one line of text with its cells joined by " | ", instead of the
            // drawn table that Telerik's PDF export produces.
            var lines = Lines(view).Select(l => string.Join(" | ", l)).ToList();
            string size = Math.Min(8, 1380.0 / lines.Max(l => l.Length)).ToString("0.#", CultureInfo.InvariantCulture);
            var pageCount = Math.Max(1, (lines.Count + 48) / 50);
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            Action<string> obj = body =>
            {
                offsets.Add(pdf.Length);
                pdf.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n");
            };
            obj("<< /Type /Catalog /Pages 2 0 R >>");
            obj("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pageCount).Select(i => (4 + 2 * i) + " 0 R"))
                + "] /Count " + pageCount + " /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int page = 0; page < pageCount; page++)
            {
                var text = new StringBuilder("BT /F1 " + size + " Tf 10 TL 36 559 Td\n");
                foreach (string line in lines.Take(1).Concat(lines.Skip(1 + page * 50).Take(50)))
                {
                    text.Append('(');
                    foreach (char c in line)
                    {
                        text.Append(c == '(' || c == ')' || c == '\\' ? "\\" : "").Append(c < ' ' ? ' ' : c > '~' ? '?' : c);
                    }
                    text.Append(") Tj T*\n");
                }
                text.Append("ET");
                obj("<< /Type /Page /Parent 2 0 R /Contents " + (5 + 2 * page) + " 0 R >>");
                obj("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            Send("application/pdf", "pdf", pdf.ToString());
        }

        // The header line, then a line per bound item, over the visible columns.
        private static IEnumerable<List<string>> Lines(GridTableView view)
        {
            var columns = view.VisibleColumns();
            yield return columns.Select(c => c.UniqueName).ToList();
            foreach (var item in view.Items)
            {
                yield return columns.Select(c => item.Text(c.UniqueName)).ToList();
            }
        }

        // The PDF is all ASCII, so its char offsets are byte offsets.
        private static void Send(string contentType, string extension, string body)
        {
            var response = HttpContext.Current.Response;
            response.Clear();
            response.ContentType = contentType;
            response.AddHeader("Content-Disposition", "attachment; filename=RadGridExport." + extension);
            response.BinaryWrite(Encoding.UTF8.GetBytes(body));
            response.End();
        }
    }
}
