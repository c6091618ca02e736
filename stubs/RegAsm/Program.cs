// Stand-in for .NET's regasm: "regasm.exe [/u] <assembly>" loads the assembly and, for every public
// class, calls its static [ComRegisterFunction] method (with /u, its [ComUnregisterFunction]) with
// that class's Type. There is no COM here; other options such as /codebase are accepted and ignored.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RegAsm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = args.FirstOrDefault(File.Exists);
            if (path == null)
            {
                Console.Error.WriteLine("用法：regasm.exe [/u] <程序集>");
                return 2;
            }
            bool unregister = args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase) || a.Equals("/unregister", StringComparison.OrdinalIgnoreCase));
            Type attribute = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
            foreach (Type t in Assembly.LoadFrom(path).GetExportedTypes().Where(t => t.IsClass))
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(attribute, false))
                    {
                        m.Invoke(null, new object[] { t });
                        Console.WriteLine((unregister ? "已注销 " : "已注册 ") + t.FullName);
                    }
            return 0;
        }
    }
}
