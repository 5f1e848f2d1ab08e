// Stand-in for Microsoft.Office.Interop.Excel (COM Excel, a host program that is not rebuilt): only the members that InteropExcel calls; nothing implements them here.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool Visible { get; set; }
        bool DisplayAlerts { get; set; }
        string Version { get; }
        string Path { get; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    public interface Workbooks
    {
        Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null);
    }

    public interface Workbook
    {
        object Password { get; set; }
        void Save();
        void Close(object SaveChanges = null);
    }
}
