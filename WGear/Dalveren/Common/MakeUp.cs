/*
 * Builds result dictionaries with a numeric "code", a "status" string and optional "data", turns
 * flat key/value arrays into dictionaries, and checks whether a result reports success. MakeResult
 * fills in a status from the code when none is given, and IsOK reads the "code" entry back.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalveren.Common
{
    internal class MakeUp
    {
        internal const int OK = 0;
        internal const int ERROR = -1;

        internal static int RET_OK = 0;
        internal static string STATUS_OK = "OK";
        internal static int RET_ERROR = -1;
        internal static string STATUS_ERROR = "ERROR";
        internal static int RET_WARNNING = 1;
        internal static string STATUS_WARNNING = "WARNNING";

        internal static object MakeResult(int nCode, object data = null, string strStatus = "")
        {
            Dictionary<string, object> dictHeader = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(strStatus))
            {
                // A code of 0 gives "OK", any negative code gives "ERROR", and a positive code
                // such as 1 gives "WARNNING".
                strStatus = (nCode == RET_OK) ? STATUS_OK : ((nCode < 0) ? STATUS_ERROR : STATUS_WARNNING);
            }

            dictHeader.Add("code", nCode);
            dictHeader.Add("status", strStatus);

            if (data != null)
            {
                dictHeader.Add("data", data);
            }

            return dictHeader;
        }

        internal static object MakeDictionary(object[] data)
        {
            Dictionary<string, object> dictData = new Dictionary<string, object>();

            // Items are read in pairs as key then value, so {"a", 1, "b"} yields a=1 and b=null; a
            // repeated key makes Add throw.
            for (int i = 0; i < data.Length; i += 2)
            {
                dictData.Add(data[i].ToString(), data.ElementAtOrDefault(i + 1));
            }

            return dictData;
        }

        internal static bool IsOK(Dictionary<string, object> dicReturn)
        {
            if (dicReturn != null && dicReturn.ContainsKey("code"))
            {
                // A "code" that is not a boxed int throws InvalidCastException when unboxed.
                if ((int)dicReturn["code"] == MakeUp.OK)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
