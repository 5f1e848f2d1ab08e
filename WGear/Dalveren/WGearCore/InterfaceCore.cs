/*
 * Routes loosely typed host requests to a single ModuleCore instance. Each request is either an
 * ExpandoObject or an object with public properties, and IF_GetInputValue reads its fields by the
 * string keys below. Create must run first: it copies HomePath and ExternList into Config, builds
 * the ModuleCore and returns the extern names it reports. Command (async) and CommandSync pick a
 * ModuleCore call from type_command and return null when the ModuleCore is absent or a required
 * field is missing. A successful Destroy disposes the ModuleCore and clears the field, so later
 * commands return null until Create runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalveren.WGearCore
{
	public class InterfaceCore
	{
		/// <summary>
		/// These keys must match ExpandoObject keys or property names exactly, because both lookups
		/// in IF_GetInputValue are case-sensitive.
		/// </summary>
		private const string TYPE_COMMAND = "type_command";
		private const string EXTERN_NAME = "extern_name";
		private const string EXTERN_CONNECT = "Connect";
		private const string EXTERN_CREATE = "Create";
		private const string EXTERN_DESTROY = "Destroy";
		private const string METHOD_NAME = "method_name";
		private const string METHOD_PARAMS = "method_params";
		private const string EVENT_NAME = "event_name";
		private const string METHOD_EVENT_CALLBACK = "event_callback";
		private const string METHOD_MESSAGE_FUNCTION = "msg_function";
		private const string METHOD_OPEN = "OPEN";
		private const string METHOD_CLOSE = "CLOSE";
		private const string METHOD_COMMAND = "COMMAND";
		private const string METHOD_GET = "GET";
		private const string METHOD_SET = "SET";
		private const string METHOD_LISTENER = "LISTENER";

		/// <summary>
		/// This is compared with the runtime type's short Name, so any class whose name is
		/// "ExpandoObject" takes the dictionary path.
		/// </summary>
		private const string PARAM_TYPE_EXPANDO = "ExpandoObject";
		private const string CREATE_MODULE = "create_module";
		private const string HOME_PATH = "HomePath";
		private const string EXTERN_LIST = "ExternList";
		private const string EXTERN_PATH_LIST = "ExternPathList";

		/// <summary>
		/// Holds null before Create and after a successful Destroy, and Command and CommandSync use
		/// that null to refuse work.
		/// </summary>
		private ModuleCore IF_ModuleCore = null;

		public InterfaceCore()
		{
		}

		/// <summary> WGearCore를 Load했을 때 Interface 테이블을 초기화 하는 함수 </summary>
		/// <param name="CreateInput"> 필요한 형식을 가져오기 위해 클래스(ExpandoObject)의 타입을 전달 받는다. </param>
		/// <returns>
		/// 성공 시 : { 초기화에 성공한 module들의 이름 배열 }
		/// 실패 시 : null
		/// </returns>
		public object Create( object CreateInput )
		{
			// Returns the extern name array, or null on any failed step.
			object create_result = null;

			if( !IF_IsValidObject( CreateInput ) )
			{
				return null;
			}

			if( !IF_IsValidObject( IF_GetInputValue(CreateInput, HOME_PATH) ) )
			{
				return null;
			}

			// A HomePath value that is not a string throws InvalidCastException here rather than
			// returning null.
			Config.HOME_PATH = (string)IF_GetInputValue(CreateInput, HOME_PATH);
			// If ExternList is absent, Config.ExternList becomes null, and a value of any other
			// type throws InvalidCastException.
			Config.ExternList = (List<Dictionary<string, string>>)IF_GetInputValue(CreateInput, EXTERN_LIST);

			if( !IF_CreateModuleCore() )
			{
				return null;
			}

			// The ModuleCore is already stored at this point, so Create can return null here while
			// Command still works against it.
			string[] extern_name_array = IF_GetExternList();

			if( IF_IsValidObject(extern_name_array) )
			{
				create_result = extern_name_array;
			}
			else
			{
				create_result = null;
			}
			return create_result;
		}

		/// <summary>
		/// Returns a WgearError code instead of null.
		/// </summary>
		public object Destroy( object DestroyInput )
		{
			if( !IF_IsValidObject(DestroyInput) )
			{
				return WgearError.FAIL_ARG_NULL;
			}

			// HomePath is only checked for presence; its value is not used.
			if( !IF_IsValidObject(IF_GetInputValue(DestroyInput, HOME_PATH)) )
			{
				return WgearError.FAIL_ARG_NULL;
			}

			// If the ModuleCore is missing or not initialised, the result is FAIL_INTERFACE and
			// any existing instance is kept.
			if( !IF_DestroyModuleCore() )
			{
				return WgearError.FAIL_INTERFACE;
			}

			return WgearError.SUCCESS;
		}

        /// <summary>
        /// Each case reads only the fields it needs, and a missing required field yields null
        /// rather than an exception.
        /// </summary>
        public async Task<Object> Command(Object CommandInput )
        {
			object command_ret = null;

			if( !IF_IsValidObject(CommandInput) )
			{
				return null;
			}

			if( IF_ModuleCore == null )
			{
				return null;
			}

			string type_command = (string)IF_GetInputValue( CommandInput, TYPE_COMMAND );
			if( !IF_IsValidObject(type_command) )
			{
				return null;
			}
			
			switch( type_command )
			{
				case METHOD_OPEN:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						if( !IF_IsValidObject(extern_name) )
						{
							command_ret = null;
							break;
						}

						// msg_function is optional and passes through as null when absent. A
						// delegate of another signature throws InvalidCastException.
						Func<object, Task<object>> parent_message = (Func<object, Task<object>>)IF_GetInputValue(CommandInput, METHOD_MESSAGE_FUNCTION );

						// The MC_Open result is returned as is and is not awaited.
						command_ret = IF_ModuleCore.MC_Open( extern_name, parent_message );
						break;
					}
				case METHOD_CLOSE:
					{
						string extern_name = (string)IF_GetInputValue(CommandInput, EXTERN_NAME );
						if( !IF_IsValidObject(extern_name) )
						{
							command_ret = null;
							break;
						}

						// The close code is returned in its string form, not as a WgearError.
						WgearError close_result = IF_ModuleCore.MC_Close( extern_name );
						if( IF_IsValidObject(close_result) )
						{
							command_ret = close_result.ToString();
						}
						else
						{
							command_ret = null;
						}
						break;
					}
				case METHOD_COMMAND:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						string method_name = (string)IF_GetInputValue( CommandInput, METHOD_NAME );
						if( !IF_IsValidObject(extern_name) || !IF_IsValidObject(method_name) )
						{
							command_ret = null;
							break;
						}
						object[] method_params = null;
						// A typed object's method_params property is read directly. An
						// ExpandoObject has no such CLR property, so it falls back to the
						// dictionary lookup. Either way, a missing entry passes a null array on.
						if( CommandInput.GetType().GetProperty( METHOD_PARAMS ) != null )
						{
							method_params = (object[])CommandInput.GetType().GetProperty( METHOD_PARAMS ).GetValue( CommandInput );
						}
						else
						{
							method_params = (object[])IF_GetInputValue( CommandInput, METHOD_PARAMS );
						}

						// Unlike OPEN and LISTENER, this result is awaited, so the caller receives
						// the completed value.
						command_ret = await IF_ModuleCore.MC_Command( extern_name, method_name, method_params );
						break;
					}
				case METHOD_GET:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						string method_name = (string)IF_GetInputValue( CommandInput, METHOD_NAME );
						if( !IF_IsValidObject(extern_name) || !IF_IsValidObject(method_name) )
						{
							command_ret = null;
							break;
						}
						object[] method_params = null;
						if( CommandInput.GetType().GetProperty( METHOD_PARAMS ) != null )
						{
							method_params = (object[])CommandInput.GetType().GetProperty( METHOD_PARAMS ).GetValue( CommandInput );
						}
						else
						{
							method_params = (object[])IF_GetInputValue( CommandInput, METHOD_PARAMS );
						}

						command_ret = await IF_ModuleCore.MC_GetValue( extern_name, method_name, method_params );
						break;
					}
				case METHOD_SET:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						string method_name = (string)IF_GetInputValue( CommandInput, METHOD_NAME );
						if( !IF_IsValidObject(extern_name) || !IF_IsValidObject(method_name) )
						{
							command_ret = null;
							break;
						}
						object[] method_params = null;
						if( CommandInput.GetType().GetProperty( METHOD_PARAMS ) != null )
						{
							method_params = (object[])CommandInput.GetType().GetProperty( METHOD_PARAMS ).GetValue( CommandInput );
						}
						else
						{
							method_params = (object[])IF_GetInputValue( CommandInput, METHOD_PARAMS );
						}

						command_ret = await IF_ModuleCore.MC_SetValue( extern_name, method_name, method_params );
						break;
					}
				// Only extern_name is checked here; event_name and event_callback may be null when
				// they reach MC_Listener.
				case METHOD_LISTENER:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						if( !IF_IsValidObject(extern_name) )
						{
							command_ret = null;
							break;
						}

						string event_name = (string)IF_GetInputValue( CommandInput, EVENT_NAME );
						object event_callback = IF_GetInputValue(CommandInput, METHOD_EVENT_CALLBACK);

						command_ret = IF_ModuleCore.MC_Listener( extern_name, event_name, event_callback );
						break;
					}
				// An unknown type_command returns null without logging, unlike CommandSync.
				default:
					{
						command_ret = null;
						break;
					}
			}

			return command_ret;
		}

		/// <summary>
		/// This is the blocking counterpart of Command, and it accepts only COMMAND.
		/// </summary>
		public object CommandSync( object CommandInput )
		{
			object command_ret = null;

			if( !IF_IsValidObject(CommandInput) )
			{
				return null;
			}

			if( IF_ModuleCore == null )
			{
				return null;
			}

			string type_command = (string)IF_GetInputValue( CommandInput, TYPE_COMMAND );
			if( !IF_IsValidObject(type_command) )
			{
				return null;
			}

			switch( type_command )
			{
				case METHOD_COMMAND:
					{
						string extern_name = (string)IF_GetInputValue( CommandInput, EXTERN_NAME );
						string method_name = (string)IF_GetInputValue( CommandInput, METHOD_NAME );
						if( !IF_IsValidObject(extern_name) || !IF_IsValidObject(method_name) )
						{
							command_ret = null;
							break;
						}
						object[] method_params = null;
						if( CommandInput.GetType().GetProperty( METHOD_PARAMS ) != null )
						{
							method_params = (object[])CommandInput.GetType().GetProperty( METHOD_PARAMS ).GetValue( CommandInput );
						}
						else
						{
							method_params = (object[])IF_GetInputValue( CommandInput, METHOD_PARAMS );
						}

						command_ret = IF_ModuleCore.MC_CommandSync( extern_name, method_name, method_params );
						break;
					}
				default:
					{
						// Every other type_command, including OPEN and GET, is written to standard
						// error and returns null.
						Console.Error.WriteLine( "invalid type_command : {0}", type_command );
						command_ret = null;
						break;
					}
			}

			return command_ret;
		}

		/// <summary>
		/// Always succeeds and replaces whatever instance the field held.
		/// </summary>
		private bool IF_CreateModuleCore()
		{
			this.IF_ModuleCore = new ModuleCore();
			return true;
		}

		private bool IF_DestroyModuleCore()
		{
			// Refuses to destroy an instance whose MC_InitStatus is false, which leaves it in
			// place.
			if (this.IF_ModuleCore == null || this.IF_ModuleCore.MC_InitStatus == false)
			{
				return false;
			}

			if( this.IF_ModuleCore != null )
			{
				this.IF_ModuleCore.Dispose();
				this.IF_ModuleCore = null;
			}
			return true;
		}

		private string[] IF_GetExternList()
		{
			string[] retContainer = null;

			// MC_InitStatus false means the ModuleCore did not finish initialising, so no list is
			// requested.
			if (this.IF_ModuleCore.MC_InitStatus == false)
			{
				// not create the module yet
				return null;
			}

			var moduleList = this.IF_ModuleCore.MC_GetExternList();

			if (!IF_IsValidObject(moduleList))
			{
				return null;
			}

			retContainer = moduleList;

			return retContainer;
		}

		/// <summary>
		/// Returns null when the input is null, the key or property is missing, or the value is
		/// null. For an ExpandoObject, every entry is scanned and the one whose key matches is
		/// kept. For other types, only public properties are found, so public fields are invisible.
		/// For example, new { extern_name = "a" } yields "a" for EXTERN_NAME and null for
		/// METHOD_NAME.
		/// </summary>
		private object IF_GetInputValue(object ParamInput, string PropertyName)
		{
			object inputValue = null;

			if (!IF_IsValidObject(ParamInput))
			{
				return inputValue;
			}

			dynamic d_ParamInput = null;

			switch (ParamInput.GetType().Name)
			{
				case PARAM_TYPE_EXPANDO:
					d_ParamInput = new ExpandoObject();
					d_ParamInput = (IDictionary<String, Object>)ParamInput;
					if (IF_IsValidObject(d_ParamInput))
					{
						foreach (var item in d_ParamInput)
						{
							if (item.Key == PropertyName)
							{
								inputValue = item.Value;
							}
						}
					}
					break;
				default:
					if (ParamInput.GetType().GetProperty(PropertyName) != null)
					{
						object value = ParamInput.GetType().GetProperty(PropertyName).GetValue(ParamInput);
						if (value != null)
						{
							inputValue = value;
						}
					}
					break;
			}

			return inputValue;
		}

		/// <summary>
		/// In practice this is a null check: any non-null object, including an empty string or an
		/// empty array, counts as valid.
		/// </summary>
		private bool IF_IsValidObject( object ObjectInput )
		{
			bool retStatus = false;

			if( ObjectInput != null )
			{
				Type objType = null;
				objType = ObjectInput.GetType();
				if( objType != null )
				{
					retStatus = true;
				}
			}
			else
			{
				retStatus = false;
			}

			return retStatus;
		}
	}
}
