/*
 * Makes the native SDK loadable before any P/Invoke call. Unless manual loading is requested,
 * every embedded DLL is written next to the entry assembly, with the x64 or x86 copy chosen by
 * process bitness; then the SDK library is loaded with LoadLibrary. Files that already exist there
 * are left untouched.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;

namespace RenneMex
{
    public class HelperMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern System.IntPtr LoadLibrary(string dllToLoad);
        private static List<string> components = new List<string>()
        {
            "BXSDK.dll",
            "FPReaderModuleFutronic.dll",
            "ftrScanAPI.dll",
        };

        private static bool Is64BitProcess()
        {
            // Pointer size is 8 bytes in a 64-bit process and 4 in a 32-bit one.
            return System.IntPtr.Size == 8;
        }
        private static List<string> GetAllDLLs()
        {
            var assembly = Assembly.GetExecutingAssembly();
            List<string> list = new List<string>();
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (resourceName.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the first three dot-separated segments, so
                    // RenneMex.native.x64.BXSDK.dll gives BXSDK.dll; the x64 and x86 copies yield
                    // the same name, so duplicates are dropped.
                    int idx = resourceName.IndexOf(".") + 1;
                    idx = resourceName.IndexOf(".", idx) + 1;
                    idx = resourceName.IndexOf(".", idx) + 1;

                    var dllName = resourceName.Substring(idx);
                    if (!list.Contains(dllName))
                    {
                        list.Add(dllName);
                    }
                }
            }

            return list;
        }
        private static void LoadBinary(string binaryName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            
            string binaryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + binaryName;
            
            if (!File.Exists(binaryPath))
            {
                // Rebuilds the resource name from the same three-segment prefix that GetAllDLLs
                // strips, picking the folder for the current bitness.
                string name = "RenneMex.native." + (Is64BitProcess() ? "x64." : "x86.") + binaryName;
                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    System.Console.WriteLine(name);
                    byte[] bytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
                    File.WriteAllBytes(binaryPath, bytes);
                }
            }
        }
        public static void LoadBinaries(bool manualLoad = false)
        {
            if (!manualLoad)
            {
               foreach (string current in GetAllDLLs())
                {
                    LoadBinary(current);
                }
            }

            // Runs in both modes, so with manualLoad the caller must already have put the library
            // where LoadLibrary searches.
            LoadLibrary("BXSDK.dll");
            return;
        }
    }
}
