/*
 * Forwards external-interface calls for opened modules to mInterfaceCore.Command. ExtFuncInvoke
 * builds a COMMAND request to run SetConfig on a module. IPCFromExtFuncServer handles messages
 * from the ExtFuncServer: it checks the module and event, then drops the event from the session's
 * entry in mRegisteredEvents. The core listener is removed only once no session still holds that
 * event.
 */
using Dalveren.WGearCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;

namespace Dalveren.WGear
{
    partial class CoreInfo : IDisposable
    {
        public async Task<Object> ExtFuncInvoke(ModuleInfo info, string extern_name)
        {
            String format = "Extenal Interface Execute :: ";
            // Stays null when the SetConfig check fails, so the caller gets null and no core
            // command runs.
            dynamic result = null;
            Dictionary<String, Object> params_ = new Dictionary<String, Object>(); //함수에 세팅될 파라미터
            Object[] method_params = { params_ }; //extern_name 유효성 확인 및, 추가 파라미터 셋팅

            if (IsValidMethod(info, extern_name, "SetConfig", ref method_params) == true)
            {
                //추가 파라미터 셋팅.
                SetConfigParameters(extern_name, ref params_); //extern_name 에 맞는 정보를 추가 하기 위함

                //agent 함수에 필요한 데이터 셋업
                dynamic args = new ExpandoObject();
                args.type_command = "COMMAND";
                args.extern_name = extern_name;
                args.method_name = "SetConfig";
                // Carries the dictionary that SetConfigParameters filled for this extern_name.
                args.method_params = new Object[] { params_ }; //config 정보가 있으면 넣어주어야 함.

                result = await mInterfaceCore.Command(args); //core 함수 실행
            }

            return result;
        }

        /// <summary>
        /// ExtFuncServer에서 오는 함수호출을 담당.
        /// </summary>
        private async Task<Object> IPCFromExtFuncServer(GearMessage gearMsg, String session_id)
        {
            //먼저 모니터링 대상 함수인지 체크
            if (mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                // 메세지 유효성 체크
                if (IsValidEvent(gearMsg.module, gearMsg.method) == false)
                {
                    Console.Error.WriteLine("❌ > module/class: " + gearMsg.method + ": Invalid Method Call.\r\n" + "> " + gearMsg.method + " is NOT monitored object.");
                    // The error is written to stderr first and then thrown to the caller.
                    throw new Exception("❌ > module/class: " + gearMsg.method + ": Invalid Method Call.\r\n" + "> " + gearMsg.method + " is NOT monitored object.");
                }

                // A session with no entry for this module falls through to the final null, and no
                // core command is sent.
                if (mRegisteredEvents.ContainsKey(gearMsg.module) == true && mRegisteredEvents[gearMsg.module].ContainsKey(session_id) == true)
                {
                    mRegisteredEvents[gearMsg.module][session_id].Remove(gearMsg.method);
                    // This session's set no longer has the method, so only other sessions can keep
                    // it alive here.
                    foreach (var item in mRegisteredEvents[gearMsg.module])
                    {
                        if (item.Value.Contains(gearMsg.method) == true)
                        {
                            // Another session still uses the event, so the core listener stays in
                            // place.
                            return null;
                        }
                    }

                    dynamic args = new ExpandoObject();
                    args.type_command = "LISTENER";
                    args.extern_name = gearMsg.module;
                    args.event_name = gearMsg.method;
                    args.event_callback = "remove";
                    // The core's result is ignored, and the caller gets null.
                    await mInterfaceCore.Command(args); // core 함수 실행
                    return null;
                }
            }
            else
            {
                Console.Error.WriteLine("❌ > module/class: " + gearMsg.module + ": Invalid Method Call.\r\n" + "> " + gearMsg.module + " is NOT monitored object.");
                // Messages for modules that are not in mOpenedModuleInfoList are rejected here.
                throw new Exception("❌ > module/class: " + gearMsg.module + ": Invalid Method Call.\r\n" + "> " + gearMsg.module + " is NOT monitored object.");
            }
            return null;
        }
    }
}
