/*
 * Loads a COM type library from a file and, when no interop assembly for it exists yet under
 * Config.HOME_PATH, converts it into one with TypeLibConverter. TypeLibToAssembly calls
 * LoadTypeLibrary, which reports any load failure as null so that conversion is skipped.
 * Conversion first tries a call that sets a namespace and a version taken from the file's version
 * info. If that fails, it falls back to the overload without them. The nested sink ignores
 * importer events. The result is a FileInfo for the DLL, or null when loading, converting or
 * saving fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

using System.IO;

namespace Dalveren.WGearCore
{
    internal class CTypeLib {
        
		/// <summary>
		/// Returns null rather than throwing when loading fails or yields no library; the exception
		/// message is read into a local and then discarded.
		/// </summary>
		internal ITypeLib LoadTypeLibrary(string FileName)
		{
			ITypeLib      TLB_typeLib;
			try	{
				TLB_typeLib = CWin32.LoadTypeLib(FileName);
				if(TLB_typeLib == null) {
                    return null;					
				}

			}catch(Exception ex){
				string s=ex.Message;
				return null;
			}

		  return TLB_typeLib;
		}

		/// <summary>
		/// Example: ExternName "Foo" gives HOME_PATH\FooInterop.dll, and if that file already
		/// exists it is returned without any conversion. On every path where the type library was
		/// loaded, it is released before returning.
		/// </summary>
		internal FileInfo TypeLibToAssembly(string FilePath, string ExternName)
		{
            FileInfo nameFileInfo = null;
			ITypeLib typeLib = LoadTypeLibrary(FilePath);
			Console.WriteLine("CTypeLib - TypeLibToAssembly - FilePath = {0} , ExternName = {1}",FilePath,ExternName);
			if ( typeLib != null ) {
                string assemblyFileName = ExternName + "Interop.dll";
                nameFileInfo = new FileInfo(System.IO.Path.Combine(Config.HOME_PATH , assemblyFileName)) ;
                if (nameFileInfo == null)
                {
                    Marshal.ReleaseComObject(typeLib);
                    return null;
                }
                
                Console.WriteLine("CTypeLib - TypeLibToAssembly - nameFileInfo.Name = {0} , nameFileInfo.FullName = {1}", assemblyFileName, nameFileInfo.FullName);
                
                AssemblyBuilder      assemblyBuilder                 = null;
				TypeLibConverter     typeLibConverter                = null;
                ConversionEventHandler conversionEventHandler        = null;

                if (!nameFileInfo.Exists)   //DLL파일이 존재하지 않을 때만 생성
                {
				    FileVersionInfo file_Version_Info = FileVersionInfo.GetVersionInfo(FilePath);
				    typeLibConverter = new TypeLibConverter();
    				conversionEventHandler = new ConversionEventHandler();

                    try	{
	    				            // Try to convert the type library to an assembly
                                    assemblyBuilder = typeLibConverter.ConvertTypeLibToAssembly(
                                                       typeLib,              //typeLib
                                                       nameFileInfo.FullName, //asmFileName
                                                       TypeLibImporterFlags.None,   //flags
                                                       conversionEventHandler,          //notifySink
                                                       null,                 //publicKey
                                                       null,                 //keyPair
                                                        "Dalveren.WGearCore.Interop",        //asmNamespace
                                                       new Version(file_Version_Info.FileMajorPart, file_Version_Info.FileMinorPart, file_Version_Info.FileBuildPart, file_Version_Info.FilePrivatePart));

                    }catch(Exception e){
                                    Console.WriteLine(e.Message);

                    }

	    			// This second attempt runs only if the first conversion threw or returned
	    			// null. It lets the converter choose the namespace and version, and passes
	    			// false for unsafeInterfaces.
	    			try {
	        				if(assemblyBuilder == null) {
                                        assemblyBuilder = typeLibConverter.ConvertTypeLibToAssembly(
                                                       typeLib,              //typeLib
                                                       nameFileInfo.FullName, //asmFileName
                                                       (int)TypeLibImporterFlags.None,   //flags
                                                       conversionEventHandler,          //notifySink
                                                       null,                 //publicKey
                                                       null,                 //keyPair
                                                        false);
                    }

	    			}catch(Exception e){
	    				Console.WriteLine(e.Message);
                                    // If both conversions fail, the library is released here,
                                    // because this early return skips the release at the end.
                                    Marshal.ReleaseComObject(typeLib);
                                    return null;
	    			}

                    // A save failure sets the returned FileInfo to null, so callers treat the
                    // library as not converted.
                    try{
                        assemblyBuilder.Save(assemblyFileName);
                        Console.WriteLine("CTypeLib - TypeLibToAssembly - typeLib {0}", nameFileInfo.FullName);
                    }
                    catch (Exception e) {
                        Console.Error.WriteLine("CTypeLib - TypeLibToAssembly - FileName:{0}, HomePath:{1} Save Failure!!", nameFileInfo.FullName, Directory.GetCurrentDirectory());
                        Console.Error.WriteLine(e.Message);
                        nameFileInfo = null;
                    }
                }
                                                                                            
				// This release runs both when the DLL already existed and when it was just
				// generated.
				Marshal.ReleaseComObject(typeLib);

			}

			return nameFileInfo;

		}
		/// <summary>
		/// The converter requires this notification sink. It drops every event report and returns
		/// null from ResolveRef, so it supplies no assembly for any referenced type library.
		/// </summary>
		internal class ConversionEventHandler : ITypeLibImporterNotifySink
		{
			public void ReportEvent(ImporterEventKind eventKind, int eventCode, System.String eventMsg)
			{
			}
			public Assembly ResolveRef(object typeLib)
			{
		        return null;
			}
		}
	
	}
}
