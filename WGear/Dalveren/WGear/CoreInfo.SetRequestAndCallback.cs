/*
 * Sends module method calls to the interface core as SET commands and builds callbacks that relay
 * module events to the sessions registered for them. ProcessModuleRequest checks that the module
 * is open and the request is valid, packs the message into a dynamic command object and awaits
 * mInterfaceCore.Command. CreateEventCallback returns a delegate that captures a module name and
 * an event name. When the delegate is invoked, it raises Received for each registered session
 * subscribed to that event.
 */
using System;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using WGearMain;

namespace Dalveren.WGear
{
    internal partial class CoreInfo : IDisposable
    {
        async private Task<object> ProcessModuleRequest(GearMessage gearMsg)
        {
            object result = null;
            if (mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                // A request is rejected if the method is not a valid property of the module or if
                // it has no arguments; the error goes to stderr and is then thrown.
                if (IsValidProperty(gearMsg.module, gearMsg.method) == false || gearMsg.args.Length == 0)
                {
                    Console.Error.WriteLine(StringDecryptor.D(4494) + gearMsg.method + StringDecryptor.D(4534) + gearMsg.method + StringDecryptor.D(4568));
                    throw new Exception(StringDecryptor.D(4494) + gearMsg.method + StringDecryptor.D(4534) + gearMsg.method + StringDecryptor.D(4568));
                }

                // An ExpandoObject lets the command fields be set by name without declaring a type
                // for them.
                dynamic param = new ExpandoObject();
                param.session_id = StringDecryptor.D("");
                param.type_command = "SET";
                param.extern_name = gearMsg.module;
                param.method_name = gearMsg.method;
                param.method_params = gearMsg.args;

                result = await mInterfaceCore.Command(param);
            }
            else
            {
                Console.Error.WriteLine(StringDecryptor.D(4573) + gearMsg.module + StringDecryptor.D(4623));
                // An unopened module is logged and thrown, so callers never get a null result for
                // that case.
                throw new Exception(StringDecryptor.D(4573) + gearMsg.module + StringDecryptor.D(4623));
            }
            return result;
        }

        private Func<object, Task<object>> CreateEventCallback(string extern_name, string event_name)
        {
            // 1. 해당 유저 프로그램 이벤트 호출
            Func<object, Task<object>> eventCallback = delegate (object args)
            {
                var module_name = extern_name;

                if (mRegisteredEvents.ContainsKey(extern_name))
                {
                    Dictionary<string, string> libnames = Config.ExternModules.LibNames;
                    foreach (var registeredSessionInfo in mRegisteredEvents[module_name])
                    {
                        if (registeredSessionInfo.Value.Contains(event_name))
                        {
                            if (libnames.ContainsValue(module_name))
                            {
                                // Replaces the internal name with the first LibNames key mapped to
                                // it. The foreach already holds the original module's entries, so
                                // only the name passed to Received changes.
                                module_name = libnames.FirstOrDefault(x => x.Value == module_name).Key;
                            }
                            Received?.Invoke(registeredSessionInfo.Key, new object[] { module_name, event_name, args });
                        }
                    }
                }
                // Received handlers have all run synchronously by this point, and the caller gets
                // null.
                return null;
            };
            return eventCallback;
        }
    }
}
