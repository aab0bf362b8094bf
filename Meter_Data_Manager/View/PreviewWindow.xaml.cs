using System.Windows;
using GemBox.Spreadsheet;

namespace Meter_Data_Manager.View
{
    /// <summary>
    /// Shows the workbook at path through the same GemBox calls Print makes.
    /// </summary>
    public partial class PreviewWindow : Window
    {
        public PreviewWindow(string path)
        {
            InitializeComponent();
            var workbook = ExcelFile.Load(path);
            Viewer.Document = workbook.ConvertToXpsDocument(new XpsSaveOptions
            {
                SelectionType = SelectionType.EntireFile
            }).GetFixedDocumentSequence();
        }
    }
}
