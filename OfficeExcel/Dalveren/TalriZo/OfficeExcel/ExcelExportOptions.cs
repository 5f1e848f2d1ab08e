using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using StringDecryptor = OfficeExcel.StringDecryptor;
using Dalveren.WGear.OfficeExcel;

/// <summary>
/// @file   ExcelExportOptions.cs
/// @date   2020-01-21
/// @brief  openapi에서 exportGrid() 호출 시 옵션으로 입력된 xml 문서를 파싱하여 데이터를 가지고 있는 클래스
///
/// @details
/// ExportGrid을 호출 시 언급할 Options는 꾸준히 늘고 있다.
/// 이 옵션들은 지속적으로 늘 것이기 때문에 이를 대응하기 위해 ExcelExportOptions 라는 클래스에 이 옵션들을 누적한다.
/// </summary>
namespace Dalveren.TalriZo.OfficeExcel
{
    using OfficeExcel = Dalveren.WGear.OfficeExcel.OfficeExcel;

    /// <summary>
    /// exportGrid에서 사용하는 Options 값들을 가지고 있는 클래스
    /// </summary>
    class ExcelExportOptions : IDisposable
    {
        //export 시 row header 표시 여부
        public bool rowNumVisible;

        // 출력 파일명
        public string fileName;

        //파일 저장 다이얼로그 출력 여부
        public bool showDialog;

        //파일 저장 다이얼로그의 파일 타입(ex. Excel (*.xlsx)|*.xlsx 또는 All files (*.*)|*.* 이런 타입으로 날아온다.)
        public string dialogFilter;

        //export 후 파일 오픈 여부
        public bool openFile;

        //sheet 명
        public string sheetName;

        //여러 시트에 생성 여부
        public bool multipleSheet;

        //출력 시작 영역
        public int stRowIndex;

        //출력 시작 컬럼 인덱스
        public int stColIndex;

        //출력하지 않을 컬럼 인덱스
        public string removeColumns;

        //머리말에 해당하는 줄 중에서 제거할 줄 인덱스
        public string removeHeaderRows;

        //Grouping Row 설정을 위한 Column 인덱스 값
        public string foldColumns;

        //Header 배경색
        public string headerColor;
        public string headerFontName;
        public int headerFontSize;
        public string headerFontColor;

        //Body 배경색
        public string bodyColor;
        public string bodyFontName;
        public int bodyFontSize;
        public string bodyFontColor;

        //Footer 배경색
        public string footerColor;
        public string footerFontName;
        public int footerFontSize;
        public string footerFontColor;

        //SubTotal 배경색
        public string subTotalColor;
        public string subTotalFontName;
        public int subTotalFontSize;
        public string subTotalFontColor;

        // Data Provider Setting
        public string dataProvider;
        public string splitProvider;
        public string providerRequestXml;
        public string userDataXml;
        public string optionParam;

        // Style Setting
        public bool bodyWordwrap;
        public bool subtotalWordwrap;
        public bool footerWordwrap;
        public bool useEuroLocale;
        public bool useHeader; // OOO 전용 -> XLS 마이그레이션 시 사용하지 않음.
        public bool useSubTotal; // OOO 전용 -> XLS 마이그레이션 시 사용하지 않음.
        public bool useFooter; // OOO 전용 -> XLS 마이그레이션 시 사용하지 않음.

        //스케일에 맞추어 페이지 인쇄
        public bool fitToPage;
        public bool landScape;
        public int fitWidth;
        public int fitHeight;
        public int scale;
        public string pageSize;

        //separator & SubTotal
        public string separator;
        public int subTotalScale;
        public string subTotalRoundingMode;

        // Style
        public bool useStyle;
        public string freezePane;
        public bool autoSizeColumn;
        public string displayGridlines;

        // Merge 설정
        public bool colMerge;
        public bool colMergeValue;
        public string colMergeTextAlign;

        // Data Formatting
        public bool useDataFormat;
        public bool applyDataFormat;

        // Additional Data Provider Interface
        public bool useSubTotalData; // OOO 전용 -> XLS 마이그레이션 시 사용하지 않음.
        public bool useFooterData; // OOO 전용 -> XLS 마이그레이션 시 사용하지 않음.

        // Column 이동 사용 여부
        public bool columnMove;

        // 컬럼 이동 어레이
        public string columnOrder;

        // Odd Row 배경색
        public string oddRowBgColor;

        // Even Row 배경색
        public string evenRowBgColor;

        // 들여쓰기 한 단계 칸 수
        public int indent;

        // RowNumber 칼럼에 출력할 데이터
        public string rowNumHeaderValue;
        public string rowNumHeaderColor;
        public string rowNumBodyColor;
        public string rowNumFooterColor;
        public string rowNumSubTotalColor;
        public int startRowNumber;

        // 데이터가 null 인 경우 출력할 디폴트 값
        public string bodyNumberDefaultValue;

        // 문자열 형태의 데이터를 숫자로 인식할 경우 출력 방법
        public bool numberToText;

        // 칼럼 헤더 이외의 rowheight (default: 리포트 모니터 row height)
        public int rowHeight;

        // 칼럼헤더 부분의 rowheight (-1 인 경우 default / 0 이상인 경우 입력한 값으로 설정 / null 또는 0 인 경우 rowheight 적용)
        public int headerRowHeight;

        // 출력 파일 비밀번호 설정
        public string pwd;

        // 이미지 출력 유무
        public bool useImage;

        // header features: true 인 경우, 제목 cell 에 autofilter 표시
        public bool headerAutoFilter;
        // SHeaderGrid Header cell 에 이미 사용되고 있어서 사용 안함
        public bool mergeCell;

        // All Text
        public bool keepText;

        // decimal separator
        public string _decimal;

        // macro 사용 여부
        public bool useMacro;

        // macro 경로
        public string macroFileName;

        internal Dictionary<string, object> ConvertedValues = new Dictionary<string, object>();

        /// <summary>
        /// 생성자
        /// </summary>
        internal ExcelExportOptions()
        {
            this.rowNumVisible = false;
            this.fileName = string.Empty;
            this.showDialog = false;
            this.dialogFilter = StringDecryptor.D("");
            this.openFile = true;
            this.sheetName = string.Empty;
            this.multipleSheet = false;
            this.stRowIndex = 0;
            this.stColIndex = 0;
            this.removeColumns = string.Empty;
            this.removeHeaderRows = string.Empty;
            this.foldColumns = string.Empty;
            this.headerColor = ExportValue.HeaderColor;
            this.headerFontName = string.Empty;
            this.headerFontSize = ExportValue.DefaultFontSize;
            this.headerFontColor = string.Empty;
            this.bodyColor = string.Empty;
            this.bodyFontName = string.Empty;
            this.bodyFontSize = ExportValue.DefaultFontSize;
            this.bodyFontColor = string.Empty;
            this.footerColor = ExportValue.FooterColor;
            this.footerFontName = string.Empty;
            this.footerFontSize = ExportValue.DefaultFontSize;
            this.footerFontColor = string.Empty;
            this.subTotalColor = ExportValue.SubtotalColor;
            this.subTotalFontName = string.Empty;
            this.subTotalFontSize = ExportValue.DefaultFontSize;
            this.subTotalFontColor = string.Empty;
            this.dataProvider = string.Empty;
            this.splitProvider = string.Empty;
            this.providerRequestXml = string.Empty;
            this.userDataXml = string.Empty;
            this.optionParam = string.Empty;
            this.bodyWordwrap = false;
            this.subtotalWordwrap = false;
            this.footerWordwrap = false;
            this.useEuroLocale = false;
            this.useHeader = false;
            this.useSubTotal = false;
            this.useFooter = false;
            this.fitToPage = false;
            this.landScape = false;
            this.fitWidth = 0;
            this.fitHeight = 0;
            this.scale = 0;
            this.pageSize = string.Empty;
            this.separator = StringDecryptor.D("");
            this.subTotalScale = 0;
            this.subTotalRoundingMode = string.Empty;
            this.useStyle = false;
            this.freezePane = string.Empty;
            this.autoSizeColumn = false;
            this.displayGridlines = string.Empty;
            this.colMerge = false;
            this.colMergeValue = false;
            this.colMergeTextAlign = string.Empty;
            this.useDataFormat = false;
            this.applyDataFormat = false;
            this.useSubTotalData = false;
            this.useFooterData = false;
            this.columnMove = false;
            this.columnOrder = string.Empty;
            this.oddRowBgColor = string.Empty;
            this.evenRowBgColor = string.Empty;
            this.indent = 1;
            this.rowNumHeaderValue = string.Empty;
            this.rowNumHeaderColor = string.Empty;
            this.rowNumBodyColor = string.Empty;
            this.rowNumFooterColor = string.Empty;
            this.rowNumSubTotalColor = string.Empty;
            this.startRowNumber = 0;
            this.bodyNumberDefaultValue = string.Empty;
            this.numberToText = false;
            this.rowHeight = 0;
            this.headerRowHeight = 0;
            this.pwd = string.Empty;
            this.useImage = false;
            this.headerAutoFilter = false;
            this.mergeCell = false;
            this.keepText = false;
            this._decimal = string.Empty;
            this.useMacro = false;
            this.macroFileName = string.Empty;
        }

        /// <summary>
        /// exportGrid에서 권장하는 방식인 Options를 사용하여 ExcelExportOptions 멤버 필드 초기화
        /// </summary>
        /// <param name="xmlNode"></param>
        internal void Initialize(XmlNode xmlNode)
        {
            // ExcelExportOptions의 멤버 필드들을 가져온다.
            FieldInfo[] finfos = this.GetType().GetFields();
            // Options 태그를 가리키는 XmlNode에 속한 Option 태그들을 가져온다.
            XmlNodeList xmlNodeList = xmlNode.SelectNodes(StringDecryptor.D(""));
            foreach (FieldInfo finfo in finfos)
            {
                foreach (XmlNode xnode in xmlNodeList)
                {
                    if (xnode.Attributes != null && xnode.Attributes[StringDecryptor.D("")] != null)
                    {
                        if (xnode.Attributes[StringDecryptor.D("")].Value == finfo.Name)
                        {
                            // 해당 옵션이 없을 수 있기 때문에 try~catch의 사용범위를 좁혔다.
                            try
                            {
                                if (xnode.Attributes[StringDecryptor.D("Åõ+uÿ")] != null)
                                {
                                    if (!string.IsNullOrEmpty(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value))
                                    {
                                        finfo.SetValue(this, Convert.ChangeType(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value, finfo.FieldType));
                                    }
                                    else if (!string.IsNullOrEmpty(xnode.InnerText))
                                    {
                                        finfo.SetValue(this, Convert.ChangeType(xnode.InnerText, finfo.FieldType));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine(ex.Message);
                                Console.Error.WriteLine(ex.StackTrace);
                                Console.Error.WriteLine(StringDecryptor.D("èïw}ºuÃE5ªs"),
                                    finfo.Name, xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value);
                            }
                            break;
                        }
                        if (xnode.Attributes[StringDecryptor.D("")].Value == StringDecryptor.D(""))
                        {
                            FieldInfo fInfo = this.GetType().GetField(StringDecryptor.D(""));
                            if (fInfo != null)
                            {
                                // 해당 옵션이 없을 수 있기 때문에 try~catch의 사용범위를 좁혔다.
                                try
                                {
                                    if (xnode.Attributes[StringDecryptor.D("Åõ+uÿ")] != null)
                                    {
                                        if (!string.IsNullOrEmpty(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value))
                                        {
                                            fInfo.SetValue(this, Convert.ChangeType(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value, fInfo.FieldType));
                                        }
                                        else if(!string.IsNullOrEmpty(xnode.InnerText))
                                        {
                                            fInfo.SetValue(this, Convert.ChangeType(xnode.InnerText, fInfo.FieldType));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.Error.WriteLine(ex.Message);
                                    Console.Error.WriteLine(ex.StackTrace);
                                    Console.Error.WriteLine(StringDecryptor.D("èïw}ºuÃE5ªs"),
                                        fInfo.Name, xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value);
                                }
                            }
                        }
                    }
                }
            }
            this.ConvertValues();
        }

        /// <summary>
        ///  Json형태의 데이터 호출 시
        /// </summary>
        /// <param name="jobject"></param>
        internal void Update(JObject jobject)
        {
            // 멤버량 파싱
            if (jobject != null)
            {
                Type type = this.GetType();
                FieldInfo field = null;
                foreach (KeyValuePair<string, JToken> property in jobject)
                {
                    field = type.GetField(property.Key, BindingFlags.Instance | BindingFlags.Public);
                    if (field != null && property.Value != null)
                    {
                        field.SetValue(this, Convert.ChangeType(property.Value.ToString(), field.FieldType));
                    }
                }
            }
        }


        /// <summary>
        /// //param : dictionary에 담을 수 없는 ExcelExportOptions Members의 값들을 변경하여 재배치
        /// </summary>
        private void ConvertValues()
        {
            // removeColumns
            int val = -1;

            try
            {
                // macro file name이 존재하고 절대경로가 아닌 경우 base_dir와 합친다.
                if (this.useMacro && !string.IsNullOrEmpty(this.macroFileName) && !System.IO.Path.IsPathRooted(this.macroFileName))
                {
                    if (!string.IsNullOrEmpty(OfficeExcel.DownloadBaseDir))
                    {
                        this.macroFileName = System.IO.Path.Combine(OfficeExcel.DownloadBaseDir, this.macroFileName);
                    }
                    else
                    {
                        this.macroFileName = System.IO.Path.Combine(Util.GetDefaultDownloadDir(), this.macroFileName);
                    }
                }

                if (!string.IsNullOrEmpty(this.removeColumns))
                {
                    string[] removeColumnArr = removeColumns.Split(',');
                    List<int> removeColumnArrList = new List<int>();

                    foreach (string removeColumn in removeColumnArr)
                    {
                        if (int.TryParse(removeColumn, out val))
                        {
                            removeColumnArrList.Add(val);
                        }
                    }
                    if (removeColumnArrList.Count > 0)
                    {
                        removeColumnArrList.Sort(delegate (int x, int y) { return y.CompareTo(x); });
                        this.ConvertedValues.Add(StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"), removeColumnArrList);
                    }
                }

                // grouping to row
                if (!string.IsNullOrEmpty(this.foldColumns))
                {
                    //grouping to row 시 Indent 준 lower level 이 상위 level 에 편입되는 것을 방지하기 위해 순차적으로 접는다.
                    string[] foldColumnArr = foldColumns.Split(',');
                    List<int> foldColumnArrList = new List<int>();

                    foreach (string foldColumn in foldColumnArr)
                    {
                        if (int.TryParse(foldColumn, out val))
                        {
                            foldColumnArrList.Add(val);
                        }
                    }
                    if (foldColumnArrList.Count > 0)
                    {
                        // 오름차순 정렬
                        foldColumnArrList.Sort(delegate (int x, int y) { return x.CompareTo(y); });
                        this.ConvertedValues.Add(StringDecryptor.D(""), foldColumnArrList);
                    }
                }

                if (!string.IsNullOrEmpty(this.removeHeaderRows))
                {
                    string[] headerRowArr = removeHeaderRows.Split(',');
                    List<int> headerRowArrList = new List<int>();

                    foreach (string headerRow in headerRowArr)
                    {
                        if (int.TryParse(headerRow, out val))
                        {
                            headerRowArrList.Add(val);
                        }
                    }
                    if (headerRowArrList.Count > 0)
                    {
                        // 오름차순 정렬
                        headerRowArrList.Sort(delegate (int x, int y) { return x.CompareTo(y); });
                        this.ConvertedValues.Add(StringDecryptor.D(""), headerRowArrList);
                    }
                }

                //fetch
                if (!string.IsNullOrEmpty(this.providerRequestXml))
                {
                    ProviderRequest fetchRequest = JObject.Parse(providerRequestXml).ToObject<ProviderRequest>();
                    fetchRequest.Initialize();
                    this.ConvertedValues.Add(StringDecryptor.D(""), fetchRequest);
                }

                //columnOrder값이 있으면 Members에 세팅해준다.
                if (columnMove && !string.IsNullOrEmpty(columnOrder))
                {
                    string[] columnOrders = columnOrder.Split(',');
                    List<int> columnOrderList = new List<int>();
                    foreach (string columnOrderSub in columnOrders)
                    {
                        if (int.TryParse(columnOrderSub, out val))
                        {
                            columnOrderList.Add(val);
                        }
                    }
                    if (columnOrderList.Count > 0)
                    {
                        this.ConvertedValues.Add(StringDecryptor.D("Ðû+u÷!¬L`²\\"), columnOrderList);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                throw;
            }
        }

        internal void Display()
        {
        }

        #region IDispose
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (ConvertedValues != null)
                {
                    MethodInfo method = null;
                    foreach (object removeObj in ConvertedValues.Values)
                    {
                        try
                        {
                            string[] methodNames = new string[] { StringDecryptor.D("ðø\"aè"), StringDecryptor.D("ðø(sÿ"), StringDecryptor.D("") };
                            foreach (string mName in methodNames)
                            {
                                method = removeObj.GetType().GetMethod(mName);
                                if (method != null)
                                {
                                    method.Invoke(removeObj, null);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine(ex.Message);
                            Console.Error.WriteLine(ex.StackTrace);
                        }
                    }
                    ConvertedValues.Clear();
                    ConvertedValues = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 'Dispose(bool disposing)' 메서드에 정리 코드를 입력합니다.
            Dispose(true);
        }
        #endregion
    }
}
