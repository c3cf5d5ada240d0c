/*
 * Declares the COM contract for client access: connect, list service information strings, open
 * services to get session strings, run numbered commands within a session, read the server address
 * and port, and dispose. It is IUnknown-based, so callers bind early through the vtable instead of
 * through IDispatch.
 */
using System;
using System.Runtime.InteropServices;

namespace LannoNex.PCAS.ServerInterface
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IKOAS_CamCom
    {
        bool Connect(string applicationName, string version, string progressDialogAssemblyName, IntPtr parentControl, bool manage, bool consoleMode, string optionalServerInfo, ref bool automatic);
        bool GetArrayOfServiceInformationStrings(out string[] serviceInformationStringArray);
        bool OpenServicesByStringArrays(string[] serviceInformationStringArray, out string[] serviceSessionInformationStringArray);
        /// <summary>
        /// Declared as object, so parameters and results marshal as VARIANTs.
        /// </summary>
        bool DoServiceCommand(uint sessionNumber, uint serviceCommandID, object commandParameters, out object commandResults);
        void Dispose();
        string GetServerAddress();
        ushort GetServerPort();
    }
}
