/*
 * Shared setup for the tests: a static constructor, run on the first use of Game, starts Network
 * once, registers one recording instance of each module and starts the stub server on port 17772.
 * Handlers append every message they get to Received, so tests assert on what came back rather
 * than on the socket. A test calls Reset, then drives the connection with Pump, which calls
 * Network.Update until its condition holds or five seconds pass. LogIn is Pump with accepting
 * credentials, ending in Establish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Engine.Foundation;
using Galrolio;
using Message.Module.Authentication;
using Message.Module.Play;
using Message.Module.Synchronize;
using Xunit;

// Network keeps its state in statics and may start up only once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The game's part as the tests play it: its modules record what reaches them.
    class GameAuthentication : Schema.Module.Authentication
    {
        protected override void OnEncript(Notifier notifier, Encript msg)
        {
            Game.Received.Add(msg);
            // Records the state on both sides of SetEncript so tests can see which state the key
            // exchange moves to.
            Game.States.Add(Network.State);
            Network.SetEncript(msg.Key, msg.IV);
            Game.States.Add(Network.State);
        }

        protected override void OnSampleChat(Notifier notifier, SampleChat msg)
        {
            Game.Received.Add(msg);
            Network.OnAuthComplete(msg.Ret == SampleChat.Result.Success);
        }

        protected override void OnSampleEcho(Notifier notifier, SampleEcho msg) => Game.Received.Add(msg);
    }

    class GamePlay : Schema.Module.Play
    {
        protected override void OnEnterRoom(Notifier notifier, EnterRoom msg)
        {
            Game.Received.Add(msg);
            notifier.Response(new LoadingComplete { UserId = msg.UserId, RoomId = msg.RoomId });
        }

        protected override void OnLoadingComplete(Notifier notifier, LoadingComplete msg)
        {
            Game.Received.Add(msg);
            // Notify sends a LeaveRoom with the same ids; with the echo server this completes the
            // chain EnterRoom, LoadingComplete, LeaveRoom that one network test waits on.
            notifier.Notify(new LeaveRoom { UserId = msg.UserId, RoomId = msg.RoomId });
        }

        protected override void OnLeaveRoom(Notifier notifier, LeaveRoom msg) => Game.Received.Add(msg);

        protected override void OnRoomBroadcast(Notifier notifier, RoomBroadcast msg) => Game.Received.Add(msg);

        protected override void OnRoomBroadcastExceptMe(Notifier notifier, RoomBroadcastExceptMe msg) => Game.Received.Add(msg);
    }

    class GameSynchronize : Schema.Module.Synchronize
    {
        protected override void OnSampleSyncMessage(Notifier notifier, SampleSyncMessage msg)
        {
            Game.Received.Add(msg);
            // The base handler throws: its exception must reach OnMessageExeception.
            base.OnSampleSyncMessage(notifier, msg);
        }

        /// <summary>
        /// An exception lands here only after the sync message was handled, which lets a network
        /// test wait on Errors.
        /// </summary>
        protected override void OnMessageExeception(Exception e, Notifier notifier) => Game.Errors.Add(e);
    }

    static class Game
    {
        /// <summary>
        /// Test port, apart from the example's 7772; one network test listens by itself on the next
        /// port up.
        /// </summary>
        public const short ServerPort = 17772;
        public static readonly List<object> Received = new List<object>();
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>
        /// States can hold repeats when OnEncript and Pump both record the same state, so tests
        /// compare Distinct states.
        /// </summary>
        public static readonly List<Network.Tcp.State> States = new List<Network.Tcp.State>();
        public static readonly GameAuthentication Authentication = new GameAuthentication();
        public static readonly GamePlay Play = new GamePlay();
        public static readonly GameSynchronize Synchronize = new GameSynchronize();

        static Game()
        {
            Network.StartUp();
            Network.AddModule<Schema.Module.Authentication>(Authentication);
            Network.AddModule<Schema.Module.Play>(Play);
            Network.AddModule<Schema.Module.Synchronize>(Synchronize);
            GameServer.Program.Start(ServerPort);
        }

        /// <summary>
        /// Drops the connection and what was recorded; the next Update connects to the given port.
        /// </summary>
        public static void Reset(short port = ServerPort)
        {
            Network.Clear();
            Network.Port = port;
            Received.Clear();
            Errors.Clear();
            States.Clear();
        }

        /// <summary>
        /// Calls Network.Update as the game's frames would until done holds, recording each new state.
        /// </summary>
        public static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                // Checked before each Update, so a connection that never meets the condition fails
                // the test and reports the state it stuck in.
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out in state " + Network.State);
                Network.Update();
                if (States.Count == 0 || States[States.Count - 1] != Network.State)
                    States.Add(Network.State);
                Thread.Sleep(1);
            }
        }

        public static void LogIn()
        {
            Network.SetAuth(new SampleChat { Value1 = 1, Ret = SampleChat.Result.Success });
            // A refused login never reaches Establish, so Pump's five-second check fails instead
            // of returning.
            Pump(() => Network.State == Network.Tcp.State.Establish);
        }

        /// <summary>
        /// Newest recorded message of type T, or null while none has arrived; Pump conditions poll
        /// this.
        /// </summary>
        public static T Last<T>() => Received.OfType<T>().LastOrDefault();
    }
}
