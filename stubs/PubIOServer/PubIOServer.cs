// Stand-in for the server program that hosts velnoLio.PubIO: serves the project's own PubIO
// as the well-known object PubIO on a TcpChannel at port 9002 until it is stopped.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace PubIOServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            ChannelServices.RegisterChannel(new TcpChannel(9002), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(velnoLio.PubIO), "PubIO", WellKnownObjectMode.SingleCall);
            Console.WriteLine("PubIO serving at tcp://localhost:9002/PubIO");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
