/*
 * Tracks which sessions listen to which events of opened modules in the shared map
 * mRegisteredEvents (module, then session id, then a set of event names), so that each module
 * event is registered with mInterfaceCore once however many sessions use it. Adding records the
 * event for the session and sends a LISTENER command only when no other session already holds that
 * event. Removing drops it and sends a LISTENER command with "remove" only once no session still
 * holds it. The callback sent on add raises Received for every session holding the event. A module
 * missing from mOpenedModuleInfoList is logged to standard error and rejected with an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using WGearMain;
namespace Dalveren.WGear
{
    partial class CoreInfo : IDisposable
    {
        /// <summary>
        /// Every path that does not throw returns null, so callers learn of failure only through
        /// exceptions.
        /// </summary>
        async Task<object> RequestAddListenerAsync(GearMessage gearMsg, string session_id)
        {
            if (mOpenedModuleInfoList.ContainsKey(gearMsg.module))
            {
                // Events that IsValidEvent rejects for this module are logged and thrown before
                // any state changes.
                if (false == IsValidEvent(gearMsg.module, gearMsg.method))
                {
                    Console.Error.WriteLine(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                    throw new Exception(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                }

                // Creates the module's session map when the module gets its first listener; a
                // failed TryAdd is logged and thrown.
                if (false == mRegisteredEvents.ContainsKey(gearMsg.module))
                {
                    if (false == mRegisteredEvents.TryAdd(gearMsg.module, new() { }))
                    {
                        Console.Error.WriteLine(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                        throw new Exception(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                    }
                }

                // Same pattern one level down: each session gets its own set of event names for
                // the module.
                if (false == mRegisteredEvents[gearMsg.module].ContainsKey(session_id))
                {
                    if (false == mRegisteredEvents[gearMsg.module].TryAdd(session_id, new() { }))
                    {
                        Console.Error.WriteLine(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                        throw new Exception(StringDecryptor.D("AuUnEAg=DxoNXwZkC1AIAA8PEA==") + gearMsg.module + StringDecryptor.D("GxAHH1UnHwdKDwA=") + gearMsg.method + StringDecryptor.D("AA==")); 
                    }
                }

                // If this session already holds the event, nothing changes and the method falls
                // through to the final return.
                if (false == mRegisteredEvents[gearMsg.module][session_id].Contains(gearMsg.method))
                {
                    // 요청한 세션 외에 타 세션에서 선점중이지 않은 경우에만 중복 등록 불가
                    foreach (var registeredSession in mRegisteredEvents[gearMsg.module])
                    {
                        // Another session already holds this event, so the module-level listener
                        // exists; only this session's set is updated and no command is sent.
                        if (registeredSession.Value.Contains(gearMsg.method))
                        {
                            mRegisteredEvents[gearMsg.module][session_id].Add(gearMsg.method);
                            return null;
                        }
                    }

                    // This session is the first holder, so the listener must now be registered
                    // with mInterfaceCore.
                    mRegisteredEvents[gearMsg.module][session_id].Add(gearMsg.method);
                    
                    dynamic args = new ExpandoObject();
                    ((IDictionary<string, object>)args)[StringDecryptor.D("Ew==")] = StringDecryptor.D(""); 
                    ((IDictionary<string, object>)args)[StringDecryptor.D("DwwWEwc=")] = gearMsg.module; 
                    ((IDictionary<string, object>)args)[StringDecryptor.D("CxoK")] = gearMsg.method; 
                  
                    // Copies of the names for the local callback, which reads them when it runs
                    // rather than reading gearMsg.
                    string extern_name = gearMsg.module;
                    string event_name = gearMsg.method;
                    // Fans one event out to every session whose set contains event_name at the
                    // time it runs, so sessions added later through the early return also receive
                    // it.
                    Task<object> eventCallback(object args)
                    {
                        string module_name = extern_name;
                        // If the module entry has been removed, the event is dropped without
                        // raising Received.
                        if (true == mRegisteredEvents.ContainsKey(module_name))
                        {
                            var mapping_names = Config.ExternModules.LibNames;
                            foreach (var registeredSession in mRegisteredEvents[module_name])
                            {
                                if (true == registeredSession.Value.Contains(event_name))
                                {
                                    // When the module name appears as a value in LibNames,
                                    // subscribers get its key instead; for example, an entry with
                                    // key "A" and value equal to module_name makes Received report
                                    // "A".
                                    if (true == mapping_names.ContainsValue(module_name))
                                    {
                                        module_name = mapping_names.FirstOrDefault(x => x.Value == module_name).Key;
                                    }
                                    // Arguments are the session id and an array of module name,
                                    // event name and the event's arguments.
                                    Received?.Invoke(registeredSession.Key, new object[] { module_name, event_name, args });
                                }
                            }
                        }

                        return null;
                    }

                    ((IDictionary<string, object>)args)[StringDecryptor.D("")] = new Func<object, Task<object>>(eventCallback);
                    // These dynamic members go on the same ExpandoObject as the dictionary entries
                    // above, so the command gets both forms.
                    args.type_command = "LISTENER";
                    args.extern_name = extern_name;
                    args.event_name = event_name;
                    args.event_callback = new Func<object, Task<object>>(eventCallback);

                    // Exceptions from the command propagate, but the event was already added to
                    // this session's set at this point.
                    await mInterfaceCore.Command(args);

                    return null;
                }
                
                return null;
            }

            // Reached only when the module is not open.
            Console.Error.WriteLine(StringDecryptor.D("AuUnEAg=FBcHGRoQCEYaSw==") + gearMsg.module + StringDecryptor.D("Aw==")); 
            throw new Exception(StringDecryptor.D("AuUnEAg=FBcHGRoQCEYaSw==") + gearMsg.module + StringDecryptor.D("Aw==")); 
        }

        /// <summary>
        /// Any exception, including the one for an unopened module, is rethrown as a new Exception
        /// whose message ends with the original message.
        /// </summary>
        async Task<object> RequestRemoveListenerAsync(GearMessage gearMsg, string session_id)
        {
            try
            {
                if (true == mOpenedModuleInfoList.ContainsKey(gearMsg.module))
                {
                    if (false == mRegisteredEvents.ContainsKey(gearMsg.module))
                        return null;

                    // The session must already have a set for this module before this check.
                    if (false == mRegisteredEvents[gearMsg.module][session_id].Contains(gearMsg.method))
                        return null;

                    mRegisteredEvents[gearMsg.module][session_id].Remove(gearMsg.method);
                    // If any session still holds the event, the module-level listener is kept and
                    // no command is sent.
                    foreach (var registeredSession in mRegisteredEvents[gearMsg.module])
                    {
                        if (registeredSession.Value.Contains(gearMsg.method))
                            return null;
                    }

                    dynamic args = new ExpandoObject();
                    ((IDictionary<string, object>)args)[StringDecryptor.D("Ew==")] = mCookie; 
                    ((IDictionary<string, object>)args)[StringDecryptor.D("DwwWEwc=")] = gearMsg.module; 
                    ((IDictionary<string, object>)args)[StringDecryptor.D("CxoK")] = gearMsg.method; 
                  
                    args.type_command = "LISTENER";
                    args.extern_name = gearMsg.module;
                    args.event_name = gearMsg.method;
                    // The string "remove" in place of a callback asks mInterfaceCore to unregister
                    // the event.
                    args.event_callback = "remove";
                    dynamic result = await mInterfaceCore.Command(args);
                    // Both outcomes return null, so the command's result does not change what the
                    // caller sees.
                    if (false == true.Equals(result))
                    {
                        return null;
                    }

                    return null;
                }

                Console.Error.WriteLine(StringDecryptor.D("AuUnEAg=FBcHGRoQCEYaSw==") + gearMsg.module + StringDecryptor.D("Aw==")); 
                throw new Exception(StringDecryptor.D("AuUnEAg=FBcHGRoQCEYaSw==") + gearMsg.module + StringDecryptor.D("Aw==")); 
            }
            catch (Exception ex)
            {
                throw new Exception(StringDecryptor.D("AuUnAAEiBh8NAw==") + ex.Message); 
            }
        }
    }
}
