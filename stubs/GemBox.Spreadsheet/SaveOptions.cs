// Stand-in for GemBox.Spreadsheet's save options (no registry here serves the real package).
namespace GemBox.Spreadsheet
{
    public enum SelectionType
    {
        EntireFile
    }

    public class PdfSaveOptions
    {
        public SelectionType SelectionType { get; set; }
    }

    public class XpsSaveOptions
    {
        public SelectionType SelectionType { get; set; }
    }
}
