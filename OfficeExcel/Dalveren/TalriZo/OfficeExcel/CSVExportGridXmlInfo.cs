using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using StringDecryptor = OfficeExcel.StringDecryptor;
using Dalveren.WGear.OfficeExcel;

/// <summary>
/// @file   CSVExportGridXmlInfo.cs
/// @date   2020-03-12
/// @brief  OPEN API에서 csvExportGrid() 호출 시 인자로 입력된 XML 문서를 파싱하여 데이터를 다루는 모듈
///
/// @details
/// csvExportGrid() 메서드 호출 시 아래와 같은 인자를 사용한다.
/// Hts용으로 사용할 XML문서는 Options, Header, Body태그가 반드시 들어 있어야 한다.
/// 
/// <send address="CSV/Export" link="false" id="CsvExportStringId1">
///     <xml><![CDATA[
///         <Root>
///             <Options>
///                 <Option name="fileName" value="데이터통합검색" />
///                 <Option name="showDialog" value="true" />
///                 <Option name="dialogFilter" value="CSV Files (Delimited)|*.csv" />
///                 <!-- csv output 으로 설정하려면 openFile 을 false 로 설정해야한다. -->
///                 <Option name="openFile" value="false" />
///                 <Option name="type"value="1" />
///                 <Option name="delim" value="," />
///                 <!-- removeColumns 추가 -->
///                 <Option name="removeColumns" value="3,8,9,11,15,16,17,20,23" />
///                 <Option name="header" value="1" />
///                 <Option name="hidden" value="1" />
///                 <!-- checkButton 추가-->
///                 <Option name="checkButton" value="0" />
///                 <!-- columnMove 추가-->
///                 <Option name="columnMove" value="false" />
///                 <Option name="columnOrder" value ="" />
///                 <!-- spanAll 추가-->
///                 <Option name="spanAll" value="false" />
///                 <Option name="aposPrefixOnNum" value="0" />
///                 <Option name="ignoreSpan" value="0" />
///                 <Option name="removeQuotation" value="0" />
///                 <Option name="removeNewLine" value="1" />
///                 <Option name="optionParam" value="대외비" />
///             </Options>
///             <Header>
///                 <Columns>
///                     <Column index="0" text="작업구분" width="80" height="20" align="center" />
///                     <Column index="1" text="담당자" width="80" height="20" align="center" />
///                     <Column index="2" text="최종변경일" width="175" height="20" align="center" />
///                     <Column index="3" text="작업자료" width="251" height="20" align="center" />
///                     <Column index="4" text="장비코드" width="80" height="20" align="center" />
///                     <Column index="5" text="시스템" width="80" height="20" align="center" />
///                     <Column index="6" text="서브시스템" width="80" height="20" align="center" />
///                     <Column index="7" text="장비" width="80" height="20" align="center" />
///                     <Column index="8" text="서명" width="80" height="20" align="center" />
///                 </Columns>
///             </Header>
///             <Body>
///                 <Columns>
///                     <Column index="0" printable="Y" />
///                     <Column index="1" printable="Y" />
///                     <Column index="2" printable="Y" />
///                     <Column index="3" printable="Y" />
///                 </Columns>
///                 <Rows>
///                     <Row type="ROW">
///                         <R0><![CDATA[소스통합 검색   ]]></R0>
///                         <R1><![CDATA[담당자 ]]></R1>
///                         <R2><![CDATA[2019/01/21 오후 01:29:37]]></R2>
///                         <R3><![CDATA[C:\작업\주요업무\데이터통합검색 ]]></R3>
///                     </Row>
///                 </Rows>
///             </Body>
///             <JArray>
///                 <JA id="">
///                     <![CDATA[[2, 5, 6, 11, 12, 13, 17, 18, 20, 21, 22, 23]]]>
///                 </JA>
///                 <JA id="columnOrder">
///                     <![CDATA[[]]]>
///                 </JA>
///                 <JA id="mergeRows">
///                     <![CDATA[[2, 5, 6, 11, 12, 13, 17, 18, 20, 21, 22, 23]]]>
///                 </JA>
///             </JArray>
///         </Root>
///     ]]></xml>
/// </send>
/// </summary>
namespace Dalveren.TalriZo.OfficeExcel
{
    class CSVExportGridXmlInfo
    {
        //Xml문서를 파싱하여 헤더, 바디 정보를 만들 XmlDocument형 변수
        private XmlDocument mXmlDoc = new XmlDocument();

        /// <summary>
        /// 이 클래스가 맡은 xmlDoc에 데이터를 세팅하고 Clip_Comment를 제거한다.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal bool SetData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            try
            {
                data = Util.RemoveComments(data.Replace(StringDecryptor.D("Ä¦}"), ""));                 //ClipComment의 시작 태그를 공백으로 대체
                data = Util.RemoveComments(data.Replace(StringDecryptor.D("Öâ}"), ""));         //ClipComment의 종료 태그를 공백으로 대체

                mXmlDoc.LoadXml(data);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Options 태그에 설정되어 있는 값을 CSVExportOptions 형태로 반환한다.
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        internal bool TryParseExportOptions(out CSVExportOptions options)
        {
            options = null;

            try
            {
                options = new CSVExportOptions();
                FieldInfo[] finfos = options.GetType().GetFields();

                XmlNodeList xmlNodeList = mXmlDoc.SelectNodes(StringDecryptor.D(""));    // Option 태그들
                foreach (FieldInfo finfo in finfos)
                {
                    foreach (XmlNode xnode in xmlNodeList)
                    {
                        if (xnode.Attributes != null && xnode.Attributes[StringDecryptor.D("")] != null
                            && xnode.Attributes[StringDecryptor.D("")].Value == finfo.Name)
                        {
                            // 인자가 없을 수 있기 때문에 try~catch를 개별로 설정한다.
                            try
                            {
                                if (xnode.Attributes[StringDecryptor.D("Åõ+uÿ")] != null && !string.IsNullOrEmpty(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value))
                                {
                                    finfo.SetValue(options, Convert.ChangeType(xnode.Attributes[StringDecryptor.D("Åõ+uÿ")].Value, finfo.FieldType));
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine(ex.Message);
                                Console.Error.WriteLine(ex.StackTrace);
                            }
                            break;
                        }
                    }
                }

                //convert
                ConvertValues(ref options);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// CSVExportOptions에서 숫자 외의 데이터를 숫자로 변경할 필요가 있는 데이터들을 변경한다.
        /// </summary>
        /// <param name="options"></param>
        private void ConvertValues(ref CSVExportOptions options)
        {
            // removeColumns
            int val = -1;

            List<int> removeColumnsList = new List<int>(); //[Gerrit #767] Checkbox Column 인덱스 정보도 GridXml 에 제공됨.

            //removeColumns 값이 먼저 수신되어도 columnOrder에 대한 값이 손상되지 않도록 한다.
            JArray removeColumnsArray = GetJArrayData(StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"), false, StringDecryptor.D(""));
            if (removeColumnsArray != null)
            {
                foreach (JToken removeColumn in removeColumnsArray)
                {
                    if (int.TryParse(removeColumn.ToString(), out val))
                    {
                        removeColumnsList.Add(val);
                    }
                }
                if (removeColumnsList.Count > 0)
                {
                    options.AddValue(StringDecryptor.D("Áñ*oì*\u00A0Qh¢Có'"), removeColumnsList);
                }
            }

            // columnOrder 의 값이 있으면 Members에 세팅해준다.
            if (options.columnMove == true && !string.IsNullOrEmpty(options.columnOrder))
            {
                string[] columnOrders = options.columnOrder.Split(',');
                List<int> columnOrderList = new List<int>();
                foreach (string columnOrder in columnOrders)
                {
                    if (int.TryParse(columnOrder, out val))
                    {
                        columnOrderList.Add(val);
                    }
                }
                if (columnOrderList.Count > 0)
                {
                    options.AddValue(StringDecryptor.D("Ðû+u÷!¬L`²\\"), columnOrderList);
                }
            }
        }
        /// <summary>
        /// csvExportGrid에서 Header에 해당하는 XmlNode를 반환
        /// </summary>
        /// <returns></returns>
        internal XmlNode GetHeaderInfo()
        {
            try
            {
                return mXmlDoc.SelectSingleNode(StringDecryptor.D(""));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// csvExportGrid에서 권장하는 방식인 Body를 가리키는 XmlNode를 반환하는 메서드
        /// </summary>
        /// <returns></returns>
        internal XmlNode GetBodyInfo()
        {
            try
            {
                return mXmlDoc.SelectSingleNode(StringDecryptor.D(""));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// - CSV export XML 문서에서 JArray 정보를 추출하는 메서드
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal JArray GetJArrayData(string value, bool useSeparator, string separator = ",")
        {
            XmlNode inNode = null;
            try
            {
                // jarray 하위 ja 태그들
                XmlNodeList xlist = mXmlDoc.SelectNodes(StringDecryptor.D(""));
                if (xlist != null)
                {
                    foreach (XmlNode xnode in xlist)
                    {
                        //해당되는 값을 찾으면
                        if (xnode.Attributes != null && xnode.Attributes[StringDecryptor.D("")] != null && xnode.Attributes[StringDecryptor.D("")].Value == value)
                        {
                            //jarray 내부의 xml 정보를 잘라와서 jarray로 파싱한다.
                            inNode = xnode.SelectSingleNode(StringDecryptor.D("Òæ5aã"));
                            if (!string.IsNullOrEmpty(inNode.InnerText) && inNode.InnerText.Length >= 4)
                            {
                                //using separator" 값의 존재여부에 따라 처리방식이 달라진다.

                                //separator을 사용하는 경우(CSVExportOptions.removeColumns)
                                //csvExportGrid에서 아래와 같이 주기적으로 들어오는 JArray의 타입은 list(int)이다.
                                //"[2, 5, 6, 11, 12, 13, 17, 18, 20, 21, 22, 23]"
                                //[Gerrit #767] Checkbox Column 인덱스 정보도 GridXml 에 제공됨, Clone 컬럼 숨김처리.

                                //separator을 사용하지 않는 경우(CSVExportOptions.columnOrder)
                                //csvExportGrid에서 아래와 같이 주기적으로 들어오는 JArray의 타입은 list(string)이다.
                                //"["asdf","asdfasdf","돌려돌려"]"
                                if (useSeparator)
                                {
                                    string[] splitItems = inNode.InnerText.Split(new[] { string.Format(StringDecryptor.D(""), separator) }, StringSplitOptions.None);
                                    //시작과 끝부분의 문자를 제거한다.
                                    if (splitItems[0].Contains(StringDecryptor.D("è¶")) && splitItems[splitItems.Length - 1].Contains(StringDecryptor.D("")))
                                    {
                                        splitItems[0] = splitItems[0].Trim().Substring(2);
                                        splitItems[splitItems.Length - 1] = splitItems[splitItems.Length - 1].Trim().Substring(0, splitItems[splitItems.Length - 1].Length - 2);
                                        //int 컬럼에 대한 배열로 만든다.
                                        return new JArray(splitItems);
                                    }
                                    return new JArray();
                                }
                                return JArray.Parse(inNode.InnerText);
                            }
                        }
                    }
                }


                return null;
            }
            catch (Exception ex)
            {
                if (inNode != null)
                {
                    Console.Error.WriteLine(StringDecryptor.D(""), inNode.InnerText.Length, inNode.InnerText);
                }
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                return null;
            }
        }
    }
}
