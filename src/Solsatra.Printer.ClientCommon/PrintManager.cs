/*
 * Prints JSON data through System.Drawing's PrintDocument, one page per row. The constructor takes
 * the layout items from the format and turns the data into rows: an array's elements, or the
 * single object as one row. It also subscribes PrintPage. Print resets the page counter and starts
 * the document, which raises PrintPage once per page for as long as HasMorePages stays true. For
 * each item, {Field} placeholders in Text are replaced from the current row, and the text is drawn
 * at X, Y.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Solsatra.Printer.ClientCommon
{
    /// <summary>
    /// 按打印格式把数据打印到指定打印机，数据为数组时每行一页。
    /// 格式：{"Items":[{"Text":"姓名：{Name}","X":50,"Y":80,"Size":12}]}，{字段}换成数据的值
    /// </summary>
    public class PrintManager : IDisposable
    {
        private readonly PrintDocument _document = new PrintDocument();
        private readonly JToken _items;
        private readonly JToken[] _rows;
        private int _page;

        public PrintManager(JObject format, string printName, JContainer data, string printerName)
        {
            _items = format["Items"];
            _rows = data is JArray ? data.ToArray() : new JToken[] { data };
            _document.DocumentName = printName;
            _document.PrinterSettings.PrinterName = printerName;
            _document.PrintPage += PrintPage;
        }

        public void Print()
        {
            // Resetting here lets the same instance print again from the first row.
            _page = 0;
            _document.Print();
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            var row = _rows[_page++];
            foreach (var item in _items)
            {
                // With row {"Name":"Li"}, "姓名：{Name}" becomes "姓名：Li". A field the row lacks gives
                // null, so the placeholder is left as written, e.g. "{Dept}".
                var text = Regex.Replace((string)item["Text"], @"\{(\w+)\}", m => (string)row[m.Groups[1].Value] ?? m.Value);
                // An item without Size uses 12 points. A new font is made and disposed for each
                // item.
                using (var font = new Font(FontFamily.GenericSansSerif, (float?)item["Size"] ?? 12f))
                {
                    // Coordinates are in the print Graphics' default unit, which is hundredths of
                    // an inch.
                    e.Graphics.DrawString(text, font, Brushes.Black, (float)item["X"], (float)item["Y"]);
                }
            }
            // With 2 rows, the first call leaves _page at 1 (1 < 2, so another page follows) and
            // the second leaves it at 2, which ends the job.
            e.HasMorePages = _page < _rows.Length;
        }

        public void Dispose()
        {
            _document.Dispose();
        }
    }
}
