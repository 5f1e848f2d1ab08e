/*
 * Closes an opened module: removes it from the concurrent registry of opened modules, optionally
 * sends one command through the interface core, then sends a CLOSE request and disposes the
 * module's info.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Threading.Tasks;
using Dalveren.WGearCore;
using Newtonsoft.Json;

namespace Dalveren.WGear
{
    internal partial class CoreInfo : IDisposable
    {
	    private async Task<object> m_Close(GearMessage gearMsg)
        {
            object ret = null;
            if (mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                dynamic param = null;
                object[] method_params = null;
                ModuleInfo moduleInfo = null;
                // TryRemove fails if another caller removed the entry after the ContainsKey check;
                // nothing is then sent and null is returned.
                if (mOpenedModuleInfoList.TryRemove(gearMsg.module, out moduleInfo))
                {
                    moduleInfo.State = ModuleState.Closing;
                    param = new ExpandoObject();
                    if (IsValidMethod(moduleInfo, gearMsg.module, _n, ref method_params))
                    {
                        param.type_command = "COMMAND";
                        param.method_name = _n;
                        param.extern_name = gearMsg.module;
                        param.path = _k;
                        param.args = null;
                        ret = await mInterfaceCore.Command(param);
                    }
                    // The same object is reused, so if the COMMAND was sent, its method_name, path
                    // and args fields remain in the CLOSE request.
                    param.type_command = "CLOSE";
                    param.extern_name = gearMsg.module;
                    ret = await mInterfaceCore.Command(param);
                    moduleInfo.State = ModuleState.Closed;
                    moduleInfo.Dispose();
                    param = null;
                }
                moduleInfo = null;
            }
            // Holds the CLOSE result when a module was closed, otherwise null.
            return ret;
        }
    }
}
