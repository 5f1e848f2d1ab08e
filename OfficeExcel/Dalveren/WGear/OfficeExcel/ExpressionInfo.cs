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
    internal class ExpressionInfo
    {
        private const string MIN = "MIN";
        private const string SUM = "SUM";
        private const string MAX = "MAX";
        private const string AVG = "AVG";

        private string[] patterns = new string[]
        {
            @"SUM\(['']([a-zA-Z0-9_]+)['']\)",
            @"MAX\(['']([a-zA-Z0-9_]+)['']\)",
            @"MIN\(['']([a-zA-Z0-9_]+)['']\)",
            @"AVG\(['']([a-zA-Z0-9_]+)['']\)",
        };
        private string[] operators = new string[]
        {
            SUM,
            MIN,
            MAX,
            AVG
        };

        internal int RowIdx;

        internal int ColIdx;

        internal List<string> PostfixList = new List<string>();

        internal Dictionary<string, Coordinate> IDCoordinateList = new Dictionary<string, Coordinate>();

        private int BodyRowCount;

        internal ExpressionInfo(int rowIdx, int colIdx, List<string> postfixList, int bodyRowCount)
        {
            RowIdx = rowIdx;
            ColIdx = colIdx;
            PostfixList.AddRange(postfixList);
            BodyRowCount = bodyRowCount;

            string id = null;
            foreach (var spostfix in PostfixList)
            {
                if (TryGetID(spostfix, out id))
                {
                    IDCoordinateList[id] = null;
                }
            }
        }

        internal ExpressionInfo(ExpressionInfo info)
        {
            RowIdx = info.RowIdx;
            ColIdx = info.ColIdx;
            PostfixList.AddRange(info.PostfixList);
            BodyRowCount = info.BodyRowCount;
            foreach (var pair in info.IDCoordinateList)
            {
                IDCoordinateList.Add(pair.Key, pair.Value);
            }
        }

        internal static ExpressionInfo Create(ExpressionInfo info)
        {
            return new ExpressionInfo(info);
        }

        private bool TryGetID(string expression, out string id)
        {
            try
            {
                id = string.Empty;
                expression = expression.Replace("OfficeExcel.GridView.", "");

                foreach (string spattern in patterns)
                {
                    foreach (Match smatch in Regex.Matches(expression, spattern, RegexOptions.IgnoreCase))
                    {
                        id = smatch.Groups[1].Value.Trim('\'');
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                id = null;
                return false;
            }
        }

        internal bool TryCalculate(List<object[,]> bodyDataList, int startDataRowIdx, int endDataRowIdx, int targetColumnRowIdx, int targetColumnColIdx, out decimal result)
        {
            result = 0;
            string id = null;
            try
            {
                if (PostfixList != null && PostfixList.Count > 0)
                {
                    for (int i = 0; i < PostfixList.Count; i++)
                    {
                        if (TryGetID(PostfixList[i], out id))
                        {
                            if (TryOperate(PostfixList[i], startDataRowIdx, endDataRowIdx, IDCoordinateList[id].RowIndex, IDCoordinateList[id].ColIndex, bodyDataList, out result))
                            {
                                PostfixList[i] = result.ToString();
                            }
                        }
                    }

                    result = PostfixNotation.Calculate(PostfixList);

                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return false;
            }
        }

        private bool TryOperate(string expression, int startDataRowIdx, int endDataRowIdx, int targetColumnRowIdx, int targetColumnColIdx, List<object[,]> bodyData, out decimal result)
        {
            try
            {
                result = 0;
                int i = 0;
                decimal value = 0;
                bool success = false;

                foreach (string soperator in operators)
                {
                    if (expression.ToUpper().Contains(soperator))
                    {
                        switch (soperator)
                        {
                            case SUM:
                                {
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            result += value;
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case MIN:
                                {
                                    result = decimal.MaxValue;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            if (result > value)
                                            {
                                                result = value;
                                            }
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case MAX:
                                {
                                    result = decimal.MinValue;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            if (result < value)
                                            {
                                                result = value;
                                            }
                                            success = true;
                                        }
                                    }
                                }
                                break;
                            case AVG:
                                {
                                    int cnt = 0;
                                    for (i = startDataRowIdx; i <= endDataRowIdx; i++)
                                    {
                                        if (decimal.TryParse(bodyData[i][targetColumnRowIdx, targetColumnColIdx].ToString(), out value))
                                        {
                                            result += value;
                                            cnt++;
                                            success = true;
                                        }
                                    }

                                    if (cnt > 0)
                                    {
                                        result = result / cnt;
                                    }
                                }
                                break;
                        }

                        break;
                    }
                }

                return success;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                result = 0;
                return false;
            }
        }
    }
}
