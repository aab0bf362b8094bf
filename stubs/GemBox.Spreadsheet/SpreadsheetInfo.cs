// Stand-in for GemBox.Spreadsheet's SpreadsheetInfo (no registry here serves the real package).
namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        /// <summary>
        /// Takes the key the app passes. The stand-in has no licence of its own: it makes and checks no key.
        /// </summary>
        public static void SetLicense(string licenseKey)
        {
        }
    }
}
