using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.XSSF.UserModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class ImportUtil
    {
        internal static string ComposeData(string data)
        {
            StringBuilder jsonBuilder = new StringBuilder();
            jsonBuilder.AppendLine(@"var gridData =");
            jsonBuilder.AppendLine(@"{");
            jsonBuilder.AppendLine(@"	""body_data"":");
            jsonBuilder.AppendLine(@"	[");

            jsonBuilder.Append(@"		{");
            jsonBuilder.Append(@"			""data_type"" : ""U"",");
            jsonBuilder.Append(@"			""data"" : """);
            jsonBuilder.Append(data);
            jsonBuilder.Append(@""",");
            jsonBuilder.Append(@"			""type_info"" : """"");
            jsonBuilder.AppendLine(@"		}");

            jsonBuilder.AppendLine(@"	]");
            jsonBuilder.AppendLine(@"};");

            return jsonBuilder.ToString();
        }

        internal static bool TrySetColumnOrder(List<int> columnOrder, int columnNum, ref List<string[]> dataList)
        {
            try
            {
                if (columnOrder == null)
                {
                    return true;
                }

                if (columnOrder.Count != columnNum)
                {
                    Console.Error.WriteLine("wrong move order info. number of columns. move : {0}, columns : {1}", columnOrder.Count, columnNum);
                    return false;
                }

                string[] temp = new string[columnNum];
                int i = 0;

                foreach (string[] sdata in dataList)
                {
                    Array.Copy(sdata, temp, columnNum);

                    i = 0;
                    foreach (int io in columnOrder)
                    {
                        sdata[i] = temp[io];
                        i++;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        internal static string ToString(List<string[]> dataList)
        {
            StringBuilder builder = new StringBuilder();

            foreach (string[] scol in dataList)
            {
                foreach (string srecord in scol)
                {
                    builder.AppendFormat("^^{0}^", srecord);
                }
            }

            if (builder.Length > 0)
            {
                builder.Remove(builder.Length - 1, 1);
            }

            return builder.ToString().Replace(@"\", @"\\");
        }

        internal static string WebSquareBase64Decode(string base64Text)
        {
            Dictionary<int, int> valueMap = new Dictionary<int, int>();

            for (int i = 0; i < "=".Length; i++)
            {
                valueMap.Add((int)"="[i], i);
            }

            List<int> codes = new List<int>();
            int index = 0;

            base64Text = base64Text.Replace("\r", "");
            base64Text = base64Text.Replace("\n", "");
            base64Text = base64Text.Replace(" ", "");

            int length = base64Text.Length * 3 / 4 / 2;

            for (; index < base64Text.Length; index += 8)
            {
                try
                {
                    codes.Add(valueMap[base64Text[index]] << 10 | valueMap[base64Text[index + 1]] << 4 | valueMap[base64Text[index + 2]] >> 2);
                    codes.Add((valueMap[base64Text[index + 2]] & 3) << 14 | valueMap[base64Text[index + 3]] << 8 | valueMap[base64Text[index + 4]] << 2 | valueMap[base64Text[index + 5]] >> 4);
                    codes.Add((valueMap[base64Text[index + 5]] & 15) << 12 | valueMap[base64Text[index + 6]] << 6 | valueMap[base64Text[index + 7]]);
                }
                catch
                {
                    codes.Add(0);
                }
            }

            codes = codes.GetRange(1, length - 1);

            List<char> chars = new List<char>();

            foreach (int s in codes)
            {
                chars.Add(Convert.ToChar(s));
            }

            return new string(chars.ToArray());
        }
    }
}
