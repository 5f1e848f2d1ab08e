/*
 * Loads the extension libraries listed in configuration and routes calls to them by name.
 * Construction reads Config.ExternList and probes each file to decide how it can be driven: as a
 * type library, a managed assembly or a native DLL. It then stores one ExternCore per unique name
 * in MC_ExternList, the table every other method looks up. A caller opens an entry with MC_Open,
 * which returns its method, event and property tables and registers a message function.
 * MC_GetValue, MC_SetValue, MC_Command, MC_CommandSync and MC_Listener then act on that entry
 * through its ExternForm, and non-null results pass through EF_ConvertType. MC_Close disposes one
 * entry and stores a fresh one in its place, while Dispose tears down the whole table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;

namespace Dalveren.WGearCore
{
    /// <summary>
    /// State is the extern table, its init flag and the dispose flag. MC_Listener, MC_GetValue,
    /// MC_SetValue, MC_Command, MC_CommandSync and MC_Open check MC_InitStatus first, so an
    /// instance whose start failed answers them with null. The list, close and message helpers
    /// check only the table.
    /// </summary>
    internal class ModuleCore : IDisposable
    {
        /// <summary>
        /// Sentinel compared with EventCallback.ToString() in MC_Listener: passing the string
        /// "remove" as the callback asks for removal instead of registration. A delegate's ToString
        /// gives its type name, so a real callback never matches it.
        /// </summary>
        private const string EVENT_CALLBACK_REMOVE  = "remove";
        private const string REQUEST_UNKNOWN        = "The request is not exist.";
        /// <summary>
        /// Maps each extern name to its ExternCore. The name comes from MC_GetExternName, or is the
        /// path of a virtual item. The table is null before MC_Init runs and after Dispose. Names
        /// are unique because both insertion paths in MC_SetExternList check ContainsKey before
        /// adding.
        /// </summary>
        internal Dictionary<string, ExternCore> MC_ExternList = null;
        /// <summary>
        /// Set only after MC_Init has filled MC_ExternList, and cleared by Dispose; the guarded
        /// entry points return null while it is false.
        /// </summary>
        internal bool MC_InitStatus = false;

        public ModuleCore()
        {
            // The status returned by MC_Init is dropped here, so a caller can detect a failed
            // start only through MC_InitStatus staying false.
            MC_Init();
        }

        /* Dispose can be called multiple times. */
        private bool disposedValue = false; // To detect redundant calls
        /// <summary>
        /// Disposes each ExternCore before clearing and dropping the table, so every entry is
        /// released together. When init never succeeded, it returns early without setting
        /// disposedValue, so a later call runs the same check again. A call after a full dispose
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {

                if (disposing)
                {
                    if(!MC_InitStatus)
                    {
                        return;
                    }
                    
                    if(MC_ExternList != null)
                    {
                        //Remove & Dispose All Generated Toolkit-Instances.
                        foreach (KeyValuePair<string, ExternCore> item in MC_ExternList)
                        {
                            item.Value.Dispose();
                        }

                        if(MC_ExternList.Count > 0) MC_ExternList.Clear();
                        // With the table set to null, MC_GetExternList returns null from here on.
                        MC_ExternList = null;
                    }
                    
                    MC_InitStatus = false;
                }

                disposedValue = true;
            }
        }
        public void Dispose() { Dispose(true); }

        /// <summary>
        /// Refuses a second run with FAIL_MODULE so the table is not rebuilt over live entries. It
        /// creates an empty table and fills it from configuration by calling MC_SetExternList with
        /// AddItem false, a mode in which the ExternItem argument is not read. MC_InitStatus is set
        /// only when that call reports success.
        /// </summary>
        private WgearError MC_Init()
        {
            WgearError error = WgearError.SUCCESS;
            if (MC_InitStatus == true)
            {
                error = WgearError.FAIL_MODULE;
                return error;
            }

            // 구성 파일 값으로 Service 확장기능 채우기.
            MC_ExternList = new Dictionary<string, ExternCore>();

            if (true != MC_SetExternList(default(ExternItem), false))
            {
                error = WgearError.FAIL;
                return error;
            }

            MC_InitStatus = true;
            error = WgearError.SUCCESS;
            return error;
        }
        /// <summary>
        /// Returns a new array of the current names, an empty array for an empty table, or null
        /// once the table is gone, as after Dispose.
        /// </summary>
        internal string[] MC_GetExternList()
        {
            string[] names = null;

            if (MC_ExternList == null)
            {
                return names;
            }

            names = MC_ExternList.Keys.ToArray<string>();

            return names;
        }

        /// <summary>
        /// Has two modes chosen by AddItem. With true it registers the single ExternItem passed in,
        /// and returns false when the resolved name is empty or already present. With false it
        /// ignores that argument and walks Config.ExternList: it resolves each entry to a file
        /// path, probes the file for a name and level, and adds it. That mode returns true whatever
        /// it found, even when no file was added.
        /// </summary>
        private bool MC_SetExternList(ExternItem ExternItem, bool AddItem)
        {
            String name = String.Empty;

            if (AddItem)
            {
                // A virtual item has no file to probe, so its path string serves directly as its
                // name and its Level is kept as given.
                if (ExternItem.Family == ExternFamily.EXTERN_VIRTUAL)
                {
                    name = ExternItem.Path;
                }
                else
                {
                    // The probed level is written through out into the item's Level field, so the
                    // ExternCore built just below already carries it.
                    name = MC_GetExternName(ExternItem.Family, ExternItem.Path
                                            , ExternItem.LibName, out ExternItem.Level);
                }

                ExternCore extern_core = new ExternCore(name, ExternItem);
                if (!String.IsNullOrEmpty(name))
                {
                    if (!MC_ExternList.ContainsKey(name))
                    {
                        MC_ExternList.Add(name, extern_core);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            //구성 파일의 모든 정보를 읽어서 Service 리스트를 만든다.
            else
            {
                List<ExternItem> extern_holder = new List<ExternItem>();
                String file = String.Empty;
                ExternItem ex_item;
                ex_item = default(ExternItem);
                String link = default(String);

                // Each configuration entry is a dictionary read by the Config.PATH,
                // Config.FILENAME and Config.LIBNAME keys; a missing key makes the indexer throw
                // KeyNotFoundException.
                foreach (Dictionary<string, string> item in Config.ExternList)
                {
                    // Environment variables written as %NAME% are expanded before the path is
                    // judged rooted or relative.
                    link = Environment.ExpandEnvironmentVariables(item[Config.PATH]);
                    // Three ways to build the file path. A rooted link is combined with the file
                    // name alone. A relative link is placed under Config.HOME_PATH, so link "lib"
                    // and file "a.dll" give HOME_PATH\lib\a.dll. An empty link puts the file
                    // directly in HOME_PATH.
                    if (!String.IsNullOrEmpty(link))
                    {
                        //PC 초기화를 하는 경우에는 link에 절대 경로가 설정 되거나.
                        //그것이 아니면 ADP의 설치 경로를 기준으로 상대 경로 계산하여 처리 한다.
                        if (Path.IsPathRooted(link))
                        {
                            file = Path.Combine(link, item[Config.FILENAME]);
                        }
                        else
                        {
                            file = Path.Combine(Config.HOME_PATH, link, item[Config.FILENAME]);
                        }
                    }
                    else
                    {
                        file = Path.Combine(Config.HOME_PATH, item[Config.FILENAME]);
                    }

                    if (File.Exists(file))
                    {
                        // Entries from configuration are always created as EXTERN_SERVICE with
                        // level none; the real level comes from the probe below.
                        ex_item = new ExternItem(ExternFamily.EXTERN_SERVICE, ExternLevel.none, file, item[Config.LIBNAME]);

                        if (ex_item.Family == ExternFamily.EXTERN_VIRTUAL)
                        {
                            name = ex_item.Path;
                        }
                        else
                        {
                            name = MC_GetExternName(ex_item.Family, ex_item.Path
                                                    , ex_item.LibName, out ex_item.Level);
                        }
                        // A file that yields no name is skipped without a message, such as one
                        // that is neither a type library, a managed assembly nor loadable as a
                        // native library.
                        if (String.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                        // A duplicate name keeps the file loaded first and silently drops the
                        // later one.
                        if (!MC_ExternList.ContainsKey(name))
                        {
                            ExternCore extern_core = new ExternCore(name, ex_item);
                            MC_ExternList.Add(name, extern_core);
                        }
                    }
                    else
                    {
                        // A missing file only produces a console line; loading continues with the
                        // next entry.
                        Console.WriteLine(file + " file is not exist!");
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Registers or removes the callback for one event of one extern. The choice rests on
        /// EventCallback.ToString(): the string "remove" selects removal, and anything else is
        /// treated as a callback to add. Results are null when the module is not initialised or the
        /// callback is null, and the string "Unknown Extern Library" for an unknown name. A refused
        /// change gives false and a completed one gives true.
        /// </summary>
        internal object MC_Listener(string ExternName, string EventName, object EventCallback)
        {
            object result_invoke = null;
            if (MC_InitStatus == false)
            {
                return result_invoke;
            }
            if (EventCallback == null)
            {
                return result_invoke;
            }
            if (EventCallback.ToString() == EVENT_CALLBACK_REMOVE)
            {
                result_invoke = MC_RemoveEventCallback(ExternName, EventName);
            }
            else
            {
                result_invoke = MC_AddEventCallback(ExternName, EventName, EventCallback);
            }
            
            return result_invoke;
        }
        /// <summary>
        /// Reads one property of an opened extern. Null comes back for an uninitialised module, an
        /// empty or unknown name, an extern without a form, or a property missing from either
        /// table. How it reads depends on the item's Level, while device and virtual families read
        /// nothing and return null. A non-null value, including the unknown-level message string,
        /// goes through EF_ConvertType before return.
        /// </summary>
        internal async Task<object> MC_GetValue(string ExternName, string PropertyName, object[] PropertyValue)
        {
            if (MC_InitStatus == false)
            {
                return null;
            }
            // Checking ContainsKey before indexing keeps the dictionary lookups below from
            // throwing KeyNotFoundException.
            if (String.IsNullOrEmpty(ExternName) || String.IsNullOrEmpty(PropertyName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }
            Object result_invoke = null;
            // mExternForm may be null, which the check inside the try turns into a null result.
            ExternForm extern_lib = MC_ExternList[ExternName].mExternForm;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;

            try
            {
                if (extern_lib != null)
                {
                    //If no function name is exist in list, retuen not support
                    if (extern_lib.mPropertyInfos == null || !extern_lib.mPropertyInfos.ContainsKey(PropertyName))
                    {
                        return result_invoke;
                    }
                    if (extern_lib.mPropertyInstances == null || !extern_lib.mPropertyInstances.ContainsKey(PropertyName))
                    {
                        return result_invoke;
                    }
                    // Property access relies on two tables keyed by property name: the object that
                    // owns the property, and its PropertyInfo. Both must hold the name, so they
                    // have to be filled together.
                    Object property_instance = extern_lib.mPropertyInstances[PropertyName];
                    PropertyInfo property_info = extern_lib.mPropertyInfos[PropertyName];

                    switch (ex_item.Family)
                    {
                        case ExternFamily.EXTERN_SERVICE:
                            switch (ex_item.Level)
                            {
                                case ExternLevel.LIBRARY_MANAGED:
                                    // For LIBRARY_MANAGED the getter is resolved by name on the
                                    // instance's runtime type, with PropertyValue passed as the
                                    // argument list. An indexed property can therefore be read by
                                    // supplying its index values.
                                    result_invoke = await Task.Run(() =>
                                        property_instance.GetType().InvokeMember(PropertyName
                                            , BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty
                                                , null, property_instance, PropertyValue)
                                    );
                                    break;
                                case ExternLevel.OBJECT_MANAGED:
                                case ExternLevel.LIBRARY_ASSEMBLY:
                                    // These two levels read through the cached PropertyInfo of the
                                    // stored instance, and PropertyValue is not used.
                                    result_invoke = await Task.Run(() => property_info.GetValue(property_instance));
                                    break;
                                default:
                                    // An unknown level raises no error here: the caller receives a
                                    // message string instead of a value, and has to tell it apart
                                    // from a genuine string property.
                                    result_invoke = "Unknown property item 'name=" + PropertyName + "' on the extern package '" + ExternName;
                                    break;
                            }
                            break;
                        case ExternFamily.EXTERN_DEVICE:
                            break;
                        case ExternFamily.EXTERN_VIRTUAL:
                            break;
                    }

                    // Conversion runs only on non-null results, so null from a getter or from an
                    // unhandled family is returned unchanged.
                    if (result_invoke != null)
                        result_invoke = extern_lib.EF_ConvertType(result_invoke);

                }
            }
            catch (Exception ex)
            {
                // Logs the member name and the inner exception, which reflection invocation uses
                // to carry what the target itself threw. It then throws a new plain Exception
                // holding only the outer message, so the original type and stack survive only in
                // the stderr log.
                Console.Error.WriteLine("Module Core occurs exception on {0}.{1}.", ExternName, PropertyName);
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.Message);
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.StackTrace);
                }
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                throw new Exception(ex.Message);
            }
            return result_invoke;
        }
        /// <summary>
        /// Writes one property of an opened extern, with the same guards and null results as
        /// MC_GetValue. For OBJECT_MANAGED and LIBRARY_ASSEMBLY it returns true once the set
        /// completes. For LIBRARY_MANAGED it returns whatever InvokeMember gives back, passed
        /// through EF_ConvertType when non-null.
        /// </summary>
        internal async Task<object> MC_SetValue(string ExternName, string PropertyName, object[] PropertyValue)
        {
            if (MC_InitStatus == false)
            {
                return null;
            }
            if (String.IsNullOrEmpty(ExternName) || String.IsNullOrEmpty(PropertyName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }
            Object result_invoke = null;
            ExternForm extern_lib = MC_ExternList[ExternName].mExternForm;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;

            try
            {
                if (extern_lib != null)
                {
                    //If no function name is exist in list, retuen not support
                    if (extern_lib.mPropertyInfos == null || !extern_lib.mPropertyInfos.ContainsKey(PropertyName))
                    {
                        return result_invoke;
                    }
                    if (extern_lib.mPropertyInstances == null || !extern_lib.mPropertyInstances.ContainsKey(PropertyName))
                    {
                        return result_invoke;
                    }
                    Object property_instance = extern_lib.mPropertyInstances[PropertyName];
                    PropertyInfo property_info = extern_lib.mPropertyInfos[PropertyName];

                    switch (ex_item.Family)
                    {
                        case ExternFamily.EXTERN_SERVICE:
                            switch (ex_item.Level)
                            {
                                case ExternLevel.LIBRARY_MANAGED:
                                    // PropertyValue is handed over whole: for a plain property it
                                    // carries just the new value, and for an indexed one the index
                                    // values followed by the value.
                                    result_invoke = await Task.Run(() =>
                                        property_instance.GetType().InvokeMember(PropertyName
                                            , BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty
                                                , null, property_instance, PropertyValue)
                                    );
                                    break;
                                case ExternLevel.OBJECT_MANAGED:
                                case ExternLevel.LIBRARY_ASSEMBLY:
                                    // Only PropertyValue[0] is used, converted first to the
                                    // property's declared type; the string "42" becomes the int 42
                                    // for an Int32 property. A null or empty array, or a value
                                    // Convert.ChangeType cannot turn into that type, throws and
                                    // reaches the catch below.
                                    await Task.Run(() =>
                                        property_info.SetValue(property_instance,
                                            Convert.ChangeType(PropertyValue[0], property_info.PropertyType)));
                                    result_invoke = true;
                                    break;
                                default:
                                    result_invoke = "Unknown property item 'name=" + PropertyName + "' on the extern package '" + ExternName;
                                    break;
                            }
                            break;
                        case ExternFamily.EXTERN_DEVICE:
                            break;
                        case ExternFamily.EXTERN_VIRTUAL:
                            break;
                    }
                    if (result_invoke != null)
                        result_invoke = extern_lib.EF_ConvertType(result_invoke);
                }
            }
            catch (Exception ex)
            {
                // Same reporting as in MC_GetValue: details go to stderr and a plain Exception
                // with the message is thrown again.
                Console.Error.WriteLine("Module Core occurs exception on {0}.{1}.", ExternName, PropertyName);
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.Message);
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.StackTrace);
                }
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                throw new Exception(ex.Message);
            }
            return result_invoke;
        }
        /// <summary>
        /// Runs one method of an opened extern asynchronously and returns its converted result. The
        /// guards match MC_GetValue but use the method info and instance tables. EF_InvokeMethod
        /// performs the call itself, while this method picks the thread, logs timing and converts
        /// the result. Device and virtual families return null. An unknown level throws inside the
        /// try, so it comes out as a plain rethrown Exception.
        /// </summary>
        internal async Task<object> MC_Command(string ExternName, string MethodName, object[] MethodParams)
        {
            if (MC_InitStatus == false)
            {
                return null;
            }
            if (String.IsNullOrEmpty(ExternName) || String.IsNullOrEmpty(MethodName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }
            Object result_invoke = null;
            ExternForm extern_lib = MC_ExternList[ExternName].mExternForm;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;

            try
            {
                if (extern_lib != null)
                {
                    //If no function name is exist in list, retuen not support
                    if (extern_lib.mMethodInfos == null || !extern_lib.mMethodInfos.ContainsKey(MethodName))
                    {
                        return result_invoke;
                    }
                    if (extern_lib.mMethodInstances == null || !extern_lib.mMethodInstances.ContainsKey(MethodName))
                    {
                        return result_invoke;
                    }
                    switch (ex_item.Family)
                    {
                        case ExternFamily.EXTERN_SERVICE:
                            switch (ex_item.Level)
                            {
                                case ExternLevel.LIBRARY_MANAGED:
                                case ExternLevel.OBJECT_MANAGED:
                                case ExternLevel.LIBRARY_ASSEMBLY:
                                    // The start and end lines print the clock's minutes, seconds
                                    // and milliseconds and the extern name to standard output
                                    // around each supported service call.
                                    Console.WriteLine("--- invoke of {0} on {1} start ---", DateTime.Now.ToString("mm:ss.fff"), ExternName, MethodName);

                                    // LongRunning hints that the call should get a thread of its
                                    // own rather than hold a thread-pool worker during a slow
                                    // library call. TaskScheduler.Current lets a caller already
                                    // running in a task on a custom scheduler stay on that
                                    // scheduler.
                                    result_invoke = await Task.Factory.StartNew<object>(()
                                                    => extern_lib.EF_InvokeMethod(MethodName, MethodParams),
                                                    CancellationToken.None, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning, TaskScheduler.Current);
                                    Console.WriteLine("--- invoke of {0} on {1} end ---", DateTime.Now.ToString("mm:ss.fff"), ExternName, MethodName);
                                    break;
                                default:
                                    throw new Exception("Unknown method item 'name=" + MethodName + "' on the extern package '" + ExternName);
                            }
                            break;
                        case ExternFamily.EXTERN_DEVICE:
                            break;
                        case ExternFamily.EXTERN_VIRTUAL:
                            break;
                    }
                    if (result_invoke != null)
                        result_invoke = extern_lib.EF_ConvertType(result_invoke);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Module Core occurs exception on {0}.{1}.", ExternName, MethodName);
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.Message);
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.StackTrace);
                }
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                throw new Exception(ex.Message);
            }
            return result_invoke;
        }
        /// <summary>
        /// Same guards, dispatch, conversion and error reporting as MC_Command, but EF_InvokeMethod
        /// runs on the caller's thread with no timing lines, so the caller blocks for the whole
        /// call.
        /// </summary>
        internal object MC_CommandSync(string ExternName, string MethodName, object[] MethodParams)
        {
            if (MC_InitStatus == false)
            {
                return null;
            }
            if (String.IsNullOrEmpty(ExternName) || String.IsNullOrEmpty(MethodName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }
            Object result_invoke = null;
            ExternForm extern_lib = MC_ExternList[ExternName].mExternForm;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;

            try
            {
                if (extern_lib != null)
                {
                    //If no function name is exist in list, retuen not support
                    if (extern_lib.mMethodInfos == null || !extern_lib.mMethodInfos.ContainsKey(MethodName))
                    {
                        return result_invoke;
                    }
                    if (extern_lib.mMethodInstances == null || !extern_lib.mMethodInstances.ContainsKey(MethodName))
                    {
                        return result_invoke;
                    }
                    switch (ex_item.Family)
                    {
                        case ExternFamily.EXTERN_SERVICE:
                            switch (ex_item.Level)
                            {
                                case ExternLevel.LIBRARY_MANAGED:
                                case ExternLevel.OBJECT_MANAGED:
                                case ExternLevel.LIBRARY_ASSEMBLY:
                                    result_invoke = extern_lib.EF_InvokeMethod(MethodName, MethodParams);
                                    break;
                                default:
                                    throw new Exception("Unknown method item 'name=" + MethodName + "' on the extern package '" + ExternName);
                            }
                            break;
                        case ExternFamily.EXTERN_DEVICE:
                            break;
                        case ExternFamily.EXTERN_VIRTUAL:
                            break;
                    }
                    if (result_invoke != null)
                        result_invoke = extern_lib.EF_ConvertType(result_invoke);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Module Core occurs exception on {0}.{1}.", ExternName, MethodName);
                if (ex.InnerException != null)
                {
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.Message);
                    Console.Error.WriteLine("[INNER_EX]" + ex.InnerException.StackTrace);
                }
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);

                throw new Exception(ex.Message);
            }
            return result_invoke;
        }
        /// <summary>
        /// Opens an extern and returns its three tables packed as object[] { methods, events,
        /// properties } so they travel as one value. Null comes back when the module is not
        /// initialised or MC_CreateExternLib fails, which it does for every non-service family.
        /// MC_GetMethodList throws for a level outside the supported three, and that exception is
        /// not caught here.
        /// </summary>
        internal object MC_Open(string ExternName, object MsgFunction)
        {
            Object result = null;
            Object method_list = null, event_list = null, property_list = null;
            Console.WriteLine("EN_Open = " + ExternName);
            if (MC_InitStatus == false)
            {
                return result;
            }
            if (!MC_CreateExternLib(ExternName))
            {
                return result;
            }
            //Get ExternName's infomation
            method_list = MC_GetMethodList(ExternName);
            event_list = MC_GetEventList(ExternName);
            property_list = MC_GetPropertyList(ExternName);

            // The message function is registered after the tables are read, and its boolean result
            // is not used here.
            MC_SetMessage(ExternName, MsgFunction);
            Console.WriteLine("EN_Support = " + ExternName);
            //Package into single argument for piping
            result = new object[] { method_list, event_list, property_list };

            return result;
        }
        /// <summary>
        /// Closes an extern by disposing its ExternCore and storing a fresh one built from the same
        /// name and stored item. The name stays listed with its probed level, ready for another
        /// MC_Open. Unknown or empty names give FAIL, while device and virtual entries are left
        /// untouched and still give SUCCESS.
        /// </summary>
        internal WgearError MC_Close(string ExternName)
        {
            if (String.IsNullOrEmpty(ExternName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return WgearError.FAIL;
            }

            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    if (MC_ExternList[ExternName] != null)
                    {
                        MC_ExternList[ExternName].Dispose();
                        MC_ExternList[ExternName] = new ExternCore(ExternName, ex_item);
                    }
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }

            return WgearError.SUCCESS;
        }
        /// <summary>
        /// Allows one callback per event: the event must appear in mEventInfos and must not yet
        /// have an entry in mEventCallbacks. Replacing a callback therefore means removing it
        /// first. The callback is cast to Func&lt;Object, Task&lt;object&gt;&gt;, so a delegate of
        /// any other type throws InvalidCastException, which MC_Listener does not catch.
        /// </summary>
        private object MC_AddEventCallback(string ExternName, string EventName, object EventCallback)
        {
            if (!MC_ExternList.ContainsKey(ExternName))
            {
                return "Unknown Extern Library";
            }
            if (MC_ExternList[ExternName].mExternForm.mEventInfos == null || !MC_ExternList[ExternName].mExternForm.mEventInfos.ContainsKey(EventName))
            {
                return false;
            }
            if (MC_ExternList[ExternName].mExternForm.mEventCallbacks == null || MC_ExternList[ExternName].mExternForm.mEventCallbacks.ContainsKey(EventName))
            {
                return false;
            }

            MC_ExternList[ExternName].mExternForm.mEventCallbacks.Add(EventName, (Func<Object, Task<object>>)EventCallback);

            return true;
        }
        /// <summary>
        /// Returns false when nothing is registered for the event and true after removing it;
        /// unlike adding, it does not consult mEventInfos.
        /// </summary>
        private object MC_RemoveEventCallback(string ExternName, string EventName)
        {
            if (!MC_ExternList.ContainsKey(ExternName))
            {
                return "Unknown Extern Library";
            }
            if (MC_ExternList[ExternName].mExternForm.mEventCallbacks == null || !MC_ExternList[ExternName].mExternForm.mEventCallbacks.ContainsKey(EventName))
            {
                return false;
            }

            MC_ExternList[ExternName].mExternForm.mEventCallbacks.Remove(EventName);

            return true;
        }
        /// <summary>
        /// Only EXTERN_SERVICE entries are opened, through EC_Open; every other family keeps the
        /// default false, which makes MC_Open return null for them.
        /// </summary>
        private bool MC_CreateExternLib(string ExternName)
        {
            Boolean result_open = default(Boolean);
            if (string.IsNullOrEmpty(ExternName))
            {
                return false;
            }
            if (!MC_ExternList.ContainsKey(ExternName))
            {
                return false;
            }

            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    result_open = MC_ExternList[ExternName].EC_Open();
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                default:
                    break;
            }

            return result_open;
        }
        /// <summary>
        /// Unlike the event and property lists, this one rejects an entry whose level
        /// MC_IsSupported refuses by throwing, such as a file probed as LIBRARY_UNMANAGED. For a
        /// service entry it returns the form's mMethodInfos object itself.
        /// </summary>
        private object MC_GetMethodList(string ExternName)
        {
            if (String.IsNullOrEmpty(ExternName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }

            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;

            if (!MC_IsSupported(ExternName))
            {
                throw new Exception(ex_item.Level.ToString() + "is not supported!");
            }

            Object result = null;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    if (MC_ExternList[ExternName] != null)
                    {
                        result = MC_ExternList[ExternName].mExternForm.mMethodInfos;
                    }
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }

            return result;
        }
        /// <summary>
        /// Returns the form's event table itself for service entries and null for other families,
        /// with no level check.
        /// </summary>
        internal object MC_GetEventList(string ExternName)
        {
            if (String.IsNullOrEmpty(ExternName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }

            Object result = null;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    if (MC_ExternList[ExternName] != null)
                    {
                        result = MC_ExternList[ExternName].mExternForm.mEventInfos;
                    }
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }

            return result;
        }
        /// <summary>
        /// Returns the form's property table itself for service entries and null for other
        /// families, with no level check.
        /// </summary>
        internal object MC_GetPropertyList(string ExternName)
        {
            if (String.IsNullOrEmpty(ExternName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return null;
            }

            Object result = null;
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    if (MC_ExternList[ExternName] != null)
                    {
                        result = MC_ExternList[ExternName].mExternForm.mPropertyInfos;
                    }
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }

            return result;
        }
        /// <summary>
        /// Probes a file for its name and call level, trying three loaders in order. A file that
        /// loads as a type library takes its level from the extension, and its name from
        /// ExternLibName or else the file name without extension. Otherwise a readable assembly
        /// manifest gives LIBRARY_ASSEMBLY and the file stem. Otherwise a successful LoadLibrary
        /// gives LIBRARY_UNMANAGED and the stem plus " (native)". A missing file gives null; a file
        /// no loader accepts gives an empty string.
        /// </summary>
        private string MC_GetExternName(ExternFamily family, string ExternPath, string ExternLibName, out ExternLevel ExternLevel)
        {
            String result = String.Empty;
            ExternLevel = ExternLevel.none;
            FileInfo fi;
            IntPtr hinstLibrary;

            switch (family)
            {
                case ExternFamily.EXTERN_SERVICE:
                case ExternFamily.EXTERN_DEVICE:
                    fi = new FileInfo(ExternPath);
                    if (fi == null || !fi.Exists)
                    {
                        return null;
                    }
                    try
                    {
                        CTypeLib typeLibLoader = new CTypeLib();
                        ITypeLib typeLib = typeLibLoader.LoadTypeLibrary(fi.FullName);
                        if (typeLib != null)
                        {
                            switch (fi.Extension.ToUpper())
                            {
                                case ".DLL":
                                    ExternLevel = ExternLevel.LIBRARY_MANAGED;
                                    break;
                                case ".TLB":
                                case ".TYP":
                                case ".OLB":
                                    ExternLevel = ExternLevel.OBJECT_MANAGED;
                                    break;
                                // Another extension leaves the level at none, and the name
                                // assigned just below replaces this null. The entry is still
                                // listed, but MC_IsSupported refuses it.
                                default:
                                    ExternLevel = ExternLevel.none;
                                    result = null;
                                    break;
                            }

                            // With no library name configured, Foo.tlb is listed as Foo.
                            if (String.IsNullOrEmpty(ExternLibName))
                            {
                                result = Path.GetFileNameWithoutExtension(fi.FullName);
                            }
                            else
                            {
                                result = ExternLibName;
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(typeLib);
                            typeLib = null;
                            typeLibLoader = null;
                            // This break leaves the outer switch, so a file accepted as a type
                            // library never reaches the assembly or native checks below.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A type library load failure is swallowed so the next loader gets its
                        // turn.
                        String err = ex.Message;
                    }

                    try
                    {
                        // GetAssemblyName reads only the manifest and throws for a file that is
                        // not a managed assembly, which sends control to the native attempt in the
                        // catch. On success ExternLibName is not consulted.
                        AssemblyName aName = AssemblyName.GetAssemblyName(fi.FullName);
                        ExternLevel = ExternLevel.LIBRARY_ASSEMBLY;
                        result = Path.GetFileNameWithoutExtension(fi.FullName);
                    }
                    catch (Exception ex)
                    {
                        String err = ex.Message;
                        //여기에 떨어지면 관리되는 DLL이 아닌 것이다.
                        hinstLibrary = CWin32.LoadLibrary(ExternPath);
                        if (hinstLibrary != System.IntPtr.Zero)
                        {
                            ExternLevel = ExternLevel.LIBRARY_UNMANAGED;
                            result = Path.GetFileNameWithoutExtension(ExternPath) + " (native)";
                            CWin32.FreeLibrary(hinstLibrary);
                            hinstLibrary = System.IntPtr.Zero;
                        }
                    }
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }
            return result;
        }
        /// <summary>
        /// Hands the message function to the form of a service entry. It returns true for any known
        /// name, including device and virtual entries where nothing is passed on, and false for an
        /// empty or unknown name.
        /// </summary>
        internal bool MC_SetMessage(string ExternName, object MsgFunction)
        {
            if (String.IsNullOrEmpty(ExternName) || !MC_ExternList.ContainsKey(ExternName))
            {
                return false;
            }

            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Family)
            {
                case ExternFamily.EXTERN_SERVICE:
                    MC_ExternList[ExternName].mExternForm.EF_SetMessage(MsgFunction);
                    break;
                case ExternFamily.EXTERN_DEVICE:
                    break;
                case ExternFamily.EXTERN_VIRTUAL:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Assumes the name is already in the table, which its caller checks first. The three
        /// accepted levels are the ones MC_GetValue, MC_SetValue and the command methods can
        /// dispatch, so none and LIBRARY_UNMANAGED are refused.
        /// </summary>
        private bool MC_IsSupported(string ExternName)
        {
            ExternItem ex_item = MC_ExternList[ExternName].mExternItem;
            switch (ex_item.Level)
            {
                case ExternLevel.LIBRARY_MANAGED:
                case ExternLevel.OBJECT_MANAGED:
                case ExternLevel.LIBRARY_ASSEMBLY:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns false only for null; GetType on a non-null object always yields its runtime
        /// type, so any other input passes.
        /// </summary>
        private bool MC_IsValidObject(object ObjectInput)
        {
            Type type;
            bool result = false;
            if (ObjectInput == null)
            {
                result = false;
                return result;
            }

            type = null;
            type = ObjectInput.GetType();
            if (type == null)
            {
                result = false;
                return result;
            }
            //조건을 더 체크 할 수 있다.
            result = true;
            return result;
        }
    }
}
