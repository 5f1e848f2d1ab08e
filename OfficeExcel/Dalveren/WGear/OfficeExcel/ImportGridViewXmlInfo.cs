using System;
using System.Collections.Generic;
using System.Xml;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// import 대상 grid의 body 셀 구조.
    /// </summary>
    internal class BodyInfo
    {
        internal CellInfo[,] CellInfoList;
        internal int RowCount;
    }

    /// <summary>
    /// import 시 전달된 grid style xml(gridView의 header, gBody, footer)을 파싱한다.
    /// </summary>
    internal class ImportGridViewXmlInfo : IDisposable
    {
        private GridNode mBody;
        private GridNode mFooter;

        internal bool SetData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(Util.RemoveComments(data));

                GridNode gridView = null;
                if (!GridNode.TryParse(xmlDoc.SelectSingleNode("//" + XmlNodeName.gridView) ?? xmlDoc.DocumentElement, out gridView))
                {
                    return false;
                }

                foreach (GridNode node in gridView.ChildNodes)
                {
                    if (node.Name == XmlNodeName.gBody)
                    {
                        mBody = node;
                    }
                    else if (node.Name == XmlNodeName.footer)
                    {
                        mFooter = node;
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

        internal BodyInfo GetBodyInfo()
        {
            BodyInfo bodyInfo = new BodyInfo();
            List<Coordinate> spanList = new List<Coordinate>();
            List<KeyValuePair<Coordinate, GridNode>> cells = mBody == null ? new List<KeyValuePair<Coordinate, GridNode>>() : BaseExporter.Layout(mBody, spanList);

            int colCount = 0;
            foreach (KeyValuePair<Coordinate, GridNode> pair in cells)
            {
                colCount = Math.Max(colCount, pair.Key.ColIndex + pair.Value.Attribute.colSpan);
            }
            bodyInfo.RowCount = Math.Max(1, mBody == null ? 0 : mBody.ChildNodes.Count);
            bodyInfo.CellInfoList = new CellInfo[bodyInfo.RowCount, colCount];

            foreach (KeyValuePair<Coordinate, GridNode> pair in cells)
            {
                GridNodeAttribute attribute = pair.Value.Attribute;
                CellInfo cellInfo = new CellInfo();
                cellInfo.col_id = attribute.id ?? string.Empty;
                Enum.TryParse(attribute.dataType ?? string.Empty, true, out cellInfo.DataType);
                cellInfo.DisplayFormat = attribute.displayFormat ?? string.Empty;
                cellInfo.excelDateFormat = string.IsNullOrEmpty(attribute.displayFormat) ? ImportValue.DefaultDateFormat : attribute.displayFormat;

                for (int r = pair.Key.RowIndex; r < pair.Key.RowIndex + attribute.rowSpan && r < bodyInfo.RowCount; r++)
                {
                    for (int c = pair.Key.ColIndex; c < pair.Key.ColIndex + attribute.colSpan; c++)
                    {
                        bodyInfo.CellInfoList[r, c] = cellInfo;
                    }
                }
            }

            return bodyInfo;
        }

        internal int GetFooterRowSize()
        {
            return mFooter == null ? 0 : mFooter.ChildNodes.Count;
        }

        public void Dispose()
        {
            mBody = null;
            mFooter = null;
        }
    }
}
