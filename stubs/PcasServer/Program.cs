// Stand-in for the PCAS server, which can't be had here: it listens on 127.0.0.1 at the port
// given and serves the services named after it to any number of gateways, one object array a
// request and one a reply, as the gateway sends them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace LannoNex.PCAS.Stubs
{
    public static class PcasServer
    {
        private static int ourLastSession;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("PCAS stand-in on 127.0.0.1:{0} serving {1}", args[0], string.Join(", ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening and serving on background threads; port 0 takes a free port, which the
        /// returned listener tells.
        /// </summary>
        public static TcpListener Start(int port, string[] services)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, services)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        // Each connection has its own sessions; their numbers increase across the server.
        private static void Serve(TcpClient client, string[] services)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            Dictionary<uint, string> sessions = new Dictionary<uint, string>();
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        object[] request = (object[]) formatter.Deserialize(stream);
                        object result = null;
                        bool accepted = true;
                        switch ((string) request[0])
                        {
                            case "Connect":
                                Console.WriteLine("{0} {1} connected, manage: {2}", request[1], request[2], request[3]);
                                break;
                            case "GetArrayOfServiceInformationStrings":
                                result = services;
                                break;
                            case "OpenServicesByStringArrays":
                                string[] wanted = (string[]) request[1];
                                accepted = wanted.All(services.Contains);
                                if (accepted)
                                {
                                    result = wanted.Select(service =>
                                    {
                                        uint session = (uint) Interlocked.Increment(ref ourLastSession);
                                        sessions[session] = service;
                                        return session + " " + service;
                                    }).ToArray();
                                }
                                break;
                            case "DoServiceCommand":
                                string opened;
                                accepted = sessions.TryGetValue((uint) request[1], out opened);
                                result = accepted ? string.Format("{0}: command {1} with {2}", opened, request[2], request[3]) : null;
                                break;
                        }
                        formatter.Serialize(stream, new object[] { accepted, result });
                    }
                }
                catch (Exception)
                {
                    // The gateway has closed the connection.
                }
            }
        }
    }
}
