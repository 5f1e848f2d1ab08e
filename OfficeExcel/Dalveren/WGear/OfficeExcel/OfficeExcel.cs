/*
 * Public entry points for Excel and CSV export and import. Each method takes JSON, XML or raw
 * bytes, may show a file dialog, and hands the work to an exporter, importer or converter. It then
 * wraps the outcome in a result object from MakeUp.MakeResult, in a dictionary with "result"/"msg"
 * keys, or in a string from Util.ComposeErrorString. Helpers report failure by returning false and
 * leaving text in the static ErrorMessage, which the caller reads right away. The two CSV
 * encodings are per instance, and DownloadBaseDir is static and shared.
 */
using System;
using System.IO;
using System.Text;

using System.Collections.Generic;

using System.Windows.Forms;

using System.Data;

using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalveren.Common;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel {
    [Serializable()]
    public class OfficeExcel {
        /// <summary>
        /// The getter returns Encoding.EncodingName, the display name, not the name the setter
        /// accepts. Setting "utf-8" reads back as "Unicode (UTF-8)". An unknown name makes
        /// GetEncoding throw, and the setter falls back to euc-kr.
        /// </summary>
        protected string CSVImportEncoding {
            get {
                return mCSVImportEncoding.EncodingName;
            }

            set {
                try {
                    mCSVImportEncoding = Encoding.GetEncoding(value);
                } catch (Exception ex) {
                    Console.Error.WriteLine(ex.Message);
                    Console.Error.WriteLine(ex.StackTrace);
                    mCSVImportEncoding = Encoding.GetEncoding("euc-kr");
                }
            }
        }

        /// <summary>
        /// Same pattern as the import property. The value set here is what ExportCSV and
        /// ExportCSVFromJson write with.
        /// </summary>
        protected string CSVExportEncoding {
            get {
                return mCSVExportEncoding.EncodingName;
            }

            set {
                try {
                    mCSVExportEncoding = Encoding.GetEncoding(value);
                } catch (Exception ex) {
                    Console.Error.WriteLine(ex.Message);
                    Console.Error.WriteLine(ex.StackTrace);
                    mCSVExportEncoding = Encoding.GetEncoding("euc-kr");
                }
            }
        }

        /// <summary>
        /// Both CSV encodings start as euc-kr. The import one decodes bytes in ImportCSV and
        /// ImportCSVFile.
        /// </summary>
        private Encoding mCSVImportEncoding = Encoding.GetEncoding("euc-kr");
        private Encoding mCSVExportEncoding = Encoding.GetEncoding("euc-kr");

        /// <summary>
        /// Static, so one SetConfig call affects every instance.
        /// </summary>
        internal static string DownloadBaseDir;
        /// <summary>
        /// Static text of the latest failure. Callers read it right after a helper returns false
        /// and copy it into the result they return.
        /// </summary>
        internal static string ErrorMessage;

        /// <summary>
        /// Reads only the "downloadpath" key and appends "\Excel", so "C:\Data" becomes
        /// "C:\Data\Excel". Other keys are ignored. A value that is not a string makes the cast
        /// throw to the caller, since there is no catch here.
        /// </summary>
        public virtual void SetConfig(System.Collections.Generic.Dictionary<string, object> configInfo) {
            if (configInfo.ContainsKey("downloadpath")) {
                DownloadBaseDir = (string)configInfo["downloadpath"] + "\\Excel";
            }
        }

        /// <summary>
        /// Parses the JSON into JsonExcelExportData and calls Initialize before any option is read.
        /// It may ask for a save path, builds the workbook, and can open it. A cancelled dialog
        /// returns code 2 with "Cancel". A failed Make returns RET_ERROR with ErrorMessage. Any
        /// exception, including malformed JSON, returns RET_ERROR with the exception message.
        /// </summary>
        public virtual object ExportFromJson(string jsonStr) {
            try {
                JsonExcelExportData importedData = JObject.Parse(jsonStr).ToObject<JsonExcelExportData>();
                importedData.Initialize();

                string file = importedData.options.fileName;
                if (importedData.options.showDialog) {
                    // file starts as options.fileName and is passed to the dialog. The chosen path
                    // is written back into options so the exporter sees the same path.
                    if (SaveFileDialog(importedData.options.dialogFilter, ref file) == false) {
                        return Dalveren.Common.MakeUp.MakeResult(2, null, DialogResult.Cancel.ToString());
                    }
                    importedData.options.fileName = file;
                }

                using (JsonExcelExporter exporter = new JsonExcelExporter()) {
                    // Make takes file by ref, and the value it leaves is the path used below for
                    // opening and for the size.
                    if (exporter.Make(importedData, ref file) == false) {
                        return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, OfficeExcel.ErrorMessage);
                    }
                }

                if (importedData.options.openFile && !String.IsNullOrEmpty(file)) {
                    Util.OpenFile(file);
                }

                // FileInfo.Length throws FileNotFoundException when the file is absent. That
                // exception lands in the catch and becomes a RET_ERROR result.
                return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_OK, new {
                    filepath = file,
                    filesize = new FileInfo(file)?.Length
                }, String.Empty);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return MakeUp.MakeResult(MakeUp.RET_ERROR, null, ex.Message);
            }
        }

        /// <summary>
        /// Unlike ExportFromJson, no dialog is shown here. The exporter decides the path itself and
        /// returns it through the out parameter, and the file is written with the instance's export
        /// encoding.
        /// </summary>
        public virtual object ExportCSVFromJson(string jsonStr) {
            try {
                JsonCSVExportData importedData = JObject.Parse(jsonStr).ToObject<JsonCSVExportData>();

                string file = null;
                using (JsonCSVExporter exporter = new JsonCSVExporter()) {
                    if (exporter.Make(importedData, mCSVExportEncoding, out file) == false) {
                        return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, OfficeExcel.ErrorMessage);
                    }
                }

                if (importedData.options.openFile && !String.IsNullOrEmpty(file)) {
                    Util.OpenFile(file);
                }

                return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_OK, new {
                    filepath = file,
                    filesize = new FileInfo(file)?.Length
                }, String.Empty);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return MakeUp.MakeResult(MakeUp.RET_ERROR, null, ex.Message);
            }
        }

        /// <summary>
        /// Returns false, which callers treat as a cancel, when the dialog yields null or an empty
        /// path. filePath is overwritten either way.
        /// </summary>
        private bool SaveFileDialog(string filter, ref string filePath) {
            filePath = Util.SaveFileDialog(filePath, filter);
            if (String.IsNullOrEmpty(filePath))
                return false;

            return true;
        }

        /// <summary>
        /// Same contract as SaveFileDialog, for picking an existing file.
        /// </summary>
        private bool OpenFileDialog(string filter, ref string filePath) {
            filePath = Util.OpenFileDialog(filePath, filter);
            if (String.IsNullOrEmpty(filePath))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the workbook's sheet names as the RET_OK payload. The same options block drives
        /// an optional open dialog, and a cancel gives code 2. If the JSON has no options, reading
        /// fileName throws and the catch returns RET_ERROR.
        /// </summary>
        public virtual object GetExcelSheetNames(string jsonStr) {
            try {
                ExcelConvertData importedData = JsonConvert.DeserializeObject<ExcelConvertData>(jsonStr);
                string file = importedData.options.fileName;
                if (importedData.options.showDialog) {
                    if (OpenFileDialog(importedData.options.dialogFilter, ref file) == false) {
                        return Dalveren.Common.MakeUp.MakeResult(2, null, DialogResult.Cancel.ToString());
                    }
                    importedData.options.fileName = file;
                }

                string[] sheetNames = ConvertExcelUtil.ReadExcelSheetNames(file);
                // A null array means reading failed. The text in ErrorMessage becomes the error
                // message.
                if (sheetNames == null) {
                    return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, OfficeExcel.ErrorMessage);
                }
                return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_OK, sheetNames, String.Empty);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, ex.Message);
            }
        }

        /// <summary>
        /// Runs SetConvertData and then TryConvert on one converter. SetConvertData has to come
        /// first because TryConvert reads the options and sheet list it stores. Either step failing
        /// returns RET_ERROR with ErrorMessage, and the converted XML string becomes the RET_OK
        /// payload.
        /// </summary>
        public virtual object ConvertExcelToXml(string jsonStr) {
            try {
                ExcelConvertData importedData = JsonConvert.DeserializeObject<ExcelConvertData>(jsonStr);
                string file = importedData.options.fileName;
                if (importedData.options.showDialog) {
                    if (OpenFileDialog(importedData.options.dialogFilter, ref file) == false) {
                        return Dalveren.Common.MakeUp.MakeResult(2, null, DialogResult.Cancel.ToString());
                    }
                    importedData.options.fileName = file;
                }

                using (ExcelToXmlConverter converter = new ExcelToXmlConverter()) {
                    if(!converter.SetConvertData(importedData)) {
                        return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, OfficeExcel.ErrorMessage);
                    }
                    
                    if (!converter.TryConvert(file, out string strData)) {
                        return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, OfficeExcel.ErrorMessage);
                    }

                    // The result is turned into a JObject so that "filesize" can be added after
                    // MakeResult has built it. The key is added only when the file exists, so no
                    // exception is thrown for a missing file here.
                    var result = JObject.FromObject(Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_OK, strData, String.Empty));
                    if (File.Exists(file)) {
                        var fileInfo = new FileInfo(file);
                        result.Add("filesize", fileInfo.Length);
                    }
                    return result;
                }
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return Dalveren.Common.MakeUp.MakeResult(MakeUp.RET_ERROR, null, ex.Message);
            }
        }

        /// <summary>
        /// Maps each key of the parsed export XML to that entry's Options and returns them as a
        /// JObject. It returns null when parsing fails. There is no catch here, so exceptions from
        /// these calls reach the caller.
        /// </summary>
        public object GetExportOptions(string xmlValue) {
            Dictionary<string, ExcelExportData> dict = null;
            if (ExportUtil.TryParseXmlValue(xmlValue, out dict)) {
                Dictionary<string, ExcelExportOptions> retDict = new Dictionary<string, ExcelExportOptions>();
                foreach (var item in dict) {
                    retDict.Add(item.Key, item.Value.Options);
                }
                return JObject.FromObject(retDict);
            }
            return null;
        }

        /// <summary>
        /// The order is Initialize, SaveFileDialog, Make. Each failure returns early with "result"
        /// false and a "msg". On success the dictionary holds filepath, filesize and result true.
        /// "result" is added last so that the catch can still add it without a duplicate-key
        /// exception from Dictionary.Add.
        /// </summary>
        public virtual object Export(string xmlValue, string options = null) {
            Dictionary<string, object> retDict = new Dictionary<string, object>();

            try {
                bool isOpenFile = false;
                string file = null;
                using (ExcelExporter exporter = new ExcelExporter()) {
                    if (exporter.Initialize(xmlValue, options) == false) {
                        OfficeExcel.ErrorMessage = "export data parsing error";

                        Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                        retDict.Add("result", false);
                        retDict.Add("msg", OfficeExcel.ErrorMessage);
                        Console.Error.WriteLine(xmlValue);
                        return retDict;
                    }

                    // file goes in null and comes back as the chosen path. A false return is
                    // reported as "cancelled".
                    if (exporter.SaveFileDialog(ref file) == false) {
                        retDict.Add("result", false);
                        retDict.Add("msg", "cancelled");
                        return retDict;
                    }

                    if (exporter.Make(ref file) == false) {
                        Console.Error.WriteLine(OfficeExcel.ErrorMessage);
                        Console.Error.WriteLine(xmlValue);
                        retDict.Add("result", false);
                        retDict.Add("msg", OfficeExcel.ErrorMessage);
                        return retDict;
                    }

                    // IsOpenFile is read while the exporter is still alive. The file is launched
                    // only after the using block has disposed it.
                    isOpenFile = exporter.IsOpenFile();
                    retDict.Add("filepath", file);
                    retDict.Add("filesize", new FileInfo(file)?.Length);
                }
                if (isOpenFile && !String.IsNullOrEmpty(file)) {
                    Util.OpenFile(file);
                }
                retDict.Add("result", true);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                retDict.Add("result", false);
                retDict.Add("msg", ex.Message);
            }

            return retDict;
        }

        /// <summary>
        /// Returns true only when the options JSON holds the no-dialog key with a false value. The
        /// caller then imports from the path key instead of from passed bytes. For example,
        /// NoDialog false with Path "a.xlsx" gives true and "a.xlsx". A missing no-dialog key
        /// leaves noDialog true, so the result is false. A missing path key gives null. Invalid
        /// JSON or a non-boolean flag throws, and Import and ImportCSV catch that.
        /// </summary>
        public bool TryGetFilePathWithImportOptions(string options, out string filePath) {
            bool noDialog = true;
            var jobj = JObject.Parse(options);
            JToken value = null;
            if (jobj.TryGetValue(Constants.ExcelImport_NoDialog, out value) == true && value != null) {
                noDialog = value.ToObject<bool>();
            }
            if (jobj.TryGetValue(Constants.ExcelImport_Path, out value) == true) {
                filePath = value != null ? value.ToString() : null;
            } else {
                filePath = null;
            }
            return !noDialog;
        }

        /// <summary>
        /// Produces grid XML from an Excel file path or from in-memory bytes. Success and failure
        /// both return a string, the failure one built by Util.ComposeErrorString. The importer
        /// steps run in a fixed order: grid style, then options, then data. Null options throws on
        /// Replace and comes back as an error string.
        /// </summary>
        public virtual string Import(string options, string gridStyle, byte[] excelData) {
            string errorString = null;

            string xmlData = String.Empty;
            try {
                Console.WriteLine("Import-options : {0}", options.Replace(Environment.NewLine, ""));
                string filePath;
                if (TryGetFilePathWithImportOptions(options, out filePath)) {
                    return ImportFile(options, gridStyle, filePath);
                } else {
                    // This check applies only on the byte path. The file path branch does its own
                    // checks in ImportFile.
                    if (excelData == null || excelData.Length == 0) {
                        errorString = "[import] no excel data exists";

                        Console.Error.WriteLine(errorString);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    using (ExcelImporter importer = new ExcelImporter()) {
                        if (importer.MakeGridViewXml(gridStyle) == false) {
                            errorString = "[import] invalid grid style strings";
                            Console.Error.WriteLine(errorString);
                            Console.WriteLine(gridStyle);
                            return Util.ComposeErrorString(errorString, true);
                        }

                        if (importer.TrySetOption(options) == false) {
                            errorString = "[import] invalid import options";
                            Console.Error.WriteLine(errorString);
                            Console.WriteLine(options);
                            return Util.ComposeErrorString(errorString, true);
                        }

                        if (importer.LoadData(excelData, out xmlData) == false) {
                            errorString = "[import] error occurred while generating xml data";
                            Console.Error.WriteLine(errorString);
                            Console.WriteLine(options);
                            Console.WriteLine(gridStyle);
                            return Util.ComposeErrorString(errorString, true);
                        }
                    }

                    return xmlData;
                }
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return Util.ComposeErrorString(ex.Message, true);
            }
        }

        /// <summary>
        /// Same three importer steps as the byte path of Import, but loads from disk. A null or
        /// empty path and a path that does not exist both give the same "no excel data exists"
        /// error.
        /// </summary>
        public string ImportFile(string options, string gridStyle, string filePath) {
            string errorString = null;

            try {
                Console.WriteLine("Import-options : {0}", options.Replace(Environment.NewLine, ""));
                string xmlData = String.Empty;

                if (string.IsNullOrEmpty(filePath) == true) {
                    errorString = "[import] no excel data exists";
                    return Util.ComposeErrorString(errorString, true);
                } else if (File.Exists(filePath) == false) {
                    errorString = "[import] no excel data exists";
                    return Util.ComposeErrorString(errorString, true);
                }

                using (ExcelImporter importer = new ExcelImporter()) {
                    if (importer.MakeGridViewXml(gridStyle) == false) {
                        errorString = "[import] invalid grid style strings";
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(gridStyle);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    if (importer.TrySetOption(options) == false) {
                        errorString = "[import] invalid import options";
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(options);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    if (importer.LoadFile(filePath, out xmlData) == false) {
                        errorString = "[import] error occurred while generating xml data";
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(options);
                        Console.WriteLine(gridStyle);
                        return Util.ComposeErrorString(errorString, true);
                    }
                }

                return xmlData;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return Util.ComposeErrorString(ex.Message, true);
            }
        }

        /// <summary>
        /// Runs MakeXmlInfo, SaveFileDialog, Make and Save in that order, then reports filepath and
        /// filesize. "result" is added last so the catch can add it without a duplicate key.
        /// </summary>
        public virtual object ExportCSV(string xmlValue, string options = null) {
            Dictionary<string, object> retDict = new Dictionary<string, object>();

            try {
                bool isOpenFile = false;
                string file = null;
                using (CSVExporter csvExporter = new CSVExporter()) {
                    string errorString = null;
                    if (csvExporter.MakeXmlInfo(xmlValue) == false) {
                        errorString = "[exportCSV] invalid xml format";
                        retDict.Add("result", false);
                        retDict.Add("msg", errorString);
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(xmlValue);
                        return retDict;
                    }

                    if (csvExporter.SaveFileDialog(ref file) == false) {
                        retDict.Add("result", false);
                        retDict.Add("msg", "cancelled");
                        return retDict;
                    }

                    if (csvExporter.Make() == false) {
                        errorString = "[exportCSV] error occurred while generating excel file";
                        retDict.Add("result", false);
                        retDict.Add("msg", errorString);
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(xmlValue);
                        return retDict;
                    }

                    // Save writes with the instance's export encoding. file is passed by ref, so
                    // the path reported below is the one Save leaves.
                    csvExporter.Save(ref file, mCSVExportEncoding);

                    isOpenFile = csvExporter.IsOpenFile();
                    retDict.Add("filepath", file);
                    retDict.Add("filesize", new FileInfo(file)?.Length);
                }
                if (isOpenFile && !String.IsNullOrEmpty(file)) {
                    Util.OpenFile(file);
                }
                retDict.Add("result", true);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                retDict.Add("result", false);
                retDict.Add("msg", ex.Message);
            }

            return retDict;
        }

        /// <summary>
        /// CSV counterpart of Import, with the same path-or-bytes choice. The bytes are decoded
        /// with the instance's import encoding.
        /// </summary>
        public virtual string ImportCSV(string options, string gridStyle, byte[] csvData) {
            try {
                string errorString = null;

                string xmlData = String.Empty;
                string filePath;
                if (TryGetFilePathWithImportOptions(options, out filePath)) {
                    return ImportCSVFile(options, gridStyle, filePath);
                } else {
                    if (csvData == null || csvData.Length == 0) {
                        errorString = "[importCSV] no CSV data exist";

                        Console.Error.WriteLine(errorString);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    using (CSVImporter importer = new CSVImporter()) {
                        if (importer.MakeGridViewXml(gridStyle) == false) {
                            errorString = "[importCSV] invalid grid style strings";
                            Console.Error.WriteLine(errorString);
                            Console.WriteLine(gridStyle);
                            return Util.ComposeErrorString(errorString, true);
                        }

                        if (importer.TrySetOption(options) == false) {
                            errorString = "[importCSV] invalid import options";
                            Console.Error.WriteLine(errorString);
                            Console.WriteLine(options);
                            return Util.ComposeErrorString(errorString, true);
                        }

                        xmlData = importer.GetData(csvData, mCSVImportEncoding);
                        // IsNullOrEmpty(...) != false is true for null or empty XML, and either
                        // counts as a failed conversion.
                        if (String.IsNullOrEmpty(xmlData) != false) {
                            errorString = "[importCSV] error occurred while generating xml data";
                            Console.WriteLine(options);
                            Console.WriteLine(gridStyle);
                            return Util.ComposeErrorString(errorString, true);
                        }
                    }

                    return xmlData;
                }
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return Util.ComposeErrorString(ex.Message, true);
            }
        }


        /// <summary>
        /// Reads the whole file with File.ReadAllBytes and decodes it with the import encoding. A
        /// missing file is caught earlier with the "no CSV data exists" error, and a read failure
        /// becomes an error string through the catch.
        /// </summary>
        public string ImportCSVFile(string options, string gridStyle, string filePath) {

            try {
                string errorString = null;

                string xmlData = String.Empty;
                
                if (string.IsNullOrEmpty(filePath) == true) {
                    errorString = "[importCSV] no CSV data exists";
                    return Util.ComposeErrorString(errorString, true);
                } else if (File.Exists(filePath) == false) {
                    errorString = "[importCSV] no CSV data exists";
                    return Util.ComposeErrorString(errorString, true);
                }

                using (CSVImporter importer = new CSVImporter()) {
                    if (importer.MakeGridViewXml(gridStyle) == false) {
                        errorString = "[importCSV] invalid grid style strings";
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(gridStyle);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    if (importer.TrySetOption(options) == false) {
                        errorString = "[importCSV] invalid import options";
                        Console.Error.WriteLine(errorString);
                        Console.WriteLine(options);
                        return Util.ComposeErrorString(errorString, true);
                    }

                    xmlData = importer.GetData(File.ReadAllBytes(filePath), mCSVImportEncoding);
                    if (String.IsNullOrEmpty(xmlData) != false) {
                        errorString = "[importCSV] error occurred while generating xml data";
                        Console.WriteLine(options);
                        Console.WriteLine(gridStyle);
                        return Util.ComposeErrorString(errorString, true);
                    }
                }

                return xmlData;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                return Util.ComposeErrorString(ex.Message, true);
            }
        }

        /// <summary>
        /// Gives derived classes the same error-string form that the import methods return.
        /// </summary>
        protected string ComposeErrorString(string msg) {
            return Util.ComposeErrorString(msg, true);
        }
    }
}
