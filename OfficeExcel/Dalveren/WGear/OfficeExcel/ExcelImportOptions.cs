using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// excel import 시 options(json)로 입력된 값들을 가지고 있는 클래스
    /// </summary>
    internal class ExcelImportOptions : IDisposable
    {
        // import를 시작할 row, column 위치
        public int gridStartRow;
        public int gridStartCol;
        public int gridEndCol;

        // header 포함 여부와 header 줄 수
        public bool header;
        public int headerRows;

        // footer 포함 여부
        public bool footer;

        // hidden column의 데이터 import 여부
        public bool hidden;

        // grid 컬럼 수
        public int columnNum;

        // 문자열 앞뒤 공백 제거 여부
        public bool? trim;

        // 파일 비밀번호
        public string pwd;

        public string removeColumns;
        public string hiddenColumns;
        public string columnOrder;

        internal Dictionary<string, object> ConvertedValues = new Dictionary<string, object>();

        public ExcelImportOptions()
        {
            this.gridStartRow = 0;
            this.gridStartCol = 0;
            this.gridEndCol = -1;
            this.header = false;
            this.headerRows = 0;
            this.footer = false;
            this.hidden = false;
            this.columnNum = 0;
            this.trim = null;
            this.pwd = string.Empty;
            this.removeColumns = string.Empty;
            this.hiddenColumns = string.Empty;
            this.columnOrder = string.Empty;
        }

        internal static bool TryConvert(string data, out ExcelImportOptions options)
        {
            options = null;
            try
            {
                options = JObject.Parse(data).ToObject<ExcelImportOptions>();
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
            AddIntList(removeColumns, StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"));
            AddIntList(hiddenColumns, StringDecryptor.D("Ûý#dÿ!\u00A0Qh¢Có'"));
            AddIntList(columnOrder, StringDecryptor.D("Ðû+u÷!¬L`²\\"));
        }

        private void AddIntList(string value, string key)
        {
            List<int> list = new List<int>();
            int val = -1;
            foreach (string item in (value ?? string.Empty).Split(','))
            {
                if (int.TryParse(item, out val))
                {
                    list.Add(val);
                }
            }
            if (list.Count > 0)
            {
                ConvertedValues[key] = list;
            }
        }

        public void Dispose()
        {
            ConvertedValues?.Clear();
            ConvertedValues = null;
        }
    }
}
