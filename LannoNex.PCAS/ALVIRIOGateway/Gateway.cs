using System;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace LannoNex.PCAS.ALVIRIOGateway
{
    /// <summary>
    /// The client end of the connection to the PCAS server. Each call sends one object array, the
    /// call's name and its arguments, and reads back one: whether the server accepted, and the
    /// result. BinaryFormatter carries them because parameters and results are any serializable
    /// object, as COM variants are.
    /// </summary>
    public class Gateway : IDisposable
    {
        /// <summary>
        /// The server that Connect takes when the caller names none.
        /// </summary>
        public const string DefaultServer = "localhost:9400";

        private readonly BinaryFormatter myFormatter = new BinaryFormatter();
        private TcpClient myClient;

        public string Address { get; private set; }

        public ushort Port { get; private set; }

        /// <summary>
        /// optionalServerInfo is "host:port"; when it is empty the default server is taken and
        /// automatic is set. The progress dialog arguments belong to the calling program.
        /// </summary>
        public bool Connect(string applicationName, string version, string progressDialogAssemblyName, IntPtr parentControl, bool manage, bool consoleMode, string optionalServerInfo, ref bool automatic)
        {
            automatic = string.IsNullOrEmpty(optionalServerInfo);
            string[] server = (automatic ? DefaultServer : optionalServerInfo).Split(':');
            ushort port = ushort.Parse(server[1]);
            try
            {
                myClient = new TcpClient(server[0], port);
            }
            catch (SocketException)
            {
                return false;
            }
            Address = server[0];
            Port = port;
            object result = null;
            return Call(ref result, "Connect", applicationName, version, manage);
        }

        public bool GetArrayOfServiceInformationStrings(ref string[] serviceInformationStringArray)
        {
            return Call(ref serviceInformationStringArray, "GetArrayOfServiceInformationStrings");
        }

        public bool OpenServicesByStringArrays(string[] serviceInformationStringArray, ref string[] serviceSessionInformationStringArray)
        {
            return Call(ref serviceSessionInformationStringArray, "OpenServicesByStringArrays", serviceInformationStringArray);
        }

        public bool DoServiceCommand(uint sessionNumber, uint serviceCommandID, object commandParameters, ref object commandResults)
        {
            return Call(ref commandResults, "DoServiceCommand", sessionNumber, serviceCommandID, commandParameters);
        }

        public void Dispose()
        {
            if (myClient != null)
            {
                myClient.Close();
                myClient = null;
            }
        }

        // Without a connection nothing is sent and the call fails.
        private bool Call<T>(ref T result, params object[] request)
        {
            if (myClient == null)
            {
                return false;
            }
            NetworkStream stream = myClient.GetStream();
            myFormatter.Serialize(stream, request);
            object[] reply = (object[]) myFormatter.Deserialize(stream);
            result = (T) reply[1];
            return (bool) reply[0];
        }
    }
}
