/*
 * Loads a native DLL from a file path and binds its exported functions onto the private instance
 * fields of a caller-supplied object, turning each export into a delegate of that field's type.
 * Derived classes call ModuleLoad with the path and the field-holding object, use the filled
 * delegates, then call ModuleUnload to free the module. One handle field is shared by loading,
 * symbol lookup and unloading. Failures are written to the console and reported by return value
 * rather than thrown.
 */
namespace Dalveren.Common
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using SecureAgent.NFW;
    
    public class LibraryWrapperBase
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);
        
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);
        
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        
        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        /// <summary>
        /// Handle returned by LoadLibrary; IntPtr.Zero means no module is held, which ModuleUnload
        /// checks before freeing.
        /// </summary>
        private IntPtr handleModule = IntPtr.Zero;

        /// <summary>
        /// True only after ModuleLoad bound every field; reset to false at the start of each load
        /// and unload.
        /// </summary>
        public bool ModuleStatus { get; set; } = false;

        /// <summary>
        /// 모듈 Function Generic Load
        /// 함수 Type Explicit 전달 필요
        /// </summary>
        private Delegate LoadFunction<T>(string functionName)
        {
            var functionAddress = GetProcAddress(handleModule, functionName);

            // A missing export is logged with its name and the last error code and reported as
            // null, which ModuleLoad treats as failure.
            if (functionAddress == IntPtr.Zero)
            {
                Console.WriteLine(String.Format(StringDecryptor.Decrypt("\x14\xde\x8a\x64\x10\x4d\xd8\x13\x1e\x51\xe9\x79\x78\x46\xed\x63\x46\xd0\xf9\x2e\x15\x42\x98\x64\x5c"), functionName, GetLastError()));
                return null;
            }

            var functionDelegate = Marshal.GetDelegateForFunctionPointer(functionAddress, typeof(T));

            return functionDelegate;
        }

        /// <summary>
        /// 모듈 Function Type Reflaction Load
        /// 전달된 Type 으로 Delegate 리턴.
        /// </summary>
        private Delegate LoadFunction(string functionName, Type functionType)
        {
            var functionAddress = GetProcAddress(handleModule, functionName);

            if (functionAddress == IntPtr.Zero)
            {
                Console.WriteLine(String.Format(StringDecryptor.Decrypt("\x14\xde\x8a\x64\x10\x4d\xd8\x13\x1e\x51\xe9\x79\x78\x46\xed\x63\x46\xd0\xf9\x2e\x15\x42\x98\x64\x5c"), functionName, GetLastError()));
                return null;
            }

            // The delegate type must match the export's signature and calling convention; this
            // call cannot check that, so a mismatch shows only when the delegate is invoked.
            var functionDelegate = Marshal.GetDelegateForFunctionPointer(functionAddress, functionType);

            return functionDelegate;
        }

        /// <summary>
        /// 모듈 Load
        /// </summary>
        protected bool ModuleLoad(string moduleName, object moduleFuncList)
        {
            Console.WriteLine(StringDecryptor.Decrypt("\x31\xae\xfd\x43\x05UÕ\x7fv\xd8\xc5\xd1\x7f") + moduleName);

            // Reset first so every early return below reports failure.
            ModuleStatus = false;

            string modulePath = moduleName;

            // moduleName is used directly as the path, so a relative name is resolved against the
            // current directory and must exist there.
            if (File.Exists(modulePath) == false)
            {
                Console.Error.WriteLine(StringDecryptor.Decrypt("\x31\x8c\x8a\x2c\x0b\x14\xc5\x49Y\x5c\x86\x1c\x01BC\xb8\x33\x16\x1f\x98\x25\x1fQ^\xb3") + modulePath + StringDecryptor.Decrypt("\x0f\xd8\x97\x00\x13\x13\xd7\x02\x16C\x84\xf2\x32D\x1dF\xab\x33\x12"));
                return ModuleStatus;
            }

            try
            {
                handleModule = LoadLibrary(modulePath);

                if (handleModule == IntPtr.Zero)
                {
                    Console.Error.WriteLine(String.Format(StringDecryptor.Decrypt("\xd3\xdf\xee\x39'\x93\x02/S\x91\xbf\x88\x35\x03^#}\x9f\x91\x3a_\x82\x8d0\xdbF\x84Y\xe2\x23\xab\xe9\x32|\x94\x8dQ\x00"), GetLastError()));
                    return ModuleStatus;
                }

                // Every private instance field is treated as an import: a field named Init of
                // delegate type InitFn is filled with a delegate for the export Init. A
                // non-delegate field type makes the delegate creation throw, which lands in the
                // catch below.
                FieldInfo[] objectFields = moduleFuncList.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance);

                for (int i = 0; i < objectFields.Length; i++)
                {
                    var moduleFunc = LoadFunction(objectFields[i].Name, objectFields[i].FieldType);

                    // The loop stops at the first missing export, so earlier fields stay assigned
                    // and the module stays loaded while false is returned.
                    if (moduleFunc == null)
                    {
                        Console.Error.WriteLine(StringDecryptor.Decrypt("\x31\x92\x8c\x38\x05\x16\xc5\x03_Q\x83\xb3\x04C\x4bQ\x83Q\x1f\x98\x35\x04Q") + objectFields[i].Name + StringDecryptor.Decrypt("\x05\x98\x9a\x22\x15\x12\x9b\x5eW\xf2\xc59Y\t_]X\xa6"));
                        return ModuleStatus;
                    }

                    objectFields[i].SetValue(moduleFuncList, moduleFunc);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(StringDecryptor.Decrypt("FM\xe7\xea\x88$NFCS\x96\x17W\x01\x14FT\xf27-w\rL\xf7\xede") + e.Message);
                return ModuleStatus;
            }

            ModuleStatus = true;

            Console.WriteLine(StringDecryptor.Decrypt("Q^\xb2\xee\x985THT)\xd1\x861\x03\x14BT\x32}D"));

            return ModuleStatus;
        }

        /// <summary>
        /// 모듈 Unload
        /// </summary>
        protected void ModuleUnload()
        {
            Console.WriteLine(StringDecryptor.Decrypt("P^\x8c\x2c\x0b_\\\xe6/M~\xc3\x32\x12bG]\xde\xc3"));
            
            ModuleStatus = false;

            if (handleModule == IntPtr.Zero)
            {
                Console.WriteLine(StringDecryptor.Decrypt("19\xff~\x05\x16\xa5\x13\x0b\xfd\xe2\x1c\x32RX]\x82\xa6\x30XO"));
                return;
            }

            try
            {
                // A failed FreeLibrary is only logged; the handle is still reset below.
                if (FreeLibrary(handleModule) == false)
                {
                    Console.WriteLine(String.Format(StringDecryptor.Decrypt("\x91AI\xed\x16M\x07]\x08Po\x0fH)\x07\\\x01\xb7\x07X\x11QI\x13\xed\x30M/]\xed\x32\x06Y\x11\x11P\x1d\xb6\x01\f\f\xe9\xff"), GetLastError()));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(StringDecryptor.Decrypt("17\xff~\x17D\xd7\x16\x10^\x84\xb2\xdb1\x08r\x11$d\x8f\xbd\xd11W\nG\xb6\xa7\xe27N\x4bH\xb6\xec\xe24\x11}") + e.Message + StringDecryptor.Decrypt("\x05\x98\x9a\x22\x15\x12\x9b\x5eW\xf2\xc59Y\t_]X\xa6"));
            }

            // Delegates that ModuleLoad stored in the field object are not cleared here and point
            // into the freed module afterwards.
            handleModule = IntPtr.Zero;

            Console.WriteLine(StringDecryptor.Decrypt("19\xff~\x15G\xc6\x16CY\x86\xb9\x8bs\x05x\x10B\x7f\x92\xaf\x8a"));
        }
    }
}
