/*
 * Describes one column's conversion rule: col_id names the column, type chooses a fixed transform
 * and mask holds ';'-separated formats.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Dalveren.Common;
using OfficeExcel;

namespace Dalveren.WGear.OfficeExcel
{
    internal class RequestInfo
    {
        internal RequestInfo()
        {
            col_id = string.Empty;
            mask = string.Empty;
            type = string.Empty;
        }

        internal void Initialize()
        {
            if (!string.IsNullOrEmpty(mask))
            {
                maskFormats = mask.Split(';');

                // A trailing ';' leaves an empty last part, which is dropped, so "###;##-##;"
                // gives two formats; empty parts elsewhere stay.
                if (string.IsNullOrEmpty(maskFormats[maskFormats.Length - 1]))
                {
                    Array.Resize<string>(ref maskFormats, maskFormats.Length - 1);
                }
            }
        }

        public string col_id;
        public string mask;
        public string type;

        internal string[] maskFormats;
    }
}
