/*
 * Creates COM classes straight from their DLLs, without registration: the library is loaded and
 * its DllGetClassObject hands out the class factory. Libraries stay loaded for the life of the
 * process, because the objects they create may outlive any one call.
 */
using System;
using System.Runtime.InteropServices;

namespace SqlServerHelpers
{
  /// <summary>
  /// IClassFactory.
  /// </summary>
  [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IClassFactory
  {
    [PreserveSig]
    int CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object outer, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
  }

  internal static class ComLoader
  {
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DllGetClassObject([MarshalAs(UnmanagedType.LPStruct)] Guid classId, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId, [MarshalAs(UnmanagedType.IUnknown)] out object classFactory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string procName);

    /// <summary>
    /// Returns the class factory of classId in the library, or null when the library, its
    /// DllGetClassObject or the class cannot be had.
    /// </summary>
    public static IClassFactory GetClassFactory(string libraryPath, Guid classId)
    {
      IntPtr module = LoadLibrary(libraryPath);
      if (module == IntPtr.Zero)
      {
        return null;
      }

      IntPtr procedure = GetProcAddress(module, "DllGetClassObject");
      if (procedure == IntPtr.Zero)
      {
        return null;
      }

      DllGetClassObject getClassObject = (DllGetClassObject)Marshal.GetDelegateForFunctionPointer(procedure, typeof(DllGetClassObject));

      return getClassObject(classId, typeof(IClassFactory).GUID, out object factory) == 0 ? factory as IClassFactory : null;
    }
  }
}
