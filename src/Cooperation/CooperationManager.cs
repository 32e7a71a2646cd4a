/*
 * Loads a plugin assembly from the working directory whose file name starts with "Co_" and ends in
 * ".dll", creates its type named after this namespace and the file name, and keeps it as one
 * shared ICooperation1. initCooperation must succeed before getCoopration returns anything but
 * null.
 */
using System;
using System.Reflection;
using System.IO;
using Cooperation1;

namespace Cooperation
{
    class CooperationManager
    {
        public static readonly int DT_APDU_COMM = 1;
        public static readonly int DT_APDU_RESP = 2;
        /// <summary>
        /// Resolves to this class's namespace, so the plugin type must be declared in the same
        /// namespace.
        /// </summary>
        static string TXT_NAMESPACE = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Namespace;
        static string NAME_PRE_DLL = "Co_";
        static ICooperation1 s_Cooperation = null;


        public static bool initCooperation()
        {
            if (s_Cooperation == null)
            {
                try
                {
                    // When several files match, only the first one returned is loaded.
                    string[] names = Directory.GetFiles(@".\", NAME_PRE_DLL + "*.dll");
                    if (names.Length > 0)
                    {//加载配置文件中的DLL
                        Assembly asm = Assembly.LoadFrom(names[0]);
                        Type[] types = asm.GetTypes();
                        Type typeDll = asm.GetType(TXT_NAMESPACE + "." + Path.GetFileNameWithoutExtension(names[0]));
                        Object objDll = Activator.CreateInstance(typeDll);
                        s_Cooperation = (ICooperation1)Activator.CreateInstance(typeDll);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("getCoopration: " + e.Message);
                }
            }
            // Also reached when a plugin is already loaded, so a repeat call returns false.
            return false;
        }

        public static ICooperation1 getCoopration()
        {
            return s_Cooperation;
        }
    }
}
