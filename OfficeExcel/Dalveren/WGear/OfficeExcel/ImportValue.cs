namespace Dalveren.WGear.OfficeExcel
{
    internal class ImportValue
    {
        internal const string DefaultDateFormat = "yyyy-MM-dd";
    }
}
