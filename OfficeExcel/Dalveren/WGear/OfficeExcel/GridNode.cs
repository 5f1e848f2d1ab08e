using System;
using System.Collections.Generic;
using System.Xml;
using Dalveren.TalriZo.OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    /// <summary>
    /// grid xml 노드(header, gBody, subTotal, footer, row, 셀)의 속성.
    /// </summary>
    internal class GridNodeAttribute
    {
        internal string id;
        internal int colSpan = 1;
        internal int rowSpan = 1;
        internal int width;
        internal string value;
        internal string inputType;
        internal string textAlign;
        internal string dataType;
        internal string displayFormat;
        internal string expression;
        internal string targetColumnID;
    }

    /// <summary>
    /// grid xml 노드를 트리 구조로 파싱한 클래스.
    /// </summary>
    internal class GridNode
    {
        internal string Name;
        internal GridNodeAttribute Attribute = new GridNodeAttribute();
        internal List<GridNode> ChildNodes = new List<GridNode>();

        internal bool HasChildNodes
        {
            get { return ChildNodes.Count > 0; }
        }

        internal static bool TryParse(XmlNode xmlNode, out GridNode gridNode)
        {
            gridNode = null;
            try
            {
                if (xmlNode == null)
                {
                    return false;
                }

                gridNode = new GridNode();
                gridNode.Name = xmlNode.Name;

                if (xmlNode.Attributes != null)
                {
                    foreach (XmlAttribute attr in xmlNode.Attributes)
                    {
                        switch (attr.Name)
                        {
                            case "id":
                                gridNode.Attribute.id = attr.Value;
                                break;
                            case AttributeName.colSpan:
                                gridNode.Attribute.colSpan = Math.Max(1, int.Parse(attr.Value));
                                break;
                            case "rowSpan":
                                gridNode.Attribute.rowSpan = Math.Max(1, int.Parse(attr.Value));
                                break;
                            case "width":
                                gridNode.Attribute.width = int.Parse(attr.Value);
                                break;
                            case AttributeName.value:
                                gridNode.Attribute.value = attr.Value;
                                break;
                            case "inputType":
                                gridNode.Attribute.inputType = attr.Value;
                                break;
                            case "textAlign":
                                gridNode.Attribute.textAlign = attr.Value;
                                break;
                            case "dataType":
                                gridNode.Attribute.dataType = attr.Value;
                                break;
                            case "displayFormat":
                                gridNode.Attribute.displayFormat = attr.Value;
                                break;
                            case "expression":
                                gridNode.Attribute.expression = attr.Value;
                                break;
                            case AttributeName.targetColumnID:
                                gridNode.Attribute.targetColumnID = attr.Value;
                                break;
                        }
                    }
                }

                foreach (XmlNode child in xmlNode.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    GridNode childNode = null;
                    if (!TryParse(child, out childNode))
                    {
                        return false;
                    }
                    gridNode.ChildNodes.Add(childNode);
                }

                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                gridNode = null;
                return false;
            }
        }
    }
}
