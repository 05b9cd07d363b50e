/*
 * Looks up a named constant through a native DLL export, marshaling both the name and the result
 * as BSTRs.
 */
using System.Runtime.InteropServices;

namespace MEC.Configuration.CentralizedConstants
{
    public class CentralizedConstants : ICentralizedConstants
    {
        /// <summary>
        /// Virtual, so a subclass can supply values without calling the DLL.
        /// </summary>
        public virtual string Get(string constantName)
        {
            return NativeMethods.GetCentralizedConstant(constantName);
        }
        class NativeMethods
        {
            [DllImport("landetroCentralizedVarManager.dll", CharSet = CharSet.Ansi)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string GetCentralizedConstant([MarshalAs(UnmanagedType.BStr)]string name);
        }
    }
}
