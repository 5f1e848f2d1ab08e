/*
 * Finds the directory of the assembly holding this code, so files placed beside it can be found by
 * full path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Dalveren.Common
{
    internal class FileUtils
    {
        internal static string ModulePath
        {
            get
            {
                string strModulePath = string.Empty;
                string executingAssemblyCodeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uriBuilder = new UriBuilder(executingAssemblyCodeBase);
                // The code base is a URI, so escapes such as %20 are turned back into plain path
                // characters first.
                string assemblyFilePath = Uri.UnescapeDataString(uriBuilder.Path);
                strModulePath = Path.GetDirectoryName(assemblyFilePath);

                return strModulePath;
            }
        }
    }
}
