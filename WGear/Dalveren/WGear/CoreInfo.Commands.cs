/*
 * Turns incoming GearMessage requests into command objects for mInterfaceCore, covering method
 * calls, property reads and writes, and module configuration. Before a request is sent, its module
 * must be in mOpenedModuleInfoList, and the method or property it names is checked against that
 * module's reflected metadata. Valid requests are packed into an ExpandoObject with type_command,
 * extern_name, method_name and, where needed, method_params. Method arguments are padded with
 * Type.Missing so their count matches the target's parameter list. Requests to add or remove an
 * event are handed to the listener and IPC helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Dalveren.WGearCore;

namespace Dalveren.WGear {
    internal partial class CoreInfo : IDisposable {
        /// <summary>
        /// Runs a module method synchronously. A null parameter object means the method failed
        /// validation but is one of the tolerated names, so null is returned and the core is not
        /// called.
        /// </summary>
        private object CommandFuncSync( GearMessage gearMsg ) {
            object result = null;

            if( this.mOpenedModuleInfoList.ContainsKey(gearMsg.module) ) {
                dynamic param = this.GetCommandParameter(gearMsg);
                
                if( param != null ) {
                    result = mInterfaceCore.CommandSync(param);
                }

                return result;
            }

            // This point is reached only when the module has not been opened, so the request fails
            // with an exception.
            Console.Error.WriteLine($"static error" + gearMsg.module + "other");
            throw new Exception($"GearMessage method is invalid (module: {gearMsg.module} " + "other");
        }

        /// <summary>
        /// Reads the argument array from the message's JSON form. IsValidMethod can replace that
        /// array with a padded copy, so the padded args are the ones packed into the command. The
        /// caller must have confirmed that the module is open, because the list is indexed
        /// directly.
        /// </summary>
        private dynamic GetCommandParameter( GearMessage gearMsg ) {
            object[] args = GearMessage.GetValue(JObject.FromObject(gearMsg), GearMessage._ARGS) as object[];

            if( !this.IsValidMethod(mOpenedModuleInfoList[gearMsg.module], gearMsg.module, gearMsg.method, ref args) ) {
                string method = gearMsg.method;
                // An invalid "methodtest" or "addCheckInfo" returns null without an error. Any
                // other invalid method throws.
                if( method == "methodtest" || method == "addCheckInfo" ) {
                    return null;
                }
                Console.Error.WriteLine(gearMsg.method + "other" + gearMsg.module + "other");
                throw new Exception($"other" + gearMsg.method + "other" + gearMsg.module + "other");
            }

            dynamic p = new ExpandoObject();
            p.type_command = "COMMAND";
            p.extern_name = gearMsg.module;
            p.method_name = gearMsg.method;
            p.method_params = args;
            
            return p;
        }

        /// <summary>
        /// Sends a GET command only when the module exposes the named property. Otherwise it
        /// returns null and never calls the core. The module lookup needs the module to be open
        /// already.
        /// </summary>
        private async Task<object> GetProperty( GearMessage gearMsg ) {            
            object result = null;
            ModuleInfo module = mOpenedModuleInfoList[gearMsg.module];
            string property = gearMsg.method;

            if( this.IsValidProperty(gearMsg.module, property) ) {
                dynamic p = new ExpandoObject();
                p.type_command = "GET";
                p.extern_name = gearMsg.module;
                p.method_name = property;
                result = await mInterfaceCore.Command(p);
            }

            return result;
        }

        /// <summary>
        /// Forwards the first message argument unchanged as the single SET parameter. The message
        /// must carry at least one argument, or the array index fails.
        /// </summary>
        private async Task<object> SetProperty( GearMessage gearMsg ) {
            ModuleInfo module = mOpenedModuleInfoList[gearMsg.module];
            string property = gearMsg.method;
            object value = gearMsg.args[0];

            System.Type type = value.GetType();
            if( type == typeof(int) ) {
                int res = value.ParseInt32(0);
            }
            else if( type == typeof(double) ) {
                double res = value.ParseDouble(0.0);
            }
            else if( type == typeof(float) ) {
                float res = value.ParseFloat(0.0f);
            }
            else if( type == typeof(bool) ) {
                bool res = value.ParseBool(false);
            }
            else if( type == typeof(string) ) {
                string res = value.ParseString("");
            }
            else {
                await Task.Run(() => value);
            }
            // The value is sent as the only parameter, whatever its runtime type.
            dynamic p = new ExpandoObject();
            p.type_command = "SET";
            p.extern_name = gearMsg.module;
            p.method_name = property;
            p.method_params = new object[] { value };
            return await mInterfaceCore.Command(p);
        }

        /// <summary>
        /// Hands the request to RequestAddListenerAsync with the session id. The module lookup
        /// still needs the module to be open.
        /// </summary>
        private async Task<object> AddEvent( string session_id, GearMessage gearMsg ) {
            int use_session = 0;
            if( use_session > 0 && session_id == null ) {
                return null;
            }
            System.IO.Pipes.NamedPipeClientStream ps = gearMsg.args?.FirstOrDefault() as System.IO.Pipes.NamedPipeClientStream;

            ModuleInfo info = mOpenedModuleInfoList[gearMsg.module];
            string module = gearMsg.module;
            string eventNm = gearMsg.method;

            return await RequestAddListenerAsync(gearMsg, session_id);
        }

        /// <summary>
        /// Passes the removal request and the session id to IPCFromExtFuncServer.
        /// </summary>
        private async Task<object> RemoveEvent( string session_id, GearMessage gearMsg ) {
            int use_session = 0;
            if( use_session > 0 && session_id == null ) {
                return null;
            }

            return await IPCFromExtFuncServer(gearMsg, session_id);
        }

        /// <summary>
        /// Runs SetConfigSync on the thread pool so the synchronous core call does not block the
        /// caller.
        /// </summary>
        private async Task<object> SetConfig(ModuleInfo info, string extern_name) {          
            return await Task.Run(() => SetConfigSync(info, extern_name));
        }

        /// <summary>
        /// Sends SetConfig only if the module exposes a SetConfig method that can accept one
        /// argument. Otherwise it returns null. The same dictionary instance is used in the
        /// validation array and in the command, and it is filled only after validation has passed.
        /// </summary>
        private object SetConfigSync(ModuleInfo info, string extern_name)
        {
            object result = null;
            Dictionary<string, object> args = new Dictionary<string, object>();
            object[] method_params = new object[] { args };
            if( !IsValidMethod(info, extern_name, "SetConfig", ref method_params) )
            {
                return result;
            }

            SetConfigParameters(extern_name, ref args);
            dynamic p = new ExpandoObject();
            p.type_command = "COMMAND";
            p.extern_name = extern_name;
            p.method_name = "SetConfig";
            p.method_params = new object[] { args };

            result = mInterfaceCore.CommandSync(p);
            return result;
        }

        /// <summary>
        /// Builds the settings that the module receives. Fixed keys come first. The
        /// InvokeExternMethod, Encrypt and Decrypt delegates are included so the module can call
        /// back into this process. The module's whitelist entry must exist, because it is indexed
        /// directly.
        /// </summary>
        private void SetConfigParameters( string module, ref Dictionary<string, object> args ) {
            Func<string, string, object[], object> InvokeExternMethod = this.InvokeExternMethod;
            Func<string, string> Encrypt = Config.Encrypt;
            Func<string, string> Decrypt = Config.Decrypt;

            args.Add("config.mainSolution", Config.MainSolution);
            args.Add("config.version", Config.Version);
            args.Add("config.project", Config.Project);
            args.Add("config.opmode", Config.OpMode.ToString());
            // The agent key is added only when a pipe is configured, so modules may find it
            // missing.
            if( Config.AgentPipe != null ) {
                args.Add("config.agent", JObject.FromObject(Config.AgentPipe));
            }
            args.Add("extern_method", InvokeExternMethod);
            args.Add("encrypt", Encrypt);
            args.Add("decrypt", Decrypt);
            args.Add("log.dir", Config.Log.Dir);
            args.Add("log.encrypt", Config.Log.Encrypt);
            args.Add("log.level", Config.Log.Level);
            args.Add("log.groupByDate", Config.Log.GroupByDate);
            args.Add("local.distribution", Config.Distribution);
            args.Add("local.command_debug", "false");

            // Whitelist config entries override matching defaults and add any new keys. For
            // example, an entry "log.level" replaces the default log level, while an unknown key
            // is simply added.
            if( Config.WhiteList[module].Config != null ) {
                foreach( KeyValuePair<string, object> pair in Config.WhiteList[module].Config ) {
                    if( args.ContainsKey(pair.Key) ) {
                        args[pair.Key] = pair.Value;
                    }
                    else {
                        args.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the module exposes the method and adjusts the argument count to its
        /// signature. A null argument array becomes empty. Too many arguments fails. Too few
        /// arguments passes only when the shortfall is no larger than the number of defaulted
        /// parameters.
        /// </summary>
        private bool IsValidMethod( ModuleInfo info, string module_name, string method_name, ref object[] method_params ) {

            if( info == null ) {
                Console.Error.WriteLine("NotExistModule");
                return false;
            }
            if( info.MethodInfoList.ContainsKey(method_name) ) {

                MethodInfo func = info.MethodInfoList[method_name];

                if( method_params == null ) {
                    method_params = new object[0];
                }

                System.Reflection.ParameterInfo[] oriParam = func.GetParameters();
                if( method_params.Length > oriParam.Length ) {
                    Console.Error.WriteLine("InputLackError", oriParam.Length, method_params.Length);
                    return false;
                }
                else if( oriParam.Length != method_params.Length ) {
                    int defaultCount = 0;
                    foreach( ParameterInfo parameter in oriParam ) {
                        if( parameter.HasDefaultValue ) {
                            defaultCount++;
                        }
                    }
                    // For example, take a method with 3 parameters, 1 of them defaulted. Given 2
                    // arguments, the shortfall is 1, which is within the limit, so a padded array
                    // is returned. Given 1 argument, the shortfall is 2, which is more than 1, so
                    // the check fails.
                    if( oriParam.Length - method_params.Length > defaultCount ) {
                        Console.Error.WriteLine("InputLackError", oriParam.Length, method_params.Length, defaultCount);
                        return false;
                    }
                    else {
                        // Type.Missing fills the missing positions so that reflection invocation
                        // uses the parameters' default values.
                        var add = Enumerable.Repeat(Type.Missing, oriParam.Length - method_params.Length);
                        method_params = method_params.Concat(add).ToArray();
                        return true;
                    }
                }
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the list is null or the module is not open, so callers can skip their
        /// own lookup.
        /// </summary>
        private bool IsValidProperty( string module_name, string property_name ) {
            if( mOpenedModuleInfoList != null && mOpenedModuleInfoList.ContainsKey(module_name) ) {
                return mOpenedModuleInfoList[module_name].PropertyInfoList.ContainsKey(property_name);
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Checks the module's event table in the same null-safe way as the property check.
        /// </summary>
        private bool IsValidEvent( string module_name, string event_name ) {
            if( mOpenedModuleInfoList != null && mOpenedModuleInfoList.ContainsKey(module_name) ) {
                return mOpenedModuleInfoList[module_name].EventInfoList.ContainsKey(event_name);
            }
            else {
                return false;
            }
        }
    }
}
