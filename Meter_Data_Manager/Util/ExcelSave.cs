/*
 * Builds a one-sheet .xlsx meter report with NPOI and writes it to a Report folder under the
 * current directory. SaveExcel is the only public entry point. It copies the header values into
 * instance properties, creates the workbook, lays out the title and header block through NewSheet,
 * appends one row per record, and then calls WriteToFile, which picks a file name not yet on disk.
 * The workbook and sheet live in static fields shared by every instance, so InitializeWorkbook
 * must run before NewSheet, CreatCell or any style helper. When a threshold is enabled, each
 * measured power and the threshold are converted to nanowatts and compared to mark the row PASS or
 * FAIL.
 */
using Meter_Data_Manager;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.Model;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Meter_Data_Manager.Util
{
    public class ExcelSave
    {
        /// <summary>
        /// Each SaveExcel call replaces this workbook, and every style helper creates its style and
        /// font inside it.
        /// </summary>
        private static XSSFWorkbook xssfworkbook;
        /// <summary>
        /// Null until NewSheet runs; CreatCell and the record loop in SaveExcel both write through
        /// it.
        /// </summary>
        private static ISheet? sheet1;
        private string CompanyName { get; set; }
        private string UserName { get; set; }
        private string Note { get; set; }
        /// <summary>
        /// Holds the report time with colons already replaced by underscores; it names both the
        /// sheet and the saved file.
        /// </summary>
        private string CreateTime { get; set; }
        /// <summary>
        /// Threshold value and unit as passed to SaveExcel; CheckPower converts them with the same
        /// rules as each reading.
        /// </summary>
        private double Threshold { get; set; }
        private string ThresholdUnit { get; set; }

        /// <summary>
        /// Converts a reading to nanowatts so values in different units can be compared. A dBm
        /// value is 10^(power/10) mW. A dB value is relative to refPower in dBm, so the two are
        /// added first. For example, -10 dBm gives 10^-1 mW = 0.1 mW = 100000 nW. An unrecognised
        /// unit leaves the result NaN.
        /// </summary>
        private double Convert2AbsolutePower(double power, double refPower, string unit)
        {
            double result = double.NaN;

            switch (unit)
            {
                case "dBm":
                    result = (Math.Pow(10, power / 10d)) * Math.Pow(10, 6);
                    break;

                case "dB":
                    // For example, -3 dB over a 0 dBm reference gives 10^-0.3 mW, about 0.501 mW
                    // or 501187 nW.
                    result = (Math.Pow(10, (power + refPower) / 10d)) * Math.Pow(10, 6);
                    break;

                case "mW":
                    result = power * Math.Pow(10, 6);
                    break;

                case "μW":
                    result = power * Math.Pow(10, 3);
                    break;

                case "nW":
                    result = power;
                    break;

                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// The threshold is converted with the record's own reference power, which changes the
        /// result only when ThresholdUnit is dB.
        /// </summary>
        private string CheckPower(double power, double refpower, string unit)
        {
            var r = Convert2AbsolutePower(Threshold, refpower, ThresholdUnit);
            var p = Convert2AbsolutePower(power, refpower, unit);

            // The negated >= makes a NaN on either side, from an unknown unit, yield FAIL, while a
            // reading exactly equal to the threshold passes. For example, a -10 dBm threshold
            // (100000 nW) against a 50 μW reading (50000 nW) fails.
            if (!(p >= r))
            {
                return "FAIL";
            }

            return "PASS";
        }

        /// <summary>
        /// Returns the saved file name, not the full path. When there are no records, it returns an
        /// empty string and writes nothing.
        /// </summary>
        public string SaveExcel(
            IEnumerable<ViewModel.Record> records,
            string companyName,
            string userName,
            string note,
            string createTime,
            bool thresholdEnable,
            double threshold,
            string thresholdUnit
            )
        {
            if (!records.Any())
            {
                return String.Empty;
            }

            CompanyName = companyName;
            UserName = userName;
            Note = note;
            // Colons are not allowed in Excel sheet names or Windows file names, and CreateTime
            // becomes both.
            CreateTime = createTime.Replace(":", "_");
            Threshold = threshold;
            ThresholdUnit = thresholdUnit;

            // Copied into a list so the loop below can read records by index.
            var listdata = new List<ViewModel.Record>(records);

            // Must come first: NewSheet and every style helper read the static workbook this
            // creates.
            InitializeWorkbook();
            NewSheet(thresholdEnable);

            // i is recomputed from the sheet on each pass, so the first record lands on row 6,
            // just below the heading row 5, and each later record on the next row. records.Count()
            // enumerates the source again on every check.
            for (int i, j = 0; j < records.Count(); j++)
            {
                i = sheet1.LastRowNum + 1;
                // A zero wavelength marks a record with no reading. It gets dashes in all six
                // columns, including Result even when no threshold is set.
                if (listdata[j].Wavelength == 0)
                {
                    CreatCell(i, 0, getCellStyle_Item(), listdata[j].Id.ToString());
                    CreatCell(i, 1, getCellStyle_Item(), "-");
                    CreatCell(i, 2, getCellStyle_Item(), "-");
                    CreatCell(i, 3, getCellStyle_Item(), "-");
                    CreatCell(i, 4, getCellStyle_Item(), "-");
                    CreatCell(i, 5, getCellStyle_Item(), "-");
                }
                else
                {
                    CreatCell(i, 0, getCellStyle_Item(), listdata[j].Id.ToString());
                    CreatCell(i, 1, getCellStyle_Item(), $"{listdata[j].Wavelength}nm");
                    // Power is shown with two decimals followed by the unit that Record.Parse
                    // chose, for example 250.00μW.
                    CreatCell(i, 2, getCellStyle_Item(), $"{listdata[j].Power:f2}{listdata[j].PowerUnit}");
                    CreatCell(i, 3, getCellStyle_Item(), $"{listdata[j].RefPower}dBm");
                    // A frequency of zero is shown as CW; any other value is shown in Hz.
                    var bw = listdata[j].Frequency == 0 ? "CW" : $"{listdata[j].Frequency}Hz";
                    CreatCell(i, 4, getCellStyle_Item(), bw);
                    if (thresholdEnable)
                    {
                        CreatCell(i, 5, getCellStyle_Item(), CheckPower(listdata[j].Power, listdata[j].RefPower, listdata[j].PowerUnit));
                    }
                }
            }

            return WriteToFile();
        }

        private void InitializeWorkbook()
        {
            xssfworkbook = new XSSFWorkbook();
        }

        /// <summary>
        /// Lays out rows 0 to 5. Row 0 holds a title merged across columns 0 to 5. Rows 1 and 2
        /// hold label and value pairs for company, user and report time. Row 3 holds a note merged
        /// across columns 1 to 5, row 4 stays empty, and row 5 holds the column headings. The
        /// Threshold pair and the Result heading appear only when thresholdEnable is set.
        /// </summary>
        private void NewSheet(bool thresholdEnable)
        {
            // Column widths are in 1/256 of a character, so 3600 is about 14 characters; the
            // default width is in whole characters. Row heights are in twips, so 420 is 21 pt.
            sheet1 = xssfworkbook.CreateSheet(CreateTime);
            sheet1.DefaultRowHeight = 420;
            // Integer division: 4700 / 256 is 18 characters.
            sheet1.DefaultColumnWidth = 4700 / 256;
            sheet1.SetColumnWidth(0, 3600);
            sheet1.SetColumnWidth(1, 3600);
            sheet1.SetColumnWidth(2, 3600);
            sheet1.SetColumnWidth(3, 3600);
            sheet1.SetColumnWidth(4, 3600);
            sheet1.SetColumnWidth(5, 3600);

            // 第一行  大标题行
            IRow row = sheet1.CreateRow(0);
            row.Height = 480;
            var titleStyle = xssfworkbook.CreateCellStyle();
            titleStyle.Alignment = HorizontalAlignment.Center;
            titleStyle.VerticalAlignment = VerticalAlignment.Center;
            var titleFont = xssfworkbook.CreateFont();
            titleFont.FontName = "Cambria";
            titleFont.IsBold = true;
            titleFont.FontHeightInPoints = 14;
            titleStyle.SetFont(titleFont);

            // All six cells are created so the merged title row has a cell under every column;
            // only cell 0 gets the text and style.
            for (int i = 0; i < 6; i++)
            {
                row.CreateCell(i);
            }

            //NPOI合并单元格  
            sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 0, 0, 5));
            row.GetCell(0).SetCellValue("Meter Data Report");
            row.GetCell(0).CellStyle = titleStyle;

            // Each value cell is merged with the cell to its right so longer text has room; the
            // Note value spans columns 1 to 5.
            CreatCell(1, 0, getCellStyle_Item(), "Company Name:");
            CreatCell(1, 1, getCellStyle_Info(), CompanyName);
            sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 1, 2));

            CreatCell(2, 0, getCellStyle_Item(), "User Name:");
            CreatCell(2, 1, getCellStyle_Info(), UserName);
            sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(2, 2, 1, 2));

            CreatCell(3, 0, getCellStyle_Item(), "Note:");
            CreatCell(3, 1, getCellStyle_Info(), Note);
            sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(3, 3, 1, 5));

            CreatCell(1, 3, getCellStyle_Item(), "Report Time:");
            CreatCell(1, 4, getCellStyle_Info(), CreateTime);
            sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(1, 1, 4, 5));

            CreatCell(5, 0, getCellStyle_Section(), "No.");
            CreatCell(5, 1, getCellStyle_Section(), "Wavelength");
            CreatCell(5, 2, getCellStyle_Section(), "Power");
            CreatCell(5, 3, getCellStyle_Section(), "Ref.");
            CreatCell(5, 4, getCellStyle_Section(), "Frequency");

            
            if (thresholdEnable)
            {
                CreatCell(2, 3, getCellStyle_Item(), "Threshold");
                CreatCell(2, 4, getCellStyle_Info(), $"{Threshold}{ThresholdUnit}");
                sheet1.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(2, 2, 4, 5));
                CreatCell(5, 5, getCellStyle_Section(), "Result");
            }
        }

        /// <summary>
        /// Writes a string into the static sheet at the given row and column. It creates the row
        /// with the same 420-twip height as the sheet default, and the cell, if they don't exist
        /// yet, and it overwrites any value and style already there. Every value is stored as text,
        /// numbers included.
        /// </summary>
        private static void CreatCell(
            int row,
            int column,
            XSSFCellStyle cellStyle,
            string value
            )
        {
            IRow irow = sheet1.GetRow(row);
            if (irow == null)
            {
                sheet1.CreateRow(row);
                irow = sheet1.GetRow(row);
                irow.Height = 420;
            }

            if (irow.GetCell(column) == null)
            {
                irow.CreateCell(column);
            }

            irow.GetCell(column).CellStyle = cellStyle;
            irow.GetCell(column).SetCellValue(value);
        }

        /// <summary>
        /// Bold, centred 10 pt Cambria, used for the column headings. Each call adds a new style
        /// and font to the workbook, so every cell that uses a helper gets its own copy.
        /// </summary>
        private static XSSFCellStyle getCellStyle_Section()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            unitFont1.FontName = "Cambria";
            unitFont1.IsBold = true;
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.None;
            cellStyle.BorderLeft = BorderStyle.None;
            cellStyle.BorderRight = BorderStyle.None;
            cellStyle.BorderTop = BorderStyle.None;
            return cellStyle;

        }

        /// <summary>
        /// Left-aligned plain Cambria, used for the values beside the header labels.
        /// </summary>
        private static XSSFCellStyle getCellStyle_Info()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Left;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            unitFont1.FontName = "Cambria";
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.None;
            cellStyle.BorderLeft = BorderStyle.None;
            cellStyle.BorderRight = BorderStyle.None;
            cellStyle.BorderTop = BorderStyle.None;
            return cellStyle;

        }

        /// <summary>
        /// Centred plain Cambria, used for the header labels and every data cell.
        /// </summary>
        private static XSSFCellStyle getCellStyle_Item()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            unitFont1.FontName = "Cambria";
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.None;
            cellStyle.BorderLeft = BorderStyle.None;
            cellStyle.BorderRight = BorderStyle.None;
            cellStyle.BorderTop = BorderStyle.None;
            return cellStyle;
        }

        private static XSSFCellStyle getCellStyle_Head()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;

            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.Thin;
            cellStyle.BorderLeft = BorderStyle.Thin;
            cellStyle.BorderRight = BorderStyle.Thin;
            cellStyle.BorderTop = BorderStyle.Thin; return cellStyle;

        }
        private static XSSFCellStyle getCellStyle_Result()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.Medium;
            cellStyle.BorderLeft = BorderStyle.Medium;
            cellStyle.BorderRight = BorderStyle.Medium;
            cellStyle.BorderTop = BorderStyle.Medium; return cellStyle;

        }
        private static XSSFCellStyle getCellStyle_Result_Left()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.Medium;
            cellStyle.BorderLeft = BorderStyle.Thin;
            cellStyle.BorderRight = BorderStyle.Medium;
            cellStyle.BorderTop = BorderStyle.Medium;
            return cellStyle;

        }
        private static XSSFCellStyle getCellStyle_Result_Botton()
        {
            XSSFCellStyle cellStyle = (XSSFCellStyle)xssfworkbook.CreateCellStyle();
            cellStyle.VerticalAlignment = VerticalAlignment.Center;
            cellStyle.Alignment = HorizontalAlignment.Center;
            IFont unitFont1 = xssfworkbook.CreateFont();
            unitFont1.FontHeightInPoints = 10;
            cellStyle.SetFont(unitFont1);
            cellStyle.BorderBottom = BorderStyle.Thin;
            cellStyle.BorderLeft = BorderStyle.Medium;
            cellStyle.BorderRight = BorderStyle.Medium;
            cellStyle.BorderTop = BorderStyle.Medium;
            return cellStyle;
        }

        /// <summary>
        /// Saves the workbook under the process's current directory, creating the Report folder if
        /// needed, and returns only the chosen file name.
        /// </summary>
        private string WriteToFile()
        {
            //创建文件
            string fileName = CreateTime + ".xlsx";
            string fileDir = Environment.CurrentDirectory + "\\Report";
            string filePath = fileDir + "\\" + fileName;
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }
            // i counts up from 0, and the loop stops at the first candidate name that is not on
            // disk.
            int i = 0;
            while (File.Exists(filePath))
            {
                // Replaces an existing _digit suffix of the first name before .xlsx, or appends one.
                // For example, t.xlsx becomes t_0.xlsx, and then t_1.xlsx, and t_10.xlsx, if those
                // names are also taken.
                string pattern = @"(?=[\S ]+)(_\d)?.xlsx";
                fileName = Regex.Replace(CreateTime + ".xlsx", pattern, "_" + i.ToString() + ".xlsx");
                filePath = fileDir + "\\" + fileName;
                i++;
            }

            // FileMode.Create would overwrite a file, but by this point the loop has already moved
            // to a name that does not exist.
            FileStream fs = new FileStream(filePath, FileMode.Create);
            xssfworkbook.Write(fs);
            fs.Close();

            return fileName;
        }
    }
}
