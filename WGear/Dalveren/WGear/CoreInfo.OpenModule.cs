/*
 * Calls methods on external modules registered with the WGear core, and opens those modules.
 * InvokeExternMethod only forwards a call when the module is already in mOpenedModuleInfoList and
 * IsValidMethod accepts it; the call goes out as a GearMessage through CommandSync.
 * Command_OpenModule adds a Loading placeholder first, so only one caller sends the OPEN command
 * for a module, then fills in the module's reflected members and marks it Loaded. Dispose runs
 * Destroy once.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalveren.WGearCore;

namespace Dalveren.WGear
{
    /// <summary>
    /// WGear 코어에 등록된 모듈과 통신하는 클래스 입니다.
    /// </summary>
    internal partial class CoreInfo : IDisposable
    {
        /// <summary>
        /// 외부 명령 호출
        /// </summary>
        private object InvokeExternMethod(string module, string method, object[] args)
        {
            // Stays null when the module is not opened or the method is rejected, so callers get
            // null rather than an exception.
            object result = default(object);
            System.Console.WriteLine(parseMS(StrC_1), module, method);
            if (mOpenedModuleInfoList.ContainsKey(module) == false)
            {
                System.Console.Error.WriteLine(parseMS(StrC_2), module);
                return result;
            }

            // args is passed by ref, so validation may replace the arguments that are sent.
            if (IsValidMethod(mOpenedModuleInfoList[module], module, method, ref args))
            {
                GearMessage gearMsg = new GearMessage(StrC_3, module, method, args);
                result = CommandSync(string.Empty, gearMsg);
            }
            else
            {
                System.Console.Error.WriteLine(parseMS(StrC_4), module, method);
            }
            return result;
        }

        /// <summary>
        /// GearCore에 모듈 메소드 호출 요청 비동기
        /// </summary>
        async private Task<object> Command_OpenModule(GearMessage gearMsg)
        {
            object result = null;
            ModuleInfo mi = new ModuleInfo() { State = ModuleState.Loading };
            // TryAdd is atomic, so only the first caller for a module sends OPEN; concurrent
            // callers go to the waiting branch.
            if (mOpenedModuleInfoList.TryAdd(gearMsg.module, mi))
            {
                dynamic d = new System.Dynamic.ExpandoObject();
                d.useStatic = true;
                d.type_command = "OPEN";
                d.extern_name = gearMsg.module;
                try
                {
                    result = await mInterfaceCore.Command(d);
                }
                catch
                {
                    // Removing the placeholder lets a later call try to open the module again.
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out mi);
                    throw;
                }
                if (result != null)
                {
                    // The reply is read as three dictionaries, in the order methods, events,
                    // properties.
                    object[] info = (object[])result;
                    mi.MethodInfoList = (Dictionary<string, MethodInfo>)info[0];
                    mi.EventInfoList = (Dictionary<string, EventInfo>)info[1];
                    mi.PropertyInfoList = (Dictionary<string, PropertyInfo>)info[2];
                    // Setting Loaded releases callers polling in the else branch.
                    mi.State = ModuleState.Loaded;

                    await SetConfig(mi, gearMsg.module);

                    mi.IsStatic = Config.ExternModules.StaticModules.ContainsKey(gearMsg.module);
                    result = mi.Parse();
                }
                else
                {
                    mOpenedModuleInfoList.TryRemove(gearMsg.module, out mi);
                    // Two method values make a failed open return null quietly; any other method
                    // throws.
                    switch (gearMsg.method)
                    {
                        case StrC_5:
                            break;
                        case StrC_6:
                            break;
                        default:
                            throw new Exception($"{StrC_7}{gearMsg.module}{StrC_8}");
                    }
                    return null;
                }
            }
            else
            {
                // Polls every millisecond until the opener marks the module Loaded. If the opener
                // removed the entry after a failure, this indexer throws KeyNotFoundException.
                while (mOpenedModuleInfoList[gearMsg.module].State != ModuleState.Loaded)
                {
                    System.Threading.Thread.Sleep(1);
                }
                result = mOpenedModuleInfoList[gearMsg.module].Parse();
            }
            return result;
        }

        #region IDisposable Support
        /// <summary>
        /// 관리되는 상태(관리되는 개체)를 삭제합니다.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // This guard makes Destroy run only once, even if Dispose is called repeatedly.
            if (!disposedValue)
            {
                Destroy();

                disposedValue = true;
            }
        }

        // 삭제 가능한 패턴을 올바르게 구현하기 위해 추가된 코드입니다.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
