/*
 * Exposes a COM-visible object to script with a single SendMessage method taking a string.
 */
using System.Runtime.InteropServices;

namespace ipcHandlers
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CAgent
    {
        public void SendMessage(string message) 
        {
        }
    }
}
