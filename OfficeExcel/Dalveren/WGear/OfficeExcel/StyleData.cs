/*
 * Parses a JSON style description into five maps from names to StyleInfo and hands them out by
 * section name. Entries in the three body sections are JSON objects of style properties. Header
 * and footer entries are strings of "name: value" pairs separated by ';', which StyleInfo splits.
 * GetValue then reads single properties from a StyleInfo.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;

using Dalveren.Common;
using OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class StyleData
    {
        #region method

        /// <summary>
        /// Each section is optional, and a missing or non-object section counts as parsed. A null
        /// jobject returns true with all maps empty.
        /// </summary>
        internal bool Initialize(JObject jobject)
        {
            try
            {
                bool parsed = true;
                if (jobject != null)
                {
                    // &= does not short-circuit, so all five sections are parsed even after one
                    // fails, and entries added before a failure stay. A second call on the same
                    // instance repeats keys, so Add throws and the result is false.
                    parsed &= TryParse(jobject[StringDecryptor.D("Áû0")] as JObject, true, ref mBodyRow);
                    parsed &= TryParse(jobject[StringDecryptor.D("Ðû+")] as JObject, true, ref mBodyCol);
                    parsed &= TryParse(jobject[StringDecryptor.D("Ðñ+l")] as JObject, true, ref mBodyCell);
                    parsed &= TryParse(jobject[StringDecryptor.D("Ûñ&dÿ=")] as JObject, false, ref mHeader);
                    parsed &= TryParse(jobject[StringDecryptor.D("Õû(tÿ=")] as JObject, false, ref mFooter);
                }
                
                return parsed;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Returns the map itself, so changes made by the caller affect this instance; an unknown
        /// name gives null.
        /// </summary>
        internal Dictionary<string, StyleInfo> GetStyleInfoList(string name)
        {
            if (name == StringDecryptor.D("Áû0"))
                return mBodyRow;
            else if (name == StringDecryptor.D("Ðû+"))
                return mBodyCol;
            else if (name == StringDecryptor.D("Ðñ+l"))
                return mBodyCell;
            else if (name == StringDecryptor.D("Ûñ&dÿ="))
                return mHeader;
            else if (name == StringDecryptor.D("Õû(tÿ="))
                return mFooter;
            else
                return null;
        }

        bool TryParse(JObject jobjectData, bool isBody, ref Dictionary<string, StyleInfo> parsedData)
        {
            if (jobjectData == null)
            {
                return true;
            }

            try
            {
                foreach (KeyValuePair<string, JToken> item in jobjectData)
                {
                    if (isBody)
                    {
                        // A body value that is not a JSON object gives a StyleInfo with no values,
                        // whose GetValue always returns null.
                        parsedData.Add(item.Key, new StyleInfo(item.Value as JObject));
                    }
                    else
                    {
                        // Header and footer values are turned into text and parsed by the string
                        // constructor.
                        parsedData.Add(item.Key, new StyleInfo(item.Value.ToString()));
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

        #endregion

        #region field

        internal const string ROW = "row";
        internal const string COL = "col";
        internal const string CELL = "cell";
        internal const string HEADER = "header";
        internal const string FOOTER = "footer";

        Dictionary<string, StyleInfo> mBodyRow = new Dictionary<string, StyleInfo>();
        Dictionary<string, StyleInfo> mBodyCol = new Dictionary<string, StyleInfo>();
        Dictionary<string, StyleInfo> mBodyCell = new Dictionary<string, StyleInfo>();
        Dictionary<string, StyleInfo> mHeader = new Dictionary<string, StyleInfo>();
        Dictionary<string, StyleInfo> mFooter = new Dictionary<string, StyleInfo>();

        #endregion
    }

    internal class StyleName
    {
        internal const string height = "height";
        internal const string color = "color";
        internal const string background_color = "background-color";
        internal const string font_weight = "font-weight";
        internal const string font_family = "font-family";
        internal const string text_align = "text-align";
        internal const string font_style = "font-style";
    }

    internal class StyleInfo
    {
        Dictionary<string, string> Values;

        internal Dictionary<string, ICellStyle> CellStyleList = new Dictionary<string, ICellStyle>();

        internal StyleInfo(string data)
        {
            Values = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(data))
            {
                foreach (string s in data.ToString().Split(';'))
                {
                    string[] keyValue = s.Split(':');
                    // Only parts with exactly one ':' are kept, so a value containing ':' is
                    // dropped and empty parts are ignored; e.g. "color: red; font-weight: bold"
                    // gives two entries. A repeated name makes Add throw.
                    if (keyValue.Length == 2)
                    {
                        Values.Add(keyValue[0].Trim(), keyValue[1].Trim());
                    }
                }
            }
        }

        internal StyleInfo(JObject jobject)
        {
            if (jobject != null)
            {
                // Newtonsoft converts the properties to string values, and a null object leaves
                // Values null.
                Values = jobject.ToObject<Dictionary<string, string>>();
            }
        }

        internal string GetValue(string name)
        {
            if (Values == null)
            {
                return null;
            }

            // Names are matched case-sensitively by the default comparer.
            if (Values.ContainsKey(name))
            {
                return Values[name];
            }

            return null;
        }
    }
}
