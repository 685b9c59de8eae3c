/*
 * Passes cipher text to InvokeCoordinator.Invoke under a numeric id and casts the result to
 * string; neither method transforms the text itself.
 */
using System.Reflection;

namespace Weltevel.Diagnostics
{
    class Simcrypt
    {        
        public static string DecryptForCaller(string cipherText)
        {
            object[] args = new object[] { cipherText };
            // Unlike Decrypt, this method also passes its own method description.
            return (string)InvokeCoordinator.Invoke(2949167, MethodBase.GetMethodFromHandle(MethodBase.GetCurrentMethod().MethodHandle, typeof(Simcrypt).TypeHandle), null, args);
        }

        public static string Decrypt(string cipherText)
        {
            object[] args = new object[] { cipherText };
            return (string)InvokeCoordinator.Invoke(2949524, null, null, args);
        }
    }
}
