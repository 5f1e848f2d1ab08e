/*
 * Holds per-section column rules and applies them to single cell strings. The four RequestInfo
 * arrays (header, body, subtotal, footer) are public fields, and Initialize must run first so that
 * each RequestInfo splits its mask into maskFormats. GetRequestInfo then picks a rule by section
 * name and column id. ConvertValueByRequestInfo applies either that rule's type-based transform or
 * its mask formats.
 */
using System;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Dalveren.Common;
using OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class ProviderRequest
    {
        internal const string HEADER = "header";
        internal const string BODY = "body";
        internal const string SUBTOTAL = "subtotal";
        internal const string FOOTER = "footer";

        /// <summary>
        /// Any section may stay null, and Initialize and the lookups skip a null array. A null
        /// entry inside an array makes them throw.
        /// </summary>
        public RequestInfo[] header;
        public RequestInfo[] body;
        public RequestInfo[] subTotal;
        public RequestInfo[] footer;

        internal ProviderRequest()
        {
            header = null;
            body = null;
            subTotal = null;
            footer = null;
        }
        
        /// <summary>
        /// Without this call maskFormats stays null, and mask conversion then returns values
        /// unchanged.
        /// </summary>
        internal void Initialize()
        {
            Initialize(header);
            Initialize(body);
            Initialize(subTotal);
            Initialize(footer);
        }

        void Initialize(RequestInfo[] requestInfos)
        {
            if (requestInfos != null)
            {
                foreach (RequestInfo requestInfo in requestInfos)
                {
                    requestInfo.Initialize();
                }
            }
        }

        /// <summary>
        /// A name matching none of the section keys, a null section, or a column id found in no
        /// entry all give null.
        /// </summary>
        internal RequestInfo GetRequestInfo(string name, string colId)
        {
            if (name == StringDecryptor.D("Ûñ&dÿ="))
            {
                return GetRequestInfo(header, colId);
            }
            else if (name == StringDecryptor.D("Ñû#y"))
            {
                return GetRequestInfo(body, colId);
            }
            else if (name == StringDecryptor.D(""))
            {
                return GetRequestInfo(subTotal, colId);
            }
            else if (name == StringDecryptor.D("Õû(tÿ="))
            {
                return GetRequestInfo(footer, colId);
            }
            else
            {
                return null;
            }
        }

        RequestInfo GetRequestInfo(RequestInfo[] requestInfos, string colId)
        {
            if (requestInfos == null)
            {
                return null;
            }

            for (int i = 0; i < requestInfos.Length; i++)
            {
                RequestInfo requestInfo = requestInfos[i];
                // The match is ordinal and case-sensitive. The first entry with that col_id wins,
                // so later duplicates are never returned.
                if (requestInfo.col_id.Equals(colId))
                {
                    return requestInfo;
                }
            }

            return null;
        }

        internal static string ConvertValueByRequestInfo(string value, RequestInfo requestInfo)
        {
            if (requestInfo == null)
            {
                return value;
            }

            // A non-empty type takes precedence, and the masks are used only when type is null or
            // empty.
            if (string.IsNullOrEmpty(requestInfo.type))
            {
                return ConvertValueByMaskFormats(value, requestInfo.maskFormats);
            }
            else
            {
                return ConvertValueByType(value, requestInfo.type);
            }
        }

        static string ConvertValueByType(string value, string type)
        {
            StringBuilder sb = new StringBuilder();
            int atIndex = -1;
            int i;

            // Only this one type name is transformed, and any other type returns the value as is.
            if (type == StringDecryptor.D("Öù&iö"))
            {
                atIndex = -1;

                // The first two characters are kept. Every later one becomes '*' until an '@' at
                // index 1 or beyond is seen, and from that '@' on everything is kept, e.g.
                // "abcd@ef" gives "ab**@ef". An '@' at index 0 leaves atIndex at 0, so masking
                // continues.
                for (i = 0; i < value.Length; i++)
                {
                    if (value[i] == '@')
                    {
                        atIndex = i;
                    }

                    if (i >= 2 && atIndex <= 0)
                    {
                        sb.Append('*');
                    }
                    else
                    {
                        sb.Append(value[i]);
                    }
                }
            }
            else
            {
                return value;
            }

            return sb.ToString();
        }

        static string ConvertValueByMaskFormats(string value, string[] maskFormats)
        {
            if (maskFormats == null || maskFormats.Length == 0)
            {
                return value;
            }

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            string maskFormat = null;
            // A single format is used whatever the value length, while with several the value
            // length selects one.
            if (maskFormats.Length == 1)
            {
                maskFormat = maskFormats[0];
            }
            else
            {
                // There is no break, so the last matching format wins. Formats taking the Contains
                // branch match on total length, and the others match when the value length equals
                // their count of '#'; e.g. "###-####" splits into 8 parts, has 7 '#', and matches
                // a 7-character value.
                foreach (string s in maskFormats)
                {
                    if (s.Contains(StringDecryptor.D("")))
                    {
                        if (value.Length == s.Length)
                        {
                            maskFormat = s;
                        }
                    }
                    else
                    {
                        string[] numberMaskFormat = s.Split('#');
                        if (value.Length == (numberMaskFormat.Length - 1))
                        {
                            maskFormat = s;
                        }
                    }
                }
            }

            // When no format matches, the value is returned unchanged after logging.
            if (string.IsNullOrEmpty(maskFormat))
            {
                Console.Error.WriteLine(StringDecryptor.D(""));
                return value;
            }

            try
            {
                // Same length: each '#' copies the value character at that position, and any other
                // mask character replaces it; e.g. mask "##**##" on "123456" gives "12**56".
                if (maskFormat.Length == value.Length)
                {
                    int index = 0;
                    StringBuilder sb = new StringBuilder();

                    foreach (char c in maskFormat)
                    {
                        if (c == '#')
                        {
                            sb.Append(value[index]);
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        index++;
                    }

                    return sb.ToString();
                }
                else if (maskFormat.Length > value.Length)
                {
                    StringBuilder sb = new StringBuilder();
                    int index = 0;

                    foreach (char c in maskFormat)
                    {
                        switch (c)
                        {
                            case '#':
                                if (index >= value.Length)
                                {
                                    continue;
                                }

                                sb.Append(value[index]);
                                index++;
                                break;
                            case '*':
                                sb.Append(c);
                                index++;
                                break;
                            default:
                                sb.Append(c);
                                break;
                        }
                    }

                    return sb.ToString();
                }
                else
                {
                    // Mask shorter than value: only the first and last runs of '#' are located,
                    // and the last run is shifted to line up with the end of the value. The output
                    // keeps the value length, with '*' everywhere outside those runs, and non-'#'
                    // mask characters are never written.
                    int index = 0;

                    int[] firstMarkIndex = new int[] { -1, -1 };
                    int[] secondMarkIndex = new int[] { -1, -1 };

                    // With no '#' at all, every index stays -1 and the whole value becomes '*'.
                    firstMarkIndex[0] = maskFormat.IndexOf('#', 0);

                    if (firstMarkIndex[0] >= 0)
                    {
                        int markIndex = firstMarkIndex[0];

                        // Extends the first run while the next '#' is directly adjacent, leaving
                        // firstMarkIndex as the start and end of that run.
                        do
                        {
                            firstMarkIndex[1] = markIndex;
                            markIndex = maskFormat.IndexOf('#', firstMarkIndex[1] + 1);
                        } while (markIndex == 0 || markIndex == firstMarkIndex[1] + 1);
                    }

                    secondMarkIndex[1] = maskFormat.LastIndexOf('#', maskFormat.Length - 1);

                    if (secondMarkIndex[1] == firstMarkIndex[1])
                    {
                        secondMarkIndex[0] = firstMarkIndex[0];
                    }
                    else if (secondMarkIndex[1] > 0)
                    {
                        int markIndex = secondMarkIndex[1];

                        // IndexOf searches forward from one position back, so it returns that
                        // position only when it holds '#'. Otherwise it returns the current index
                        // and the loop stops at the start of the last run.
                        do
                        {
                            secondMarkIndex[0] = markIndex;
                            markIndex = maskFormat.IndexOf('#', secondMarkIndex[0] - 1);
                        } while (markIndex == 0 || markIndex == secondMarkIndex[0] - 1);
                    }

                    // When there is only one run, it is kept only as the second run so that it
                    // gets end-aligned.
                    if (firstMarkIndex[0] == secondMarkIndex[0])
                    {
                        firstMarkIndex[0] = -1;
                        firstMarkIndex[1] = -1;
                    }

                    // The shift is the value's extra length, and a run starting at index 0 is not
                    // shifted. E.g. mask "##***##" on "123456789" has runs [0,1] and [5,6], the
                    // second moves to [7,8], and the result is "12*****89".
                    if (secondMarkIndex[0] > 0)
                    {
                        secondMarkIndex[0] += (value.Length - maskFormat.Length);
                        secondMarkIndex[1] += (value.Length - maskFormat.Length);
                    }

                    StringBuilder sb = new StringBuilder();

                    for (index = 0; index < value.Length; index++)
                    {
                        if (!((index >= firstMarkIndex[0] && index <= firstMarkIndex[1]) || (index >= secondMarkIndex[0] && index <= secondMarkIndex[1])))
                        {
                            sb.Append('*');
                        }
                        else
                        {
                            sb.Append(value[index]);
                        }
                    }

                    return sb.ToString();
                }
            }
            catch (Exception e)
            {
                // Any failure while applying the mask is logged and the value is returned
                // unchanged.
                Console.Error.WriteLine(StringDecryptor.D(""), value, maskFormat);
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                return value;
            }
        }
    }
}
