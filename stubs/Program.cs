// Stand-in for the test bench's devices, which we don't have: the DORRIBEX5020x tester, answering
// on UDP 127.0.0.1:5001, and the DUT, answering AT commands on a pseudo-terminal linked as COM3 in
// the working folder. Every reply is computed from what the program sent. Start it before the
// program, in the program's working folder: mono BenchStub.exe [--model 5020A]. It prints "ready"
// once both listen.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BenchStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            int m = Array.IndexOf(args, "--model");
            Bench bench = new Bench(m >= 0 ? args[m + 1] : "5020B");
            bench.StartDut("COM3");

            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5001));
            Console.WriteLine("ready");
            while (true)
            {
                IPEndPoint from = null;
                string cmd = Encoding.ASCII.GetString(udp.Receive(ref from)).Trim('\0', '\r', '\n', ' ');
                byte[] reply = Encoding.ASCII.GetBytes(bench.Tester(cmd) + "\n");
                udp.Send(reply, reply.Length, from);
            }
        }
    }
}
