// Stand-in for GemBox.Spreadsheet's ExcelFile (no registry here serves the real package).
// Load reads the xlsx for real through NPOI. Save to PDF and ConvertToXpsDocument are plain
// renderers: each writes every sheet's cell text row by row, one column every ColumnWidth points,
// continuing on a new page when a page is full.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using NPOI.SS.UserModel;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace GemBox.Spreadsheet
{
    public class ExcelFile
    {
        // A4 in points (1/72 inch).
        private const double PageWidth = 595, PageHeight = 842, Margin = 40, ColumnWidth = 86, LineHeight = 16, FontSize = 9;

        // Each sheet's rows, each row its cells' text.
        private readonly List<List<string[]>> sheets = new();

        public static ExcelFile Load(string path)
        {
            var file = new ExcelFile();
            var formatter = new DataFormatter();
            using var stream = File.OpenRead(path);
            using IWorkbook workbook = WorkbookFactory.Create(stream);
            for (int s = 0; s < workbook.NumberOfSheets; s++)
            {
                ISheet sheet = workbook.GetSheetAt(s);
                var rows = new List<string[]>();
                file.sheets.Add(rows);
                for (int r = 0; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    int cells = row == null ? 0 : Math.Max(0, (int)row.LastCellNum);
                    rows.Add(Enumerable.Range(0, cells).Select(c => formatter.FormatCellValue(row!.GetCell(c))).ToArray());
                }
            }
            return file;
        }

        public void Save(string path, PdfSaveOptions options)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var page in Pages())
            {
                var pageBuilder = builder.AddPage(PageWidth, PageHeight);
                for (int r = 0; r < page.Count; r++)
                {
                    for (int c = 0; c < page[r].Length; c++)
                    {
                        // The standard fonts hold no μ and no other characters beyond Latin text.
                        string text = new string(page[r][c].Select(ch => ch == 'μ' ? 'u' : ch < 128 ? ch : '?').ToArray());
                        pageBuilder.AddText(text, FontSize, new PdfPoint(Margin + c * ColumnWidth, PageHeight - Margin - r * LineHeight), font);
                    }
                }
            }
            File.WriteAllBytes(path, builder.Build());
        }

        public XpsDocument ConvertToXpsDocument(XpsSaveOptions options)
        {
            var document = new FixedDocument();
            foreach (var page in Pages())
            {
                var fixedPage = new FixedPage { Width = PageWidth, Height = PageHeight };
                for (int r = 0; r < page.Count; r++)
                {
                    for (int c = 0; c < page[r].Length; c++)
                    {
                        var text = new TextBlock { Text = page[r][c], FontSize = FontSize * 96 / 72 };
                        FixedPage.SetLeft(text, Margin + c * ColumnWidth);
                        FixedPage.SetTop(text, Margin + r * LineHeight);
                        fixedPage.Children.Add(text);
                    }
                }
                document.Pages.Add(new PageContent { Child = fixedPage });
            }

            // An in-memory package, registered under its own URI so GetFixedDocumentSequence can read it back.
            var uri = new Uri($"pack://{Guid.NewGuid():N}.xps");
            var package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            PackageStore.AddPackage(uri, package);
            var xps = new XpsDocument(package, CompressionOption.NotCompressed, uri.AbsoluteUri);
            XpsDocument.CreateXpsDocumentWriter(xps).Write(document);
            return xps;
        }

        /// <summary>
        /// Every sheet starts a page; a sheet longer than a page goes on over the next ones.
        /// </summary>
        private IEnumerable<List<string[]>> Pages()
        {
            int perPage = (int)((PageHeight - 2 * Margin) / LineHeight);
            foreach (var rows in sheets)
            {
                int start = 0;
                do
                {
                    yield return rows.GetRange(start, Math.Min(perPage, rows.Count - start));
                    start += perPage;
                }
                while (start < rows.Count);
            }
        }
    }
}
