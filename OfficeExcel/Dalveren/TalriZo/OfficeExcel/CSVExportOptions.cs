using System;
using System.Collections.Generic;
using System.Reflection;
using StringDecryptor = OfficeExcel.StringDecryptor;

/// <summary>
/// @file   CSVExportOptions.cs
/// @date   2020-01-21
/// @brief  openapi에서 csvExportGrid() 호출 시 옵션으로 입력된 xml 문서를 파싱하여 데이터를 가지고 있는 클래스
///
/// @details
/// CsvExportGrid을 호출 시 언급할 Options는 꾸준히 늘고 있다.
/// 이 옵션들은 지속적으로 늘 것이기 때문에 이를 대응하기 위해 CSVExportOptions라는 클래스에 이 옵션들을 누적한다.
/// </summary>
namespace Dalveren.TalriZo.OfficeExcel
{
    /// <summary>
    /// csvExportGrid에서 사용하는 Options 값들을 가지고 있는 클래스
    /// </summary>
    class CSVExportOptions : IDisposable
    {
        // 출력할 파일명을 포함하는 전체 경로
        public string fileName;

        // 파일 저장 다이얼로그 출력 여부
        public bool showDialog;

        // 파일 저장 다이얼로그 필터
        public string dialogFilter;

        // 파일 저장 후 csv 파일 열기 여부
        public bool openFile;

        // 그리드의 데이터를 파일에 저장하는 방식 타입 (1.separate by security level, 2.separate by column, 3.combine rows into one line)
        public int type;

        // 각 항목들 사이의 구분자(delimiter)
        public string delim;

        // 출력하지 않을 컬럼 인덱스 - 3, 8, 9, 11, 15, 16, 17, 20, 23
        public string removeColumns;

        // header의 표시 여부(0 : false, 1 : true)
        public int header;

        // hidden column의 데이터 출력 여부(0 : false, 1 : true)
        public int hidden;

        // checkboxcolumn의 데이터 출력 여부(0 : false, 1 : true)
        public int checkButton;

        // 컬럼 순서 변경 여부
        public bool columnMove;

        // 컬럼 순서 변경 어레이
        public string columnOrder;

        // shcell에 model을 주고 span되어있는 파일 출력 여부(0 : false, 1 : true)
        public bool spanAll;

        // 숫자 데이터 앞에 비닐따옴표 여부
        public int aposPrefixOnNum;

        // shcell에서 span되어 있는 파일을 풀어서 출력할 지(0 : false, 1 : true)
        public int ignoreSpan;

        // 비닐 따옴표 삭제 여부
        public int removeQuotation;

        // 새 줄 문자 삭제 여부
        public int removeNewLine;

        // 사용자 정의 옵션 파라미터
        public string optionParam;

        public bool opencsv;

        internal Dictionary<string, object> ConvertedValues = new Dictionary<string, object>();

        // ConvertedValues 키: removeColumns(출력하지 않을 컬럼), columnOrder
        internal static readonly string COLUMN_HIDDENS = StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'");
        internal static readonly string COLUMN_MOVE = StringDecryptor.D("Ðû+u÷!¬L`²\\");

        /// <summary>
        /// 생성자
        /// </summary>
        public CSVExportOptions()
        {
            this.fileName = string.Empty;
            this.showDialog = false;
            this.dialogFilter = StringDecryptor.D("");
            this.openFile = true;
            this.type = 1;
            this.delim = StringDecryptor.D("");
            this.removeColumns = string.Empty;
            this.header = 1;
            this.hidden = 0;
            this.checkButton = 0;
            this.columnMove = false;
            this.columnOrder = string.Empty;
            this.spanAll = false;
            this.aposPrefixOnNum = 0;
            this.ignoreSpan = 0;
            this.removeQuotation = 0;
            this.removeNewLine = 1;
            this.optionParam = string.Empty;
            this.opencsv = false;
        }

        /// <summary>
        /// 들어온 key,value 값 등록
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        internal void AddValue(string key, object value)
        {
            try
            {
                ConvertedValues.Add(key, value);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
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
