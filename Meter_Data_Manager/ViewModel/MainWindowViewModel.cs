/*
 * Backs the main window of a meter data tool: it searches the serial ports in the background for a
 * meter that identifies itself, reads the meter's stored history into a record list, and turns
 * that list into xlsx, PDF, preview or printed reports. ConnectDut probes ports in a loop until
 * Dut_IdentifyEvent picks a meter into dut and cancels the search, and Dut_ConnectEvent restarts
 * the search when that meter disconnects. Upload fills RecordCollection. The report commands write
 * it through ExcelSave into the Report folder under the current directory and keep the resulting
 * name in FilePath, which the path properties reuse. Status and UseTime report each step to the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GemBox.Spreadsheet;
using GLib.Device;
using Meter_Data_Manager.Util;
using Meter_Data_Manager.View;
using Microsoft.Win32.SafeHandles;
using Application = System.Windows.Application;
using DataFormats = System.Windows.DataFormats;
using FileDialog = Microsoft.Win32.FileDialog;
using MessageBox = System.Windows.MessageBox;

namespace Meter_Data_Manager.ViewModel;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The meter picked by Dut_IdentifyEvent; it stays null until a meter identifies itself.
    /// </summary>
    GLib.Device.Prod_OPM_Gen dut;
    /// <summary>
    /// The toolkit generates a public CanExcuteDut property from this field; it turns true when a
    /// meter is identified and false when that meter disconnects.
    /// </summary>
    [ObservableProperty]
    bool canExcuteDut;
    /// <summary>
    /// Set false when Upload starts and true only when it completes, so it stays false after a
    /// failed upload.
    /// </summary>
    [ObservableProperty]
    bool canExcuteFile;
    [ObservableProperty]
    string companyName;
    [ObservableProperty]
    string userName;
    [ObservableProperty]
    string note;

    /// <summary>
    /// Backs the handwritten ThresholdEnable property, which also resets Threshold.
    /// </summary>
    bool thresholdEnable;
    [ObservableProperty]
    double threshold;
    string thresholdUnit;

    /// <summary>
    /// Choices for ThresholdUnit, which is passed with Threshold to ExcelSave.
    /// </summary>
    [ObservableProperty]
    List<string> thresholdUnitSource = new() { "dBm", "dB", "mW", "μW","nW"};
    /// <summary>
    /// ProgressCount counts requested entries against TotalCount during Upload; with 3 stored
    /// entries it goes 1, 2, 3.
    /// </summary>
    [ObservableProperty]
    int progressCount;
    [ObservableProperty]
    int totalCount;
    [ObservableProperty]
    string status;
    [ObservableProperty]
    string time;
    [ObservableProperty]
    string useTime;

    /// <summary>
    /// Backs RecordCollection; Upload replaces the collection rather than clearing it.
    /// </summary>
    ObservableCollection<Record> recordCollection = new();

    public MainWindowViewModel()
    {
        // GemBox requires a license call before its spreadsheet API is used; this one selects its
        // free, limited mode.
        GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");

        // Starts the background port search; the constructor returns without waiting for a meter.
        ConnectDut();

        ThresholdUnit = "dBm";
    }

    /// <summary>
    /// Rebuilt on every pass of the search; position i holds the meter for port name i and matches
    /// idnEvents slot i.
    /// </summary>
    List<Prod_OPM_Gen> availableDuts = new();
    CancellationTokenSource dutConnCTS = new();
    /// <summary>
    /// All 30 slots start as one shared event; ConnectDut replaces slot i with a fresh one before
    /// waiting on it, so the shared instance is never waited on.
    /// </summary>
    List<AutoResetEvent> idnEvents = Enumerable.Repeat(new AutoResetEvent(false), 30).ToList();
    /// <summary>
    /// Probes each serial port in turn at 9600 baud, giving each up to 2 seconds to raise
    /// IdentifyEvent. A pass with no reply starts over with freshly listed ports and new meter
    /// objects. The loop ends when the token is cancelled or a wait succeeds.
    /// </summary>
    void ConnectDut()
    {
        // A fresh source each call, because Dut_IdentifyEvent cancels the previous one and a
        // cancelled source cannot be reset.
        dutConnCTS = new();
        Status = "Connecting";
        Task.Run(() =>
        {
            while (true)
            {
                // The token is only checked here, between passes, so cancelling does not cut short
                // a pass in progress.
                if (dutConnCTS.IsCancellationRequested) return;

                var pns = SerialPort.GetPortNames();
                availableDuts = pns.Select(pn => new Prod_OPM_Gen(new GLib.IO.SerialConnection(new GLib.IO.SerialConnectParam(pn, 9600, 0)))).ToList();

                for(int i = 0;  i < pns.Length; i++)
                {
                    availableDuts[i].IdentifyEvent += Dut_IdentifyEvent;
                    availableDuts[i].ConnectEvent += Dut_ConnectEvent;
                            
                    idnEvents[i] = new AutoResetEvent(false);
                    availableDuts[i].Connect();
                    // WaitOne returns true once Dut_IdentifyEvent sets this slot; on a timeout the
                    // next port is tried while this meter object stays subscribed.
                    if (idnEvents[i].WaitOne(2000))
                    {
                        return;
                    }
                }
            }
        },dutConnCTS.Token);
    }

    /// <summary>
    /// Selecting a meter releases the waiting search loop through its slot and cancels any further
    /// pass.
    /// </summary>
    private void Dut_IdentifyEvent(object sender, EventArgs e)
    {
        // IndexOf works on the list as it stands when the event fires; a meter of an earlier pass
        // is no longer in it, and is selected all the same.
        var index = availableDuts.IndexOf(sender as Prod_OPM_Gen);
        if (index >= 0)
            idnEvents[index].Set();
        dutConnCTS.Cancel();

        dut = sender as Prod_OPM_Gen;
        Status = "Connected";

        CanExcuteDut = true;
    }

    private void Dut_ConnectEvent(object sender, GLib.IO.ConnectEventArgs e)
    {
        var index = availableDuts.IndexOf(sender as Prod_OPM_Gen);
        // Only a disconnect of the selected meter object restarts the search. Other probed ports,
        // and meters of an earlier pass, are ignored.
        if (index >= 0 && availableDuts[index] == dut && e.IsConnect == false)
        {
            // ConnectDut sets "Connecting" first; the line below then overwrites it, so
            // "Disconnected" is shown while the new search runs.
            ConnectDut();
            Status = "Disconnected";

            CanExcuteDut = false;
        }
    }


    /// <summary>
    /// Requests the entry count, then each entry by its 1-based index, on the thread pool, and
    /// appends one Record per entry on the UI thread. An entry that comes back null or fails to
    /// parse still gets a record with fixed placeholder fields, so a completed upload holds
    /// TotalCount rows.
    /// </summary>
    [RelayCommand]
    async void Upload()
    {
        if (!dut.IsConnect()) return;

        // Assigned through the property so the view receives the new collection.
        RecordCollection = new();
        CanExcuteFile = false;
        Status = "Uploading";
        UseTime = "";

        // Marks the upload start; it is passed to ExcelSave as the report time.
        Time = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        var sw = Stopwatch.StartNew();
        try
        {
            var count = await Task.Run(() => dut.GetHistoryCount());
            // A null count ends the upload with "Upload Failed", leaving CanExcuteFile false.
            if (count != null)
            {
                TotalCount = count.Value;
                ProgressCount = 0;
                for (var i = 1; i <= TotalCount; i++)
                {
                    ProgressCount++;
                    var hisString = await Task.Run(() => dut.GetHistory(i));
                    Record record;
                    if (hisString != null)
                    {
                        try
                        {
                            // A parse failure becomes a record of zero fields instead of ending
                            // the upload.
                            record = Record.Parse(i, hisString);
                        }
                        catch
                        {
                            string[] temp = { "0", "0", "0", "0", "0" };
                            record = Record.Parse(i, temp);
                        }
                    }
                    else
                    {
                        // A null reply gets its own fixed placeholder values, distinct from the
                        // parse-failure ones.
                        string[] temp = { "9999", "-999", "-999", "1", "0" };
                        record = Record.Parse(i, temp);
                    }
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RecordCollection.Add(record);
                    });
                }
            }
            else
            {
                await Application.Current.Dispatcher.InvokeAsync(() => { Status = "Upload Failed"; });
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the device calls ends the upload with its message; records
            // already added stay in the list.
            await Application.Current.Dispatcher.InvokeAsync(() => { Status = "Error: " + ex.Message; });
            return;
        }
        sw.Stop();
        string minutesText;
        // Minutes and Seconds are time components, so 75 seconds gives "1min 15s".
        if (sw.Elapsed.Minutes > 0)
        {
            minutesText = $"{sw.Elapsed.Minutes}min ";
        }
        else
        {
            minutesText = "";
        }
        UseTime = $"{minutesText}{sw.Elapsed.Seconds}s";

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            Status = "Uploaded";
            CanExcuteFile = true;
        });
    }

    public bool ThresholdEnable
    {
        get => thresholdEnable;
        set 
        {
            SetProperty(ref thresholdEnable, value);
            if (!thresholdEnable)
                Threshold = 0;
        }
    }
    public string ThresholdUnit
    {
        get => thresholdUnit;
        set 
        {
            SetProperty(ref thresholdUnit, value);
        }
    }
    public ObservableCollection<Record> RecordCollection
    {
        get => recordCollection;
        set
        {
            SetProperty(ref recordCollection, value);
        }
    }
    public string FilePath { get; set; }
    /// <summary>
    /// Replaces every "xlsx" in the name, not only the extension.
    /// </summary>
    private string FilePathPdf => FilePath.Replace("xlsx", "pdf");

    /// <summary>
    /// FilePath is a name relative to the Report folder under the current directory; while it is
    /// null this yields the folder path itself.
    /// </summary>
    private string FullFilePath => Environment.CurrentDirectory + @"\Report\" + FilePath;
    private string FullFilePathPdf => Environment.CurrentDirectory + @"\Report\" + FilePath.Replace("xlsx", "pdf");

    /// <summary>
    /// Writes the current records as xlsx and shows the name ExcelSave returned.
    /// </summary>
    [RelayCommand]
    async void Save()
    {
        Status = "Saving";
        UseTime = "";
        FilePath = await SaveXlsx();

        Status = "Saved, Path:" + FilePath;
    }

    /// <summary>
    /// Runs ExcelSave on the thread pool with the current records and header fields and returns the
    /// name it reports.
    /// </summary>
    private Task<string> SaveXlsx()
    {
        return Task<string>.Run(() =>
        {
            var saveExcel = new ExcelSave();
            return saveExcel.SaveExcel(RecordCollection, CompanyName, UserName, Note, Time,
                ThresholdEnable, Threshold, ThresholdUnit);
        });
    }

    /// <summary>
    /// Writes an xlsx, converts it to a PDF under a name no existing PDF uses, then deletes the
    /// xlsx, leaving only the PDF.
    /// </summary>
    [RelayCommand]
    async void SavePdf()
    {
        Status = "Saving";

        var sw = Stopwatch.StartNew();
        UseTime = "";
        FilePath = await SaveXlsx();
        // Taken before the renaming loop changes FilePath, so the delete below removes the xlsx
        // that was actually written.
        string excelPath = FullFilePath;
        await Task.Run(() =>
        {
            var workbook = ExcelFile.Load(FullFilePath);
            int i = 0;
            var savedFilePath = FilePath;
            while (File.Exists(FullFilePathPdf))
            {
                // The pattern replaces an optional "_digit" suffix of the saved name before
                // ".xlsx" with "_i". For example, "report.xlsx" becomes "report_0.xlsx", then
                // "report_1.xlsx", and "report_10.xlsx", until no PDF of that name exists.
                var pattern = "(?=[\\S ]+)(_\\d)?.xlsx";
                FilePath = Regex.Replace(savedFilePath, pattern, "_" + i.ToString() + ".xlsx");
                i++;
            }
            workbook.Save(FullFilePathPdf, new PdfSaveOptions
            {
                SelectionType = SelectionType.EntireFile
            });
            File.Delete(excelPath);
        });
        // FilePathPdf now reflects the name the loop settled on.
        Status = "Saved, Path:" + FilePathPdf;

        sw.Stop();
        string minutesText;
        if (sw.Elapsed.Minutes > 0)
        {
            // Unlike Upload there is no space here, so 75 seconds gives "1min15s".
            minutesText = $"{sw.Elapsed.Minutes}min";
        }
        else
        {
            minutesText = "";
        }
        UseTime = $"{minutesText}{sw.Elapsed.Seconds}s";
    }

    /// <summary>
    /// WipeHistory runs on the UI thread, so the window does not respond until it returns.
    /// </summary>
    [RelayCommand]
    void CleanUp()
    {
        UseTime = "";
        if (!dut.IsConnect()) 
            return;

        Status = "Cleaning up";

        var sw = Stopwatch.StartNew();

        if (dut.WipeHistory())
        {
            Status = "Connected device was cleaned up";
        }
        else
        {
            Status = "Clean up Failed";
        }
        sw.Stop();
        string minutesText;
        if (sw.Elapsed.Minutes > 0)
        {
            minutesText = $"{sw.Elapsed.Minutes}min";
        }
        else
        {
            minutesText = "";
        }
        UseTime = $"{minutesText}{sw.Elapsed.Seconds}s";
    }

    [RelayCommand]
    async void Print()
    {
        UseTime = "";
        Status = "Printing";

        var printDialog = new PrintDialog();

        ExcelFile workbook = null;

        // Only an xlsx made here for the print is removed afterwards; a saved report stays.
        var isTemporary = !File.Exists(FullFilePath);
        // The xlsx is written and loaded on the thread pool while the print dialog is open;
        // workbook is assigned inside this task.
        var t = Task.Run(async () =>
        {
            if (isTemporary)
            {
                FilePath = await SaveXlsx();
            }
            workbook = ExcelFile.Load(FullFilePath);
        });

        if (printDialog.ShowDialog() != true)
        {
            // The temporary xlsx is removed when printing is cancelled, once it has been written.
            await Task.WhenAny(t);
            // WhenAny completes when t does without rethrowing its exception, so a failed write
            // still reaches the abort status.
            if (isTemporary)
                File.Delete(FullFilePath);
            Status = "Printing aborted";
            return;
        }
        
        // Awaiting t here rethrows any failure of the write or load before printing starts.
        await t;
        var xpsSaveOptions = new XpsSaveOptions
        {
            SelectionType = SelectionType.EntireFile
        };

        // The workbook is converted to an XPS document, whose paginator the dialog sends to the
        // chosen printer.
        var documentPaginator = workbook.ConvertToXpsDocument(xpsSaveOptions).GetFixedDocumentSequence().DocumentPaginator;
        printDialog.PrintDocument(documentPaginator, "Printing " + FilePath);

        // After printing, a temporary xlsx is deleted, so only Save or SavePdf leaves a file in the
        // Report folder.
        if (isTemporary)
            File.Delete(FullFilePath);
        Status = "Print Finish";
    }

    [RelayCommand]
    async void PreView()
    {
        UseTime = "";
        // Same rule as Print: only an xlsx written by this command is deleted afterwards.
        var isTemporary = !File.Exists(FullFilePath);
        if (isTemporary)
        {
            FilePath = await SaveXlsx();
        }

        // ShowDialog blocks until the preview closes, so the delete below runs only after the
        // window is gone.
        var preview = new PreviewWindow(FullFilePath);
        preview.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        preview.ShowDialog();

        // The xlsx produced for the preview is removed once the modal window closes; a saved
        // report stays.
        if (isTemporary)
            File.Delete(FullFilePath);
        Status = "Preview Finish";
    }

    [RelayCommand]
    void Help()
    {
        UseTime = "";
        // The manual is looked up in the current directory; if it is absent the command does
        // nothing.
        var path = Environment.CurrentDirectory + @"\Software User Manual.pdf";
        if (File.Exists(path))
        {
            var startInfo = new ProcessStartInfo(path);
            var process = new Process();

            process.StartInfo = startInfo;

            // Shell execution opens the PDF in the program registered for its file type instead of
            // starting it as an executable.
            process.StartInfo.UseShellExecute = true;
            process.Start();
        }
    }

    [RelayCommand]
    void Exit()
    {
        // Ends the application, closing its windows.
        Application.Current.Shutdown();
    }
}
