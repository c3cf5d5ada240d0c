using System;
using LannoNex.PCAS.CAM;
using LannoNex.PCAS.ServerInterface;

namespace LannoNex.Examples
{
    /// <summary>
    /// Uses the client access module through IKOAS_CamCom, as a COM client would. Arguments: the
    /// server as "host:port" ("" for the default), a service, a command id and a parameter.
    /// </summary>
    public static class CamExample
    {
        public static void Main(string[] args)
        {
            IKOAS_CamCom cam = new ClientAccessModuleComWrapper();
            bool automatic = false;
            bool connected = cam.Connect("CamExample", "1.0", null, IntPtr.Zero, false, true, args[0], ref automatic);
            Console.WriteLine("connect: {0}, automatic: {1}, server: {2}:{3}", connected, automatic, cam.GetServerAddress(), cam.GetServerPort());

            string[] services;
            Console.WriteLine("services: {0} {1}", cam.GetArrayOfServiceInformationStrings(out services), string.Join(", ", services ?? new string[0]));

            string[] sessions;
            Console.WriteLine("sessions: {0} {1}", cam.OpenServicesByStringArrays(new[] { args[1] }, out sessions), string.Join(", ", sessions ?? new string[0]));

            object result = null;
            if (sessions != null)
            {
                cam.DoServiceCommand(uint.Parse(sessions[0].Split(' ')[0]), uint.Parse(args[2]), args[3], out result);
            }
            Console.WriteLine("command: {0}", result);

            cam.Dispose();
            Console.WriteLine("dispose: {0}", cam.GetArrayOfServiceInformationStrings(out services) ? "still connected" : "disconnected");
        }
    }
}
