namespace Dalveren.WGearCore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// 확장 폼
    /// 자신의 STA 쓰레드(ExternCore.EC_Run)에서 확장 모듈을 리플렉션으로 로드하고,
    /// 메소드/이벤트/속성 테이블을 채운 뒤 모든 호출을 자신의 UI 쓰레드에서 수행한다.
    /// </summary>
    internal class ExternForm : Form
    {
        internal ModuleStatus mStatus = ModuleStatus.NONE;
        internal ExternItem mExternItem;
        internal string mName;

        internal Dictionary<string, MethodInfo> mMethodInfos = new Dictionary<string, MethodInfo>();
        internal Dictionary<string, EventInfo> mEventInfos = new Dictionary<string, EventInfo>();
        internal Dictionary<string, PropertyInfo> mPropertyInfos = new Dictionary<string, PropertyInfo>();
        internal Dictionary<string, object> mMethodInstances = new Dictionary<string, object>();
        internal Dictionary<string, object> mPropertyInstances = new Dictionary<string, object>();
        internal Dictionary<string, Func<object, Task<object>>> mEventCallbacks = new Dictionary<string, Func<object, Task<object>>>();

        /// <summary>
        /// 모듈에서 부모로 보내는 메시지 함수
        /// </summary>
        private Func<object, Task<object>> mMessageFunction = null;

        /// <summary>
        /// 폼을 만든 쓰레드의 SynchronizationContext (폼은 자신의 STA 쓰레드에서 돌므로, 만든 쓰레드에 WinForms 컨텍스트를 남기지 않는다)
        /// </summary>
        private readonly SynchronizationContext mCreatorContext = SynchronizationContext.Current;

        internal ExternForm(string name, ExternItem item)
        {
            SynchronizationContext.SetSynchronizationContext(mCreatorContext);
            mName = name;
            mExternItem = item;
            ShowInTaskbar = false;
            Text = name;
        }

        /// <summary>
        /// 폼은 그려지지 않고 핸들만 만들어 모듈을 로드한다
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                EF_Load();
            }
            base.SetVisibleCore(false);
        }

        private void EF_Load()
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(mExternItem.Path);
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (!type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                    {
                        continue;
                    }

                    object instance = Activator.CreateInstance(type);

                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => !m.IsSpecialName))
                    {
                        if (!mMethodInfos.ContainsKey(method.Name))
                        {
                            mMethodInfos.Add(method.Name, method);
                            mMethodInstances.Add(method.Name, instance);
                        }
                    }
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (!mPropertyInfos.ContainsKey(property.Name))
                        {
                            mPropertyInfos.Add(property.Name, property);
                            mPropertyInstances.Add(property.Name, instance);
                        }
                    }
                    foreach (EventInfo evt in type.GetEvents(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (!mEventInfos.ContainsKey(evt.Name))
                        {
                            mEventInfos.Add(evt.Name, evt);
                            evt.AddEventHandler(instance, EF_CreateEventHandler(evt));
                        }
                    }
                }
                mStatus = ModuleStatus.TRUE;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ExternForm load fail : {0} ({1})", mExternItem.Path, ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                mStatus = ModuleStatus.FALSE;
            }
        }

        /// <summary>
        /// 이벤트 형식에 맞는 핸들러를 만들어 인자를 EF_RaiseEvent 로 넘긴다
        /// </summary>
        private Delegate EF_CreateEventHandler(EventInfo evt)
        {
            ParameterExpression[] parameters = evt.EventHandlerType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Call(Expression.Constant(this), typeof(ExternForm).GetMethod(nameof(EF_RaiseEvent), BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.Constant(evt.Name),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(evt.EventHandlerType, call, parameters).Compile();
        }

        private void EF_RaiseEvent(string eventName, object[] args)
        {
            Func<object, Task<object>> callback = null;
            lock (mEventCallbacks)
            {
                mEventCallbacks.TryGetValue(eventName, out callback);
            }
            object data = args.Length == 1 ? args[0] : args;
            if (callback != null)
            {
                callback(EF_ConvertType(data));
            }
        }

        /// <summary>
        /// 모듈 메소드를 폼 쓰레드에서 호출
        /// </summary>
        internal object EF_InvokeMethod(string methodName, object[] methodParams)
        {
            MethodInfo method = mMethodInfos[methodName];
            object instance = mMethodInstances[methodName];
            object[] args = EF_ConvertParams(method, methodParams);
            Func<object> invoke = () =>
            {
                try
                {
                    return method.Invoke(instance, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
            };
            return InvokeRequired ? Invoke(invoke) : invoke();
        }

        /// <summary>
        /// JSON 에서 온 인자를 메소드의 파라미터 형식으로 바꾼다
        /// </summary>
        private object[] EF_ConvertParams(MethodInfo method, object[] methodParams)
        {
            ParameterInfo[] infos = method.GetParameters();
            object[] args = new object[infos.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                object value = (methodParams != null && i < methodParams.Length) ? methodParams[i] : Type.Missing;
                if (value == Type.Missing)
                {
                    args[i] = infos[i].HasDefaultValue ? infos[i].DefaultValue : Type.Missing;
                }
                else if (value == null || infos[i].ParameterType.IsInstanceOfType(value))
                {
                    args[i] = value;
                }
                else
                {
                    args[i] = Newtonsoft.Json.Linq.JToken.FromObject(value).ToObject(infos[i].ParameterType);
                }
            }
            return args;
        }

        /// <summary>
        /// 모듈의 결과를 부모에 넘길 수 있는 값으로 바꾼다 (Task 는 결과를 기다린다)
        /// </summary>
        internal object EF_ConvertType(object value)
        {
            if (value is Task task)
            {
                task.Wait();
                PropertyInfo result = task.GetType().GetProperty("Result");
                return result == null ? null : result.GetValue(task);
            }
            return value;
        }

        /// <summary>
        /// 부모에게 메시지를 보낼 함수를 등록
        /// </summary>
        internal void EF_SetMessage(object msgFunction)
        {
            mMessageFunction = msgFunction as Func<object, Task<object>>;
        }
    }
}
