using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using StringDecryptor = OfficeExcel.StringDecryptor;

/// <summary>
/// @file   CSVImportOptions.cs
/// @date   2020-01-21
/// @brief  openapi에서 csvImport() 호출 시 옵션으로 입력된 데이터를 파싱하여 가지고 있는 클래스
///
/// @details
/// CsvImport을 호출 시 언급할 Options는 꾸준히 늘고 있다.
/// 이 옵션들은 지속적으로 늘 것이기 때문에 이를 대응하기 위해 CSVImportOptions 라는 클래스에 이 옵션들을 누적한다.
/// </summary>
namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// import 시 options에서 사용하는 import 옵션 값들을 가지고 있는 클래스
    /// </summary>
    class CSVImportOptions : IDisposable
    {
        // import를 진행할 row의 위치
        public bool skip_space;
        public int gridStartRow;

        // hidden column의 데이터 출력 여부
        public bool hidden;

        // hidden column의 데이터 출력 여부
        public bool fillHidden;

        // header의 표시 여부
        public bool header;
        public string domain;
        public string delim;
        public string escapeChar;

        // footer의 표시 여부
        public string footer;
        public string removeColumns;

        // 수식을 표기하는지 여부
        public string expressionColumns;

        // hidden으로 한번만에 처리하기 위한 배열
        public string hiddenColumns;

        // grid 헤더 횟수
        public int headerRows;

        // grid 컬럼 수
        public int columnNum;

        // grid body 횟수
        public int bodyRows;

        // 수식을 지원하는지 여부
        public bool expression;

        // clip 등에 사용되는 옵션
        public string optionParam;

        // 순서를 변경하기 위한 배열
        public string columnOrder;

        internal Dictionary<string, object> ConvertedValues = new Dictionary<string, object>();

        // ConvertedValues 키: removeColumns(건너뛸 컬럼), hiddenColumns(빈 값으로 둘 컬럼), columnOrder
        internal static readonly string COLUMN_HIDDENS = StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'");
        internal static readonly string COLUMN_IGNORE = StringDecryptor.D("Ûý#dÿ!\u00A0Qh¢Có'");
        internal static readonly string COLUMN_MOVE = StringDecryptor.D("Ðû+u÷!¬L`²\\");

        /// <summary>
        /// 생성자
        /// </summary>
        public CSVImportOptions()
        {
            this.skip_space = false;
            this.gridStartRow = 0;
            this.hidden = false;
            this.fillHidden = false;
            this.header = false;
            this.domain = string.Empty;
            this.delim = StringDecryptor.D("");
            this.escapeChar = string.Empty;
            this.footer = string.Empty;
            this.removeColumns = string.Empty;
            this.expressionColumns = string.Empty;
            this.hiddenColumns = string.Empty;
            this.headerRows = 0;
            this.columnNum = 0;
            this.bodyRows = 0;
            this.expression = false;
            this.optionParam = string.Empty;
            this.columnOrder = string.Empty;
        }

        /// <summary>
        /// param: CSVImportOptions 자동 파싱
        /// </summary>
        /// <param name="data"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        internal static bool TryConvert(string data, out CSVImportOptions options)
        {
            options = null;
            try
            {
                //param 자동 파싱
                options = JObject.Parse(data).ToObject<CSVImportOptions>();
                //jarray 변환
                options.ConvertValues();

                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        private void ConvertValues()
        {
            int val = -1;

            try
            {
                //출력하지 않을 컬럼인덱스 저장
                if (!string.IsNullOrEmpty(removeColumns))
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
                        this.ConvertedValues.Add(StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"), removeColumnArrList);
                    }
                }

                // expressionColumns의 값이 있으면..
                if (!string.IsNullOrEmpty(expressionColumns))
                {
                    //수식이 있는 컬럼인덱스 저장
                    string[] expressionColumnArr = expressionColumns.Split(',');
                    List<bool> expressionColumnArrList = new List<bool>();

                    bool isExpression = false;
                    foreach (string expressionColumn in expressionColumnArr)
                    {
                        if (bool.TryParse(expressionColumn, out isExpression))
                        {
                            expressionColumnArrList.Add(isExpression);
                        }
                    }
                    if (expressionColumnArrList.Count > 0)
                    {
                        this.ConvertedValues.Add(StringDecryptor.D(""), expressionColumnArrList);
                    }
                }

                //한번에 숨김 처리를 하기 위해서 파싱하여 배열에 놓아준다.
                if (!string.IsNullOrEmpty(hiddenColumns))
                {
                    string[] hiddenColumnArr = hiddenColumns.Split(',');
                    List<int> hiddenColumnArrList = new List<int>();

                    foreach (string hiddenColumn in hiddenColumnArr)
                    {
                        if (int.TryParse(hiddenColumn, out val))
                        {
                            hiddenColumnArrList.Add(val);
                        }
                    }
                    if (hiddenColumnArrList.Count > 0)
                    {
                        this.ConvertedValues.Add(StringDecryptor.D("Ûý#dÿ!\u00A0Qh¢Có'"), hiddenColumnArrList);
                    }
                }


                //columnOrder의 값이 있으면 Members에 세팅한다.
                if (!string.IsNullOrEmpty(columnOrder))
                {
                    string[] columnOrders = columnOrder.Split(',');
                    List<int> columnOrderList = new List<int>();
                    foreach (string columnOrdersub in columnOrders)
                    {
                        if (int.TryParse(columnOrdersub, out val))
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
            }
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
