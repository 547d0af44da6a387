// The library's example: it plays the game's part against the game's server (or stubs/GameServer).
using System;
using System.Diagnostics;
using System.Threading;
using Engine.Foundation;
using Galrolio;
using Message.Module.Authentication;
using Message.Module.Play;

namespace Example
{
    class Login : Schema.Module.Authentication
    {
        /// <summary>
        /// Installs the key and IV from the server's Encript before anything uses AES; the round
        /// trip of hello shows AesDecrypt undoing AesEncript with them.
        /// </summary>
        protected override void OnEncript(Notifier notifier, Encript msg)
        {
            Network.SetEncript(msg.Key, msg.IV);
            string secret = Network.AesEncript("hello");
            Console.WriteLine("AES: " + secret + " -> " + Network.AesDecrypt(secret));
        }

        protected override void OnSampleChat(Notifier notifier, SampleChat msg)
        {
            Console.WriteLine("login: " + msg.Ret);
            // Only a Success reply counts as accepted. Against stubs/GameServer the reply is the
            // SampleChat given to SetAuth, written back unchanged, so this login succeeds.
            Network.OnAuthComplete(msg.Ret == SampleChat.Result.Success);
        }

        protected override void OnSampleEcho(Notifier notifier, SampleEcho msg)
        {
            Console.WriteLine("echo: " + msg.Value1);
        }
    }

    class Room : Schema.Module.Play
    {
        protected override void OnEnterRoom(Notifier notifier, EnterRoom msg)
        {
            Console.WriteLine("entered room " + msg.RoomId);
            // Answers with a LoadingComplete for the same user and room; the stub writes it back,
            // so OnLoadingComplete prints next.
            notifier.Response(new LoadingComplete { UserId = msg.UserId, RoomId = msg.RoomId });
        }

        protected override void OnLoadingComplete(Notifier notifier, LoadingComplete msg)
        {
            Console.WriteLine("loading complete in room " + msg.RoomId);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            Network.StartUp();
            // The first argument must parse as a short; without one, 7772 is used, which is also
            // the stub server's default port.
            Network.Port = args.Length > 0 ? short.Parse(args[0]) : (short)7772;
            Network.AddModule<Schema.Module.Authentication>(new Login());
            Network.AddModule<Schema.Module.Play>(new Room());
            Network.SetAuth(new SampleChat { Value1 = 1, Ret = SampleChat.Result.Success });
            // Held until the login is accepted.
            Network.Write(new SampleEcho { Value1 = 42 });

            // Keeps EnterRoom to one send, on the first Update that sees Establish.
            bool established = false;
            var watch = Stopwatch.StartNew();
            // The loop runs the full three seconds even after Establish, so echoes of the held
            // SampleEcho and of EnterRoom still arrive and print.
            while (watch.ElapsedMilliseconds < 3000)
            {
                Network.Update();
                if (!established && Network.State == Network.Tcp.State.Establish)
                {
                    established = true;
                    Network.Write(new EnterRoom { UserId = 100, RoomId = 3, CustomData = new byte[0] });
                }
                Thread.Sleep(10);
            }
            Console.WriteLine(established ? "established" : "never established");
            // Exit code 0 only if Establish was seen within the three seconds.
            return established ? 0 : 1;
        }
    }
}
