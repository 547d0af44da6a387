// A plain stand-in for the game's server, not the server itself: it listens on 127.0.0.1, sends each
// connection one Encript with a random key and IV, then writes every frame it reads back to its sender.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Engine.Framework;
using Message.Module.Authentication;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 7772);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port)
        {
            Api.GenerateId();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("GameServer stand-in on 127.0.0.1:" + port);
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var encript = new Encript { Key = RandomNumberGenerator.GetBytes(32), IV = RandomNumberGenerator.GetBytes(16) };
                    stream.Write(new Module.DefaultSerializer().Serialize(encript).ToArray());
                    while (true)
                    {
                        var header = new byte[6];
                        stream.ReadExactly(header, 0, 6);
                        int size = BitConverter.ToUInt16(header, 0);
                        var frame = new byte[size];
                        Array.Copy(header, frame, 6);
                        stream.ReadExactly(frame, 6, size - 6);
                        Console.WriteLine("frame " + BitConverter.ToUInt32(header, 2) + ", " + size + " bytes");
                        stream.Write(frame);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("connection ended: " + e.Message);
                }
            }
        }
    }
}
