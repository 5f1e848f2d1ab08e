/*
 * Keeps the settings of external modules and the views that group them. ExternModule carries one
 * module's settings, with empty-string defaults for unset text. ExternModuleList stores modules by
 * key and builds a fresh filtered dictionary or list on each property access. Modules are grouped
 * by IsHttpOnly, IsStatic and whether FileName is empty. A StaticSessionId is used as a format
 * template: GetStaticIds and GetStaticModules substitute the user session id into {0}, while
 * StaticIds, TryGetStaticId and GetPlatformTypeByStaticId use the template as stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dalveren.Config;

namespace Dalveren.WGear
{
    internal class ExternModule
    {
        public string Name;
        public string FileName;
        public string Path;
        public bool IsDefaultLoading;
        public PlatformType Platform;
        public bool IsStatic;
        public string StaticSessionId;
        public bool IsHttpOnly;
        public bool RegisterRequired;
        public string LibName;
        public Dalveren.Config.LogSetting Log;
        public Dictionary<string, Object> Config;

        /// <summary>
        /// Text fields start as empty strings rather than null, so the IsNullOrEmpty filters in
        /// ExternModuleList treat an unset field as absent; Log and Config stay null and must be
        /// checked by whoever reads them.
        /// </summary>
        internal ExternModule()
        {
            Name = string.Empty;
            FileName = string.Empty;
            Path = string.Empty;
            IsDefaultLoading = false;
            Platform = PlatformType.AnyCPU;
            IsStatic = false;
            StaticSessionId = string.Empty;
            IsHttpOnly = false;
            RegisterRequired = false;
            LibName = string.Empty;
            Log = null;
            Config = null;
        }
    }

    internal class ExternModuleList
    {
        /// <summary>
        /// Keys are unique. Add keeps the first module registered under a key.
        /// </summary>
        private Dictionary<string, ExternModule> mModules;

        internal ExternModuleList()
        {
            mModules = new Dictionary<string, ExternModule>();
        }

        /// <summary>
        /// Returns the dictionary's own key collection, which is a live view, so later Add or
        /// Remove calls show up in it.
        /// </summary>
        internal ICollection Keys
        {
            get { return mModules.Keys; }
        }

        /// <summary>
        /// Builds a new dictionary on every read. Modules with a null or empty FileName are left
        /// out, so its count can be smaller than Modules.
        /// </summary>
        internal Dictionary<string, string> FileNames
        {
            get
            {
                Dictionary<string, string> fileNames = new Dictionary<string, string>();
                foreach(var item in mModules)
                {
                    if (string.IsNullOrEmpty(item.Value.FileName)) continue;

                    fileNames.Add(item.Key, item.Value.FileName);
                }
                return fileNames;
            }
        }
        
        internal Dictionary<string, string> Paths
        {
            get
            {
                Dictionary<string, string> paths = new Dictionary<string, string>();
                foreach(var item in mModules)
                {
                    if (string.IsNullOrEmpty(item.Value.Path)) continue;

                    paths.Add(item.Key, item.Value.Path);
                }
                return paths;
            }
        }

        internal Dictionary<string, string> LibNames
        {
            get
            {
                Dictionary<string, string> names = new Dictionary<string, string>();
                foreach(var item in mModules)
                {
                    if (string.IsNullOrEmpty(item.Value.LibName)) continue;
                    names.Add(item.Key, item.Value.LibName);
                }
                return names;
            }
        }

        /// <summary>
        /// Hands out the internal dictionary itself. Changes made through it skip the duplicate and
        /// missing-key checks in Add and Remove.
        /// </summary>
        internal Dictionary<string, ExternModule> Modules
        {
            get { return mModules; }
        }

        /// <summary>
        /// Holds every module that has a file name and is not HTTP-only, static and non-static
        /// alike. StaticModules and NonStaticModules split exactly this set by IsStatic.
        /// </summary>
        internal Dictionary<string, ExternModule> NormalModules
        {
            get
            {
                Dictionary<string, ExternModule> modules = new Dictionary<string, ExternModule>();
                foreach(var item in mModules)
                {
                    if (item.Value.IsHttpOnly || string.IsNullOrEmpty(item.Value.FileName)) continue;
                    modules.Add(item.Key, item.Value);
                }
                return modules;
            }
        }

        internal Dictionary<string, ExternModule> StaticModules
        {
            get
            {
                Dictionary<string, ExternModule> modules = new Dictionary<string, ExternModule>();
                foreach(var item in mModules)
                {
                    if (!item.Value.IsStatic || item.Value.IsHttpOnly || string.IsNullOrEmpty(item.Value.FileName)) continue;
                    modules.Add(item.Key, item.Value);
                }
                return modules;
            }
        }

        internal Dictionary<string, ExternModule> NonStaticModules
        {
            get
            {
                Dictionary<string, ExternModule> modules = new Dictionary<string, ExternModule>();
                foreach(var item in mModules)
                {
                    if (item.Value.IsStatic || item.Value.IsHttpOnly || string.IsNullOrEmpty(item.Value.FileName)) continue;
                    modules.Add(item.Key, item.Value);
                }
                return modules;
            }
        }

        /// <summary>
        /// Returns the raw templates with duplicates removed. Placeholders such as {0} are not
        /// filled in here.
        /// </summary>
        internal List<string> StaticIds
        {
            get
            {
                List<string> ids = new List<string>();
                foreach(var item in mModules)
                {
                    if (!item.Value.IsStatic ||
                        item.Value.IsHttpOnly ||
                        string.IsNullOrEmpty(item.Value.StaticSessionId)) continue;
                    
                    ids.Add(item.Value.StaticSessionId);
                }

                return ids.Distinct().ToList();
            }
        }

        /// <summary>
        /// Compares against the raw template and does not look at IsHttpOnly. It returns the
        /// platform of the first match found, or AnyCPU when no static module has this id.
        /// </summary>
        internal PlatformType GetPlatformTypeByStaticId(string staticId)
        {
            foreach(var item in mModules)
            {
                if (item.Value.IsStatic && item.Value.StaticSessionId == staticId) return item.Value.Platform;
            }
            return PlatformType.AnyCPU;
        }

        /// <summary>
        /// Fills the user session id into each static, non-HTTP template and removes duplicates.
        /// For example, with templates "Static_{0}" on two modules and userSessionId 3, the result
        /// is the single id "Static_3". A template without a placeholder comes back unchanged, and
        /// malformed braces make string.Format throw a FormatException.
        /// </summary>
        internal List<string> GetStaticIds(int userSessionId)
        {
            List<string> ids = new List<string>();
            
            foreach(var item in mModules)
            {
                if (!item.Value.IsStatic || 
                    item.Value.IsHttpOnly || 
                    string.IsNullOrEmpty(item.Value.StaticSessionId)) continue;
                
                ids.Add(string.Format(item.Value.StaticSessionId, userSessionId));
            }

            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Takes a formatted id, as produced by GetStaticIds, and collects the static, non-HTTP
        /// modules with a file name whose template gives that id for this user. A null or empty
        /// staticId returns an empty dictionary without scanning.
        /// </summary>
        internal Dictionary<string, ExternModule> GetStaticModules(string staticId, int userSessionId)
        {
            Dictionary<string, ExternModule> externModules = new Dictionary<string, ExternModule>();

            if (!string.IsNullOrEmpty(staticId))
            {
                foreach(var item in mModules)
                {
                    if (item.Value.IsStatic &&
                        !item.Value.IsHttpOnly &&
                        staticId.Equals(string.Format(item.Value.StaticSessionId, userSessionId)) &&
                        !string.IsNullOrEmpty(item.Value.FileName))
                    {
                        externModules.Add(item.Key, item.Value);
                    }
                }
            }
            
            return externModules;
        }

        /// <summary>
        /// Succeeds for any static module, HTTP-only ones included. The id it returns is the
        /// unformatted template and may be empty. An unknown key gives false with id set to null.
        /// </summary>
        internal bool TryGetStaticId(string module, out string id)
        {
            id = null;

            if (mModules.ContainsKey(module))
            {
                if (mModules[module].IsStatic)
                {
                    id = mModules[module].StaticSessionId;
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Holds the HTTP-only modules that have a file name. Together with NormalModules it covers
        /// every module that has a file name.
        /// </summary>
        internal Dictionary<string, ExternModule> HttpModules
        {
            get
            {
                Dictionary<string, ExternModule> modules = new Dictionary<string, ExternModule>();
                foreach(var item in mModules)
                {
                    if (!item.Value.IsHttpOnly || string.IsNullOrEmpty(item.Value.FileName)) continue;

                    modules.Add(item.Key, item.Value);
                }
                return modules;
            }
        }

        /// <summary>
        /// A duplicate key is ignored silently, with no exception and no replacement.
        /// </summary>
        internal void Add(string key, ExternModule value)
        {
            if (!mModules.ContainsKey(key)) mModules.Add(key, value);
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        internal void Remove(string key)
        {
            if (mModules.ContainsKey(key)) mModules.Remove(key);
        }

        /// <summary>
        /// Flattens each module into four string entries named after its fields: Name, FileName,
        /// Path and LibName. The result follows the enumeration order of the dictionary passed in.
        /// </summary>
        internal static List<Dictionary<string, string>> ToList(Dictionary<string, ExternModule> modules)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            foreach(var item in modules)
            {
                result.Add(new Dictionary<string, string>()
                {
                    { GetPropertyName<ExternModule, string>(x => x.Name), item.Value.Name },
                    { GetPropertyName<ExternModule, string>(x => x.FileName), item.Value.FileName },
                    { GetPropertyName<ExternModule, string>(x => x.Path), item.Value.Path },
                    { GetPropertyName<ExternModule, string>(x => x.LibName), item.Value.LibName }
                });
            }
            return result;
        }

        /// <summary>
        /// Reads the member name from the lambda body. The cast holds for plain member access such
        /// as x =&gt; x.Name; any other kind of body would throw an InvalidCastException.
        /// </summary>
        private static string GetPropertyName<T, P>(System.Linq.Expressions.Expression<System.Func<T, P>> propertyDelegate)
        {
            return ((System.Linq.Expressions.MemberExpression)propertyDelegate.Body).Member.Name;
        }

        internal bool ContainsKey(string key)
        {
            return mModules.ContainsKey(key);
        }
    }
}
