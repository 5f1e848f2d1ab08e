/*
 * Both async methods pass a GearMessage to mInterfaceCore.Command, but only after finding its
 * module in mOpenedModuleInfoList. An unknown module is written to stderr and then thrown as an
 * Exception. The first method builds the command object with GetCommandParameter and skips Command
 * when that returns null. The second checks the method with IsValidProperty and then builds a
 * fixed ExpandoObject for a parameterless GET.
 */
using System;
using System.Threading.Tasks;
using Dalveren.WGearCore;
using Dalveren.WGear;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IPC;

namespace Dalveren.WGear
{
    partial class CoreInfo : IDisposable
    {
        /// <summary>
        /// param이 DynamicObject와 기본 형식만 지원
        /// </summary>
        public async Task<object> CallModuleClassMethod(GearMessage gearMsg)
        {
            // A null GetCommandParameter result leaves this null, so a null return may also mean
            // that no command was sent.
            object objResult = null;

            // Only the module name is checked here; the method is not checked, unlike the
            // no-parameter path.
            if (this.mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                dynamic param = GetCommandParameter(gearMsg);
                if (param != null)
                {
                    objResult = await this.mInterfaceCore.Command(param);
                }
            }
            else
            {
                Console.Error.WriteLine("CallModuleClassMethod : This module(" + gearMsg.module + ") doesn't  exist.");
                throw new Exception("CallModuleClassMethod : This module(" + gearMsg.module + ") doesn't exist.");
            }

            return objResult;
        }

        /// <summary>
        /// 인자 값 없는 Method
        /// </summary>
        public async Task<object> CallModuleClassMethodNoParam(GearMessage gearMsg)
        {
            object objResult = null;

            if (this.mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                // An unknown method throws here and never reaches Command.
                if (IsValidProperty(gearMsg.module, gearMsg.method) == true)
                {
                    dynamic param = new System.Dynamic.ExpandoObject();
                    //CallModuleClass 호출하기 위한 reserved인자들.
                    param.nomessage = "true";
                    // type_command, extern_name and method_name name the module member to read;
                    // nomessage is the string "true", not a bool.
                    param.type_command = "GET";
                    param.extern_name = gearMsg.module;
                    param.method_name = gearMsg.method;

                    objResult = await this.mInterfaceCore.Command(param);
                }
                else
                {
                    Console.Error.WriteLine("CallModuleClassMethod : This method(" + gearMsg.method + ") in module(" + gearMsg.module + ") doesn't  exist.");
                    throw new Exception("CallModuleClassMethod : This method(" + gearMsg.method + ") in module(" + gearMsg.module + ") doesn't exist.");
                }
            }
            else
            {
                Console.Error.WriteLine("CallModuleClassMethod : This module(" + gearMsg.module + ") doesn't  exist.");
                throw new Exception("CallModuleClassMethod : This module(" + gearMsg.module + ") doesn't exist.");
            }

            return objResult;
        }
    }
}
