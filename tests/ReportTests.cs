/*
 * Writes Excel reports through ExcelSave into a fresh temporary working folder and reads them back
 * with NPOI. The read-back checks the title, header block, column headings and one formatted row
 * per record. The tests also cover per-row threshold judging, file naming that never overwrites,
 * and Record.Parse turning a meter's history fields into a record. Each test owns its folder: the
 * constructor switches the working directory, and Dispose restores it and deletes everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Meter_Data_Manager.Util;
using NPOI.XSSF.UserModel;
using Xunit;
using Record = Meter_Data_Manager.ViewModel.Record;

public class ReportTests : IDisposable
{
    private readonly string oldDirectory = Environment.CurrentDirectory;
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public ReportTests()
    {
        // On Linux the app's "\Report\" is part of a file name next to the working folder.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = oldDirectory;
        Directory.Delete(root, true);
    }

    private static List<string[]> ReadBack(string fileName)
    {
        // The path is built with backslashes, matching the report folder name the app uses, so the
        // same file is found on any platform.
        using var stream = File.OpenRead(Environment.CurrentDirectory + "\\Report\\" + fileName);
        var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
        return Enumerable.Range(0, sheet.LastRowNum + 1)
            .Select(r => sheet.GetRow(r)?.Cells.Select(c => c.StringCellValue).ToArray() ?? Array.Empty<string>())
            .ToList();
    }

    private static string Save(IEnumerable<Record> records, bool thresholdEnable, double threshold, string unit) =>
        new ExcelSave().SaveExcel(records, "ACME", "Li", "line A", "2026-12-14 09:30:05", thresholdEnable, threshold, unit);

    [Fact]
    public void SaveExcelWritesTheReport()
    {
        var records = new[]
        {
            new Record(1, 1310, -10.5, "dBm", -3.2, 0),
            new Record(2, 0, 0, "dBm", 0, 0),
            new Record(3, 1550, -30.25, "dBm", -3.2, 270),
        };

        string fileName = Save(records, true, -20, "dBm");

        // Colons in the time become underscores in the file name.
        Assert.Equal("2026-12-14 09_30_05.xlsx", fileName);
        var rows = ReadBack(fileName);
        Assert.Equal("Meter Data Report", rows[0][0]);
        Assert.Equal(new[] { "Company Name:", "ACME", "Report Time:", "2026-12-14 09_30_05" }, rows[1]);
        Assert.Equal(new[] { "User Name:", "Li", "Threshold", "-20dBm" }, rows[2]);
        Assert.Equal(new[] { "Note:", "line A" }, rows[3]);
        Assert.Equal(new[] { "No.", "Wavelength", "Power", "Ref.", "Frequency", "Result" }, rows[5]);
        Assert.Equal(new[] { "1", "1310nm", "-10.50dBm", "-3.2dBm", "CW", "PASS" }, rows[6]);
        // A record with zero wavelength is printed as dashes in every column after its number.
        Assert.Equal(new[] { "2", "-", "-", "-", "-", "-" }, rows[7]);
        // Frequency 0 prints as CW and 270 as 270Hz; -30.25 dBm is below the -20 dBm threshold, so
        // the row fails.
        Assert.Equal(new[] { "3", "1550nm", "-30.25dBm", "-3.2dBm", "270Hz", "FAIL" }, rows[8]);
        // Row 4 is left empty between the header block and the column headings.
        Assert.Equal(9, rows.Count);
    }

    [Fact]
    public void ThresholdIsJudgedPerRowOnlyWhenOn()
    {
        var records = new[]
        {
            // A 3 dB threshold over the row's reference: -9 dBm for the first row, -11 dBm for the second.
            new Record(1, 1310, -10, "dBm", -12, 0),
            new Record(2, 1310, -10, "dBm", -14, 0),
            new Record(3, 1310, 5, "μW", -14, 0),
            new Record(4, 1310, 99, "W", -14, 0),
        };

        var rows = ReadBack(Save(records, true, 3, "dB"));
        // Rows in μW or W fail against a dB threshold whatever their value.
        Assert.Equal(new[] { "FAIL", "PASS", "FAIL", "FAIL" }, rows.Skip(6).Select(r => r[5]));

        rows = ReadBack(Save(records, false, 3, "dB"));
        // With the threshold off, the Result column and the threshold header cells are left out.
        Assert.Equal(5, rows[5].Length);
        Assert.All(rows.Skip(6), r => Assert.Equal(5, r.Length));
        Assert.Equal(new[] { "User Name:", "Li" }, rows[2]);
    }

    [Fact]
    public void FileNamesNeverOverwrite()
    {
        // With no records, the name is empty and no Report folder is created.
        Assert.Equal("", Save(Array.Empty<Record>(), false, 0, "dBm"));
        Assert.False(Directory.Exists(Environment.CurrentDirectory + "\\Report"));

        var records = new[] { new Record(1, 1310, -10, "dBm", 0, 0) };
        Assert.Equal("2026-12-14 09_30_05.xlsx", Save(records, false, 0, "dBm"));
        // An existing name gets _0, then _1, and so on.
        Assert.Equal("2026-12-14 09_30_05_0.xlsx", Save(records, false, 0, "dBm"));
        Assert.Equal("2026-12-14 09_30_05_1.xlsx", Save(records, false, 0, "dBm"));
    }

    [Theory]
    [InlineData("1310nm", "0.0005", "0", 500, "nW")]
    [InlineData("1310", "0.5", "0", 500, "μW")]
    [InlineData("1310", "2", "0", 2, "mW")]
    [InlineData("1550nm", "-3.5", "1", -3.5, "dB")]
    [InlineData("1550nm", "-12.25", "2", -12.25, "dBm")]
    [InlineData("1550nm", "-12.25", "7", -12.25, "dBm")]
    public void RecordParseReadsTheMeterFields(string wavelength, string power, string unitCode, double expectedPower, string expectedUnit)
    {
        // The fields are wavelength, power, reference, unit code and frequency.
        var record = Record.Parse(4, new[] { wavelength, power, "-3.20", unitCode, "1000" });

        // The nm suffix on the wavelength is optional.
        Assert.Equal(int.Parse(wavelength.Replace("nm", "")), record.Wavelength);
        // Unit code 0 scales a mW value to a readable linear unit: 0.0005 mW is 500 nW, 0.5 mW is
        // 500 μW, and 2 mW stays mW. Code 1 is dB, code 2 is dBm, and code 7 also gives dBm.
        Assert.Equal(expectedPower, record.Power, 9);
        Assert.Equal(expectedUnit, record.PowerUnit);
        Assert.Equal(-3.2, record.RefPower);
        Assert.Equal(1000, record.Frequency);
        Assert.Equal(4, record.Id);
    }

    [Fact]
    public void RecordParseRejectsABadField()
    {
        // A letter O in the power gives FormatException; too few fields give
        // ArgumentOutOfRangeException.
        Assert.Throws<FormatException>(() => Record.Parse(1, new[] { "1310nm", "-1O.5", "0", "2", "0" }));
        Assert.Throws<ArgumentOutOfRangeException>(() => Record.Parse(1, new[] { "1310nm", "-10.5" }));
    }
}
