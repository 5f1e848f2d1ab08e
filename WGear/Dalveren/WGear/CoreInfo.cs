/*
 * Manages one platform session's link to an InterfaceCore. It builds the session's extern module
 * list, opens and closes extern modules on demand, and routes incoming GearMessage commands to a
 * handler. Construction stores the session ids and immediately runs Create, whose result is cached
 * in ExternList. Command and CommandSync dispatch on the message type, and REQUEST, GET, SET and
 * ADD_LISTENER first pass through Command_OpenModule. Opened modules are tracked in
 * mOpenedModuleInfoList with a Loading/Loaded state, so concurrent opens of one module share a
 * single load. Destroy closes every still-open module, tells InterfaceCore to destroy the session
 * and empties the event registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dalveren.WGearCore;
using Dalveren.Config;

namespace Dalveren.WGear
{
    internal partial class CoreInfo : IDisposable
    {
        /// <summary>
        /// Receives every create, destroy and per-module request built here; when it is null,
        /// Command and CommandSync return null and Destroy skips closing modules.
        /// </summary>
        private InterfaceCore mInterfaceCore;
        /// <summary>
        /// Keyed by module name. An entry is added in Loading state before the open request is sent
        /// and removed again if that request throws or returns null, so its presence claims the
        /// module for one loader.
        /// </summary>
        private ConcurrentDictionary<string, ModuleInfo> mOpenedModuleInfoList;
        /// <summary>
        /// Destroy clears this registry and sets it to null.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, List<string>>> mRegisteredEvents;

        /// <summary>
        /// Cached result of Create; once it is non-null, Create returns it without contacting
        /// InterfaceCore again.
        /// </summary>
        private string[] ExternList;
        private bool disposedValue;
        internal event OnReceivedEventHandler Received;

        /// <summary>
        /// Sent as platformSession and used by Create to choose which extern module set this
        /// session gets.
        /// </summary>
        private string SessionId = string.Empty;
        /// <summary>
        /// Feeds the static-id lookup and the HTTP session-id patterns in Create.
        /// </summary>
        private int UserSessionId = -1;

        /// <summary>
        /// Create runs before the two dictionaries are allocated, so Create must not touch them; it
        /// reads only SessionId, UserSessionId and mInterfaceCore.
        /// </summary>
        internal CoreInfo(string id, int userSessionId)
        {
            SessionId = id;
            UserSessionId = userSessionId;
            mInterfaceCore = new InterfaceCore();
            Create();

            mOpenedModuleInfoList = new ConcurrentDictionary<string, ModuleInfo>();
            mRegisteredEvents = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<string>>>();
        }

        /// <summary>
        /// Only replaces the stored id. Because Create caches ExternList, the module list built for
        /// the old id stays, while later Destroy calls send the new id.
        /// </summary>
        internal void SetSessionId(string id)
        {
            SessionId = id;
        }

        /// <summary>
        /// Returns the session's extern module names as a string array typed as object, built once
        /// per instance.
        /// </summary>
        internal object Create()
        {
            if (ExternList != null)
                return ExternList;
            
            PlatformType pfType = Environment.Is64BitProcess ? PlatformType.x64 : PlatformType.x86;
            dynamic createInfo = new ExpandoObject();
            
            createInfo.platformSession = SessionId;
            createInfo.HomePath = ArgsInfo.WorkingDirectory + "\\";

            // Static ids are checked first, so a session listed as static for this user gets
            // static modules even if it also matches an HTTP pattern.
            if (Config.ExternModules.GetStaticIds(UserSessionId).Contains(SessionId))
            {
                // In SingleServerMgr mode the whole static module table is used instead of the
                // per-session selection.
                if (ArgsInfo.ExecMode == ExecMode.SingleServerMgr)
                {
                    createInfo.ExternList = ExternModuleList.ToList(Config.ExternModules.StaticModules);
                }
                else
                {
                    createInfo.ExternList = ExternModuleList.ToList(Config.ExternModules.GetStaticModules(SessionId, UserSessionId));
                }
            }
            else if ("01".Equals(SessionId) || string.Format("{0}01", UserSessionId).Equals(SessionId) || string.Format("{0:0000}01", UserSessionId).Equals(SessionId))
            {
                createInfo.ExternList = ExternModuleList.ToList(Config.ExternModules.HttpModules);
            }
            else
            {
                createInfo.ExternList = ExternModuleList.ToList(Config.ExternModules.NormalModules);
            }
            
            List<string> modList = new List<string>();
            // A null reply becomes an empty array, so ExternList is then cached as empty and
            // Create will not ask again.
            string[] modArr = (string[])mInterfaceCore.Create(createInfo) ?? new string[0];
            var modNames = Config.ExternModules.LibNames;
            // Maps each reply name back through LibNames. A name found among the values is
            // replaced by every key mapping to it, so one library shared by two keys yields two
            // entries; unknown names are kept as they are.
            foreach (string modStr in modArr)
            {
                if (modNames.ContainsValue(modStr) == true)
                {
                    foreach (var item in modNames)
                    {
                        if (item.Value.Equals(modStr))
                        {
                            modList.Add(item.Key);
                        }
                    }
                }
                else
                {
                    modList.Add(modStr);
                }
            }

            ExternList = modList.ToArray();
            return ExternList;
        }

        /// <summary>
        /// Errors from individual module closes are written to stderr rather than thrown, and the
        /// method returns true whenever it completes.
        /// </summary>
        internal bool Destroy()
        {
            if (mInterfaceCore != null)
            {
                if (mOpenedModuleInfoList != null)
                {
                    GearMessage gearMsg = new GearMessage("CLOSE", null, null, null, null, null, null);
                    // Closes modules one at a time, taking whatever key Last() yields. Close
                    // removes an entry only on success, so the catch must remove it too, or this
                    // loop would retry the same module forever.
                    while (mOpenedModuleInfoList.Count > 0)
                    {
                        gearMsg.module = mOpenedModuleInfoList.Last().Key;
                        try
                        {
                            Close(gearMsg).GetAwaiter().GetResult();
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            mOpenedModuleInfoList.TryRemove(gearMsg.module, out _);
                        }
                    }
                }

                dynamic destroyInfo = new ExpandoObject();
                destroyInfo.platformSession = SessionId;
                destroyInfo.HomePath = ArgsInfo.WorkingDirectory + "\\";
                // Sent after the modules are closed, with the same session and home path fields
                // that Create sends.
                mInterfaceCore.Destroy(destroyInfo);
            }

            // Runs whether or not mInterfaceCore is set; because the field is then null, a second
            // Destroy skips this block.
            if (mRegisteredEvents != null)
            {
                List<string> outEventlist = null;
                foreach (var item in mRegisteredEvents)
                {
                    if (item.Value.TryRemove(item.Key, out outEventlist) == true)
                    {
                        outEventlist.Clear();
                    }
                }
                mRegisteredEvents.Clear();
                mRegisteredEvents = null;
            }

            return true;
        }

        /// <summary>
        /// Returns null without doing anything when mInterfaceCore is null; otherwise it returns
        /// the result of the handler chosen by gearMsg.type. The id argument is passed only to the
        /// listener cases.
        /// </summary>
        internal async Task<object> Command(string id, GearMessage gearMsg)
        {
            object cmd_ret = null;
            if (mInterfaceCore != null)
            {
                switch (gearMsg.type)
                {
                    case "OPEN":
                        cmd_ret = await Command_OpenModule(gearMsg);
                        break;

                    case "CLOSE":
                        cmd_ret = await Close(gearMsg);
                        break;

                    case "REQUEST":
                        // These four types proceed only when Command_OpenModule returns non-null;
                        // otherwise cmd_ret stays null.
                        if (await Command_OpenModule(gearMsg) != null)
                            cmd_ret = await CallModuleClassMethod(gearMsg);
                        break;

                    case "GET":
                        if (await Command_OpenModule(gearMsg) != null)
                            cmd_ret = await GetProperty(gearMsg);
                        break;

                    case "SET":
                        if (await Command_OpenModule(gearMsg) != null)
                            cmd_ret = await SetProperty(gearMsg);
                        break;

                    case "ADD_LISTENER":
                        if (await Command_OpenModule(gearMsg) != null)
                            cmd_ret = await AddEvent(id, gearMsg);
                        break;

                    case "REMOVE_LISTENER":
                        // Like CLOSE, REMOVE_LISTENER does not open the module first.
                        cmd_ret = await RemoveEvent(id, gearMsg);
                        break;

                    default:
                        // Unknown types are both logged and thrown, so callers get an exception
                        // rather than a null result.
                        Console.Error.WriteLine("[Error] Invalid GearMessage.type[{0}]", gearMsg.type);
                        throw new Exception("[Error] Invalid GearMessage.type[" + gearMsg.type + "]");
                }
            }
            return cmd_ret ;
        }


        /// <summary>
        /// Blocking counterpart of Command that accepts only OPEN: it opens the module with
        /// OpenSync, then runs CommandFuncSync on the same message; any other type throws.
        /// </summary>
        internal object CommandSync(string id, GearMessage gearMsg)
        {
            object cmd_ret = null;
            if (mInterfaceCore != null)
            {
                switch (gearMsg.type)
                {
                    case "OPEN":
                        if (OpenSync(gearMsg) != null)
                            cmd_ret = CommandFuncSync(gearMsg);
                        break;

                    default:
                        Console.Error.WriteLine("[Error] Invalid GearMessage.type[{0}]", gearMsg.type);
                        throw new Exception("[Error] Invalid GearMessage.type[" + gearMsg.type + "]");
                }
            }
            return cmd_ret;
        }

        /// <summary>
        /// Opens a module at most once per instance and returns the Parse() view of its ModuleInfo.
        /// </summary>
        private async Task<object> Open(GearMessage gearMsg)
        {
            ModuleInfo modInfo = new ModuleInfo();
            modInfo.State = ModuleState.Loading;
            // TryAdd picks the loader: the caller whose Loading entry is inserted sends the OPEN
            // request, and every other caller for the same module falls through to the wait loop.
            if (mOpenedModuleInfoList.TryAdd(gearMsg.module, modInfo) == true)
            {
                dynamic param = new ExpandoObject();
                param.type_command = "OPEN";
                param.extern_name = gearMsg.module;
                object ret_obj = null;
                try
                {
                    ret_obj = await mInterfaceCore.Command(param);
                }
                catch
                {
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out modInfo);
                    throw;
                }

                if (ret_obj != null)
                {
                    // The reply is an object array whose slots 0, 1 and 2 hold the method, event
                    // and property tables by name; these casts throw if the reply has another
                    // shape.
                    object[] modArr = (object[])ret_obj;
                    modInfo.MethodInfoList = (Dictionary<string, MethodInfo>)modArr[0];
                    modInfo.EventInfoList = (Dictionary<string, EventInfo>)modArr[1];
                    modInfo.PropertyInfoList = (Dictionary<string, PropertyInfo>)modArr[2];
                    modInfo.State = ModuleState.Loaded;

                    SetConfigSync(modInfo, gearMsg.module);
                    modInfo.IsStatic = Config.ExternModules.StaticModules.ContainsKey(gearMsg.module);
                }
                else
                {
                    // A null reply rolls back the Loading entry, so a later call can try again.
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out modInfo);
                    throw new Exception("[Error] Open Fail [" + gearMsg.module + "]");
                }
            }
            else
            {
                // Waiters poll every millisecond on the calling thread until the loader marks the
                // entry Loaded.
                while (mOpenedModuleInfoList[gearMsg.module].State != ModuleState.Loaded)
                {
                    Thread.Sleep(1);
                }
            }
            return mOpenedModuleInfoList[gearMsg.module].Parse();
        }

        /// <summary>
        /// Same claim, load and wait logic as Open, but it blocks on InterfaceCore.Command so that
        /// it can run from CommandSync.
        /// </summary>
        private object OpenSync(GearMessage gearMsg)
        {
            ModuleInfo modInfo = new ModuleInfo();
            modInfo.State = ModuleState.Loading;
            if (mOpenedModuleInfoList.TryAdd(gearMsg.module, modInfo) == true)
            {
                dynamic param = new ExpandoObject();
                param.type_command = "OPEN";
                param.extern_name = gearMsg.module;
                object ret_obj = null;
                try
                {
                    ret_obj = mInterfaceCore.Command(param).GetAwaiter().GetResult();
                }
                catch
                {
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out modInfo);
                    throw;
                }

                if (ret_obj != null)
                {
                    object[] modArr = (object[])ret_obj;
                    modInfo.MethodInfoList = (Dictionary<string, MethodInfo>)modArr[0];
                    modInfo.EventInfoList = (Dictionary<string, EventInfo>)modArr[1];
                    modInfo.PropertyInfoList = (Dictionary<string, PropertyInfo>)modArr[2];
                    modInfo.State = ModuleState.Loaded;

                    SetConfigSync(modInfo, gearMsg.module);
                    modInfo.IsStatic = Config.ExternModules.StaticModules.ContainsKey(gearMsg.module);
                }
                else
                {
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out modInfo);
                    throw new Exception("[Error] Open Fail [" + gearMsg.module + "]");
                }
            }
            else
            {
                while (mOpenedModuleInfoList[gearMsg.module].State != ModuleState.Loaded)
                {
                    Thread.Sleep(1);
                }
            }
            return mOpenedModuleInfoList[gearMsg.module].Parse();
        }

        private async Task<object> Close(GearMessage gearMsg)
        {
            object cmd_ret = null;
            // Only names ending in Core.EXTERN_MODULE_SUFFIX that are present in
            // mOpenedModuleInfoList are closed; anything else throws.
            if (gearMsg.module.EndsWith(Core.EXTERN_MODULE_SUFFIX))
            {
                if (mOpenedModuleInfoList.ContainsKey(gearMsg.module) == true)
                {
                    dynamic param = new ExpandoObject();
                    param.type_command = "CLOSE";
                    param.extern_name = gearMsg.module;
                    object ret_obj = await mInterfaceCore.Command(param);
                    // Success is recognised only when the reply equals WgearError.SUCCESS as text.
                    // Any other reply, null included, throws and leaves the entry in the list.
                    if (ret_obj != null && ret_obj.Equals(WgearError.SUCCESS.ToString()))
                    {
                        ModuleInfo outModInfo = null;
                        // The module's three tables are emptied and released when the entry is
                        // removed; true is returned even if another caller removed the entry
                        // first.
                        if (mOpenedModuleInfoList.TryRemove(gearMsg.module, out outModInfo) == true)
                        {
                            outModInfo.MethodInfoList.Clear();
                            outModInfo.EventInfoList.Clear();
                            outModInfo.PropertyInfoList.Clear();

                            outModInfo.MethodInfoList = null;
                            outModInfo.EventInfoList = null;
                            outModInfo.PropertyInfoList = null;
                            outModInfo = null;
                        }
                        cmd_ret = true;
                    }
                    else
                    {
                        throw new Exception("[Error] Close Fail [" + gearMsg.module + "]");
                    }
                }
                else
                {
                    throw new Exception("[Error] Close Fail, Not Opend [" + gearMsg.module + "]");
                }
            }
            else
            {
                Console.Error.WriteLine("[Error] Invalid Module [{0}]", gearMsg.module);
                throw new Exception("[Error] Invalid Module [" + gearMsg.module + "]");
            }
            return cmd_ret;
        }

        /// <summary>
        /// Sends a COMMAND request naming the module and method. Null args become an empty
        /// parameter array, and a null reply is turned into an exception, so a successful call
        /// never returns null.
        /// </summary>
        private async Task<object> CommandFunc(GearMessage gearMsg)
        {
            object cmd_ret = null;
            dynamic param = new ExpandoObject();
            param.type_command = "COMMAND";
            param.extern_name = gearMsg.module;
            param.method_name = gearMsg.method;
            if (gearMsg.args != null)
            {
                param.method_params = gearMsg.args.ToArray<object>();
            }
            else
            {
                param.method_params = new object[] { };
            }
            object ret_obj = await mInterfaceCore.Command(param);
            if (ret_obj != null)
            {
                cmd_ret = ret_obj;
            }
            else
            {
                throw new Exception("[Error] ExternRunAppPackageFunction Fail [" + gearMsg.module + ", " + gearMsg.type + ", " + gearMsg.method + "]");
            }
            return cmd_ret;
        }
    }
}
