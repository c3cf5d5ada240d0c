/*
 * Exposes the client access operations to COM callers by forwarding each IKOAS_CamCom call to one
 * Gateway created in the constructor. Gateway takes ref parameters where the interface promises
 * out parameters, so each such method first sets its out value to null and then passes it on by
 * ref. Results and success flags come back unchanged from Gateway.
 */
using System;
using System.Runtime.InteropServices;
using LannoNex.PCAS.ServerInterface;
using LannoNex.PCAS.ALVIRIOGateway;

namespace LannoNex.PCAS.CAM
{
    /// <summary>
    /// ClassInterfaceType.None gives COM clients no generated class interface, so they reach this
    /// object only through IKOAS_CamCom; the fixed Guid keeps its CLSID the same across builds.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("8F50183D-229F-38CC-9A1E-D864F10A7AA6")]
    public class ClientAccessModuleComWrapper : IKOAS_CamCom
    {
        /// <summary>
        /// Created once per wrapper and used by every method; no method replaces it.
        /// </summary>
        private Gateway myGateway;

        public ClientAccessModuleComWrapper()
        {
            myGateway = new Gateway();
        }

        /// <summary>
        /// automatic is passed by ref, so Gateway can write a value back to the COM caller.
        /// </summary>
        public bool Connect(string applicationName, string version, string progressDialogAssemblyName, IntPtr parentControl, bool manage, bool consoleMode, string optionalServerInfo, ref bool automatic)
        {
            return myGateway.Connect(applicationName, version, progressDialogAssemblyName, parentControl, manage, consoleMode, optionalServerInfo, ref automatic);
        }

        public bool GetArrayOfServiceInformationStrings(out string[] serviceInformationStringArray)
        {
            // C# needs an out parameter assigned before it can be passed as ref, so Gateway always
            // starts from null here.
            serviceInformationStringArray = null;
            return myGateway.GetArrayOfServiceInformationStrings(ref serviceInformationStringArray);
        }

        public bool OpenServicesByStringArrays(string[] serviceInformationStringArray, out string[] serviceSessionInformationStringArray)
        {
            serviceSessionInformationStringArray = null;
            return myGateway.OpenServicesByStringArrays(serviceInformationStringArray, ref serviceSessionInformationStringArray);
        }

        public bool DoServiceCommand(uint sessionNumber, uint serviceCommandID, object commandParameters, out object commandResults)
        {
            commandResults = null;
            return myGateway.DoServiceCommand(sessionNumber, serviceCommandID, commandParameters, ref commandResults);
        }

        public void Dispose()
        {
            // The wrapper keeps its reference after this call, so later calls still go to the same
            // gateway object.
            myGateway.Dispose();
        }

        public string GetServerAddress()
        {
            return myGateway.Address;
        }

        public ushort GetServerPort()
        {
            return myGateway.Port;
        }
    }
}
