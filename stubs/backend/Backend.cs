// Stand-in for the backend on the virtual machines' host: backend.exe PORT FILE binds a reply socket
// on 127.0.0.1:PORT and answers each MAC address with the rest of FILE's line "MAC answer", or None.
using NetMQ;
using NetMQ.Sockets;
using System;
using System.IO;
using System.Linq;

namespace backend
{
    internal static class Backend
    {
        private static void Main(string[] args)
        {
            using (ResponseSocket server = new ResponseSocket("@tcp://127.0.0.1:" + args[0]))
            {
                while (true)
                {
                    string mac = server.ReceiveFrameString();
                    // 每次请求都重新读取文件.
                    string line = File.ReadLines(args[1]).FirstOrDefault(item => item.StartsWith(mac + " "));
                    string answer = line == null ? "None" : line.Substring(mac.Length + 1);
                    Console.WriteLine(mac + " -> " + answer);
                    server.SendFrame(answer);
                }
            }
        }
    }
}
