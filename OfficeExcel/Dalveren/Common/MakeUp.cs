/*
 * Builds and reads result dictionaries: MakeResult stores a code, a status text and optional data
 * under fixed keys, IsOK compares that code with RET_OK, and MakeDictionary pairs up a flat
 * key/value array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeExcel;

namespace Dalveren.Common
{
    class MakeUp
    {
        internal const int OK = 0;
        internal const int ERROR = -1;

        internal static int RET_OK = 0;
        internal static String STATUS_OK = StringDecryptor.D("üß");

        internal static int RET_ERROR = -1;
        internal static String STATUS_ERROR = StringDecryptor.D("");

        internal static int RET_WARNNING = 1;
        internal static String STATUS_WARNNING = StringDecryptor.D("");


        internal static object MakeResult(int nCode, object data = null, string strStatus = "")
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(strStatus))
            {
                // Without a status, RET_OK picks STATUS_OK, a negative code picks STATUS_ERROR and
                // a positive one picks STATUS_WARNNING.
                strStatus = (nCode == RET_OK) ? STATUS_OK : ((nCode < 0) ? STATUS_ERROR : STATUS_WARNNING);
            }

            dic.Add(StringDecryptor.D("Ðû#e"), nCode);
            dic.Add(StringDecryptor.D("Àà&tï<"), strStatus);

            if (data != null) dic.Add(StringDecryptor.D("×õ3a"), data);

            return dic;
        }

        internal static object MakeDictionary(object[] data)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            for (int i = 0; i < data.Length; i += 2)
            {
                // Even slots are keys and odd slots are values. An odd length leaves the last key
                // with a null value, and a repeated key makes Add throw.
                dic.Add(data[i].ToString(), data.ElementAtOrDefault(i + 1));
            }

            return dic;
        }

        internal static bool IsOK(Dictionary<string, object> dicReturn)
        {
            if (dicReturn != null && dicReturn.ContainsKey(StringDecryptor.D("Ðû#e")))
            {
                // The cast needs a boxed int, as MakeResult stores it, and any other type throws.
                if ((int)dicReturn[StringDecryptor.D("Ðû#e")] == RET_OK) return true;
            }

            return false;
        }
    }
}
