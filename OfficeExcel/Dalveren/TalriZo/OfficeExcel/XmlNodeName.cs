/*
 * Holds the string constants used to find nodes, attributes and hash keys in the XML data. The
 * node names include slash-separated relative paths, for example "vector/data/hashtable/data", as
 * well as single element names. Some constants share a value: csv_data and hashtable_data are both
 * "hashtable/data", and csv_gridView and hashtable_data_gridView are both
 * "hashtable/data/gridView".
 */
namespace Dalveren.TalriZo.OfficeExcel
{
    // XML노드 네임
    internal class XmlNodeName
    {
        /// <summary>
        /// Path constants are relative, so they resolve from whatever node the lookup starts at.
        /// </summary>
        internal const string vector_data = "vector/data";
        internal const string hashtable_data = "hashtable/data";
        internal const string hashtable_data_gridView = "hashtable/data/gridView";
        internal const string gridView = "gridView";
        internal const string header = "header";
        internal const string gBody = "gBody";
        internal const string subTotal = "subTotal";
        internal const string footer = "footer";
        internal const string row = "row";
        /// <summary>
        /// Despite the short name, this is the deepest path here, a hashtable's data under
        /// vector/data.
        /// </summary>
        internal const string data = "vector/data/hashtable/data";
        internal const string array = "array";
        /// <summary>
        /// Same value as hashtable_data, so both names find the same node.
        /// </summary>
        internal const string csv_data = "hashtable/data";
        internal const string csv_gridView = "hashtable/data/gridView";
        internal const string hashtable_data_dataList = "hashtable/data/dataList";
        internal const string columnInfo = "columnInfo";
    }

    // XML속성 네임
    internal class AttributeName
    {
        /// <summary>
        /// Attribute names that are read from element attributes rather than used as node paths.
        /// </summary>
        internal const string result = "result";
        internal const string vectorkey = "vectorkey";
        internal const string value = "value";
        internal const string hashkey = "hashkey";
        internal const string targetColumnID = "targetColumnID";
        internal const string colSpan = "colSpan";
    }

    // 해시키 네임
    internal class hashkeyName
    {
        /// <summary>
        /// Key names that share some words with the node names above but are a separate set, used
        /// as hashkey values.
        /// </summary>
        internal const string data = "data";
        internal const string footer_data = "footer_data";
        internal const string mergeCellInfo = "mergeCellInfo";
        internal const string mergeCellHeaderInfo = "mergeCellHeaderInfo";
        internal const string information = "information";
        internal const string hiddenArr = "hiddenArr";
        internal const string styleData = "styleData";
        internal const string subtotalData = "subtotalData";
    }
}
