/*
 * Lets native code reach managed code: one entry converts a native wide-string file name for
 * DocCircInfoLoader, and another hooks assembly resolution so missing assemblies load from beside
 * the executing assembly.
 */
using System;
using System.IO;
using System.Reflection;

internal partial class Module1
{
	internal static unsafe void InitAndLoadDocCircInfo(std.NativeWideString* fileName)
	{
		DocCircInfoLoader.DocCircInfoLoaderClass.InitAndLoadDocCircInfo(ConvertWideString(fileName));
	}

	internal static System.Reflection.Assembly InnerAssemblyResolveEventHandler(object sender, System.ResolveEventArgs args)
	{
		string assemblyPath;
		System.Reflection.Assembly result;
		string directory = null;
		assemblyPath = null;
		directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
		assemblyPath = System.IO.Path.Combine(directory, string.Concat(new System.Reflection.AssemblyName(args.Name).Name, ".dll"));
		// Null tells the runtime this handler could not resolve the assembly.
		if (!System.IO.File.Exists(assemblyPath))
		{
			result = null;
		}
		else
		{
			result = System.Reflection.Assembly.LoadFrom(assemblyPath);
		}
		return result;
	}

	internal static unsafe FormatCheck.Managed.SameFolderResolveSetter* ConstructSameFolderResolveSetter(FormatCheck.Managed.SameFolderResolveSetter* setter)
	{
		// Each call adds another subscription; the setter is returned unchanged.
		System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(InnerAssemblyResolveEventHandler);
		return setter;
	}
}
