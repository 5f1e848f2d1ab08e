/*
 * Turns reflection data about a module's methods, events and properties into nested dictionaries
 * and anonymous objects that hold only type and parameter names, plus the IsStatic flag. Callers
 * fill the three lookup tables and call Parse. Dispose empties and drops the tables, so a Parse
 * after it returns only the ISSTATIC entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalveren.WGear
{
    class ModuleInfo : IDisposable
    {
        /// <summary>
        /// Keyed by strings the caller chooses. Parse uses these keys only for properties; methods
        /// and events are keyed again by their reflected Name.
        /// </summary>
        internal Dictionary<string, MethodInfo> MethodInfoList;
        internal Dictionary<string, EventInfo> EventInfoList;
        internal Dictionary<string, PropertyInfo> PropertyInfoList;
        internal ModuleState State;
        internal bool IsStatic = false;

        private bool disposedValue = false;

        /// <summary>
        /// Each section appears only when its table is non-null, and ISSTATIC is always added. Type
        /// names come from Type.Name, so they carry no namespace; for example, List&lt;int&gt;
        /// shows as List`1.
        /// </summary>
        internal object Parse()
        {
            var retObj = new Dictionary<string, object>();

            // These scratch lists are shared and cleared before each member. ToArray copies them,
            // so each stored object keeps its own arrays after the next Clear.
            List<string> ParameterTypeList = new List<string>();
            List<string> ParameterNameList = new List<string>();
            ParameterInfo[] ParameterInfoArray = null;

            if (MethodInfoList != null)
            {
                var newDic = new Dictionary<string, object>();
                object newObj = null;
                int DefaultValueCnt = 0;

                foreach (var item in MethodInfoList)
                {
                    ParameterTypeList.Clear();
                    ParameterNameList.Clear();
                    DefaultValueCnt = 0;

                    ParameterInfoArray = item.Value.GetParameters();
                    if (ParameterInfoArray.Length > 0)
                    {
                        foreach (var param in ParameterInfoArray)
                        {
                            ParameterTypeList.Add(param.ParameterType.Name);
                            ParameterNameList.Add(param.Name);

                            // Counts optional parameters. For (int a, int b = 2, string c = "x")
                            // the count is 2.
                            if (param.HasDefaultValue)
                            {
                                DefaultValueCnt++;
                            }
                        }
                    }
                    else
                    {
                        // A parameterless member gets one empty type name and no parameter names,
                        // so ParameterType has length 1 while ParameterName has length 0.
                        ParameterTypeList.Add("");
                    }

                    newObj = new
                    {
                        RetnType = item.Value.ReturnType.Name,
                        ParameterType = ParameterTypeList.ToArray(),
                        ParameterName = ParameterNameList.ToArray(),
                        DefaultValueCount = DefaultValueCnt
                    };
                    // Keyed by the method's Name rather than the table key, so two entries that
                    // name the same method make Add throw ArgumentException.
                    newDic.Add(item.Value.Name, newObj);
                }

                retObj.Add("METHODINFO", newDic);
            }

            if (EventInfoList != null)
            {
                var newDic = new Dictionary<string, object>();
                object newObj = null;

                foreach (var item in EventInfoList)
                {
                    ParameterTypeList.Clear();
                    ParameterNameList.Clear();

                    // The delegate type's Invoke method carries the handler signature. For
                    // EventHandler this gives the types Object and EventArgs with the names sender
                    // and e.
                    ParameterInfoArray = item.Value.EventHandlerType.GetMethod("Invoke").GetParameters();
                    if (ParameterInfoArray.Length > 0)
                    {
                        foreach (var param in ParameterInfoArray)
                        {
                            ParameterTypeList.Add(param.ParameterType.Name);
                            ParameterNameList.Add(param.Name);
                        }
                    }
                    else
                    {
                        ParameterTypeList.Add("");
                    }

                    newObj = new
                    {
                        EventName = item.Value.Name,
                        ParameterType = ParameterTypeList.ToArray(),
                        ParameterName = ParameterNameList.ToArray()
                    };
                    newDic.Add(item.Value.Name, newObj);
                }

                retObj.Add("EVENTINFO", newDic);
            }

            if (PropertyInfoList != null)
            {
                var newDic = new Dictionary<string, object>();

                foreach (var item in PropertyInfoList)
                {
                    // Property entries map straight to the type name string, not to an object like
                    // methods and events.
                    newDic.Add(item.Key, item.Value.PropertyType.Name);
                }

                retObj.Add("PROPERTYINFO", newDic);
            }

            retObj.Add("ISSTATIC", IsStatic);

            ParameterTypeList.Clear();
            ParameterNameList.Clear();

            return retObj;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue flag makes repeated calls do nothing; the tables are emptied and
            // nulled only once.
            if (!disposedValue)
            {
                if (MethodInfoList != null)
                {
                    MethodInfoList.Clear();
                    MethodInfoList = null;
                }
                if (EventInfoList != null)
                {
                    EventInfoList.Clear();
                    EventInfoList = null;
                }
                if (PropertyInfoList != null)
                {
                    PropertyInfoList.Clear();
                    PropertyInfoList = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
