using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Linq;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// export grid xml의 vector/data 하나(grid 하나)를 파싱한 데이터.
    /// </summary>
    internal class ExcelExportData : IDisposable
    {
        internal string Key;
        internal ExcelExportOptions Options = new ExcelExportOptions();
        internal GridNode Header;
        internal GridNode Body;
        internal List<GridNode> SubTotals = new List<GridNode>();
        internal GridNode Footer;
        internal JArray BodyData;
        internal JArray SubTotalData;
        internal JArray FooterData;
        internal StyleData StyleData = new StyleData();

        internal ExcelExportData(string key)
        {
            Key = key;
        }

        internal bool Initialize(XmlNode gridData)
        {
            try
            {
                foreach (XmlNode item in gridData.SelectNodes(XmlNodeName.hashtable_data))
                {
                    switch (item.Attributes?[AttributeName.hashkey]?.Value)
                    {
                        case hashkeyName.information:
                            Options.Initialize(item);
                            break;
                        case hashkeyName.data:
                            BodyData = ParseArray(item);
                            break;
                        case hashkeyName.subtotalData:
                            SubTotalData = ParseArray(item);
                            break;
                        case hashkeyName.footer_data:
                            FooterData = ParseArray(item);
                            break;
                        case hashkeyName.styleData:
                            StyleData.Initialize(JObject.Parse(item.InnerText));
                            break;
                    }
                }

                GridNode gridView = null;
                if (!GridNode.TryParse(gridData.SelectSingleNode(XmlNodeName.hashtable_data_gridView), out gridView))
                {
                    Console.Error.WriteLine("gridView is missing : {0}", Key);
                    return false;
                }

                foreach (GridNode node in gridView.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case XmlNodeName.header:
                            Header = node;
                            break;
                        case XmlNodeName.gBody:
                            Body = node;
                            break;
                        case XmlNodeName.subTotal:
                            SubTotals.Add(node);
                            break;
                        case XmlNodeName.footer:
                            Footer = node;
                            break;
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

        private static JArray ParseArray(XmlNode item)
        {
            XmlNode array = item.SelectSingleNode(XmlNodeName.array);
            return JArray.Parse((array ?? item).InnerText);
        }

        public void Dispose()
        {
            Options?.Dispose();
            Options = null;
        }
    }
}
