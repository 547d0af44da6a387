/*
 * End-to-end tests of Network against the stub server started by Game, which writes every frame
 * back, so a message sent with Network.Write returns to the client's own handler. Each test
 * resets, pumps Network.Update until a state or a recorded message appears, then checks what was
 * recorded. One test runs its own listener to control the exact bytes, and one checks AES against
 * System.Security.Cryptography directly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Engine.Framework;
using Galrolio;
using Message.Module.Authentication;
using Message.Module.Play;
using Message.Module.Synchronize;
using Xunit;
using State = Galrolio.Network.Tcp.State;

namespace Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Produces the same frame bytes the client writes, for tests that feed a socket by hand.
        /// </summary>
        static byte[] Frame<T>(T msg) => new Module.DefaultSerializer().Serialize(msg).ToArray();

        [Fact]
        public void KeyExchangeReachesOnEncriptAndParksWithoutCredentials()
        {
            Game.Reset();
            // No SetAuth after Reset, so after the key exchange the connection stops in
            // WaitInputAuth.
            Game.Pump(() => Network.State == State.WaitInputAuth);

            Assert.Equal(32, Game.Last<Encript>().Key.Length);
            Assert.Equal(Game.Last<Encript>().Key, Network.KEY);
            var seen = Game.States.Distinct().ToList();
            // States only move forward: the distinct states in first-seen order equal their sorted
            // order.
            Assert.Equal(seen.OrderBy(s => s), seen);
            Assert.Equal(new[] { State.Wait, State.Ready, State.WaitInputAuth }, seen.Where(s => s >= State.Wait));
        }

        [Fact]
        public void LoginAcceptedEstablishesAndRefusedOrWithdrawnDropsCredentials()
        {
            Game.Reset();
            Game.LogIn();

            Game.Reset();
            // A Fail reply closes the connection and drops the credentials, so the next Updates
            // reconnect and stop in WaitInputAuth.
            Network.SetAuth(new SampleChat { Value1 = 2, Ret = SampleChat.Result.Fail });
            Game.Pump(() => Game.Last<SampleChat>() != null);
            Assert.Equal(State.Close, Network.State);
            Game.Pump(() => Network.State == State.WaitInputAuth);

            Game.Reset();
            Network.SetAuth(new SampleChat { Value1 = 3, Ret = SampleChat.Result.Success });
            // Withdrawn before any connection, so no SampleChat is sent and none comes back.
            Network.WithdrawAccount();
            Game.Pump(() => Network.State == State.WaitInputAuth);
            Assert.Empty(Game.Received.OfType<SampleChat>());
        }

        [Fact]
        public void RequestIsHeldUntilLoginAndASecondIsDroppedUntilTheReply()
        {
            Game.Reset();
            Network.Write(new RoomBroadcastExceptMe { RoomId = 1, CustomData = new byte[0] });
            // Of these two requests written before connecting, only RoomId 1 ever arrives, as the
            // last check shows.
            Network.Write(new RoomBroadcastExceptMe { RoomId = 2, CustomData = new byte[0] });
            Game.Pump(() => Network.State == State.WaitInputAuth);
            // Written on a connection that waits for credentials: held, and the connection stays.
            Network.Write(new LeaveRoom { RoomId = 5 });
            Network.Write(new LeaveRoom { RoomId = 6 }, false);
            Assert.Equal(State.WaitInputAuth, Network.State);
            Game.LogIn();
            Game.Pump(() => Game.Last<RoomBroadcastExceptMe>() != null && Game.Last<LeaveRoom>() != null);
            Assert.Equal(5, Game.Last<LeaveRoom>().RoomId);

            Network.Write(new RoomBroadcastExceptMe { RoomId = 3, CustomData = new byte[0] });
            Game.Pump(() => Game.Last<RoomBroadcastExceptMe>().RoomId == 3);
            Assert.Equal(new[] { 1, 3 }, Game.Received.OfType<RoomBroadcastExceptMe>().Select(m => m.RoomId));
        }

        [Fact]
        public void ServerFramesReachTheirModulesHandlers()
        {
            Game.Reset();
            Game.LogIn();
            var echo = new SampleEcho { Value1 = 5, CommonData = new Schema.Data.SampleData { UID = 9 } };
            echo.Values.AddRange(new[] { 1, -2 });
            // The sync message goes last and its handler throws, so a recorded error means all
            // three echoes have been handled.
            Network.Write(echo, false);
            Network.Write(new RoomBroadcast { UserId = 8, RoomId = 4, CustomDataType = 1, CustomData = new byte[] { 1, 2 } }, false);
            Network.Write(new SampleSyncMessage { Value1 = 6, Value64 = 12 }, false);
            Game.Pump(() => Game.Errors.Count > 0);

            var gotEcho = Game.Last<SampleEcho>();
            Assert.Equal((5, 9u), (gotEcho.Value1, gotEcho.CommonData.UID));
            Assert.Equal(new[] { 1, -2 }, gotEcho.Values);
            var broadcast = Game.Last<RoomBroadcast>();
            Assert.Equal((8L, 4, 1), (broadcast.UserId, broadcast.RoomId, broadcast.CustomDataType));
            Assert.Equal(new byte[] { 1, 2 }, broadcast.CustomData);
            Assert.Equal((6, 12L), (Game.Last<SampleSyncMessage>().Value1, Game.Last<SampleSyncMessage>().Value64));
            // The throw is caught and handed once to OnMessageExeception as a
            // NotImplementedException.
            Assert.IsType<NotImplementedException>(Assert.Single(Game.Errors));
        }

        [Fact]
        public void SplitJoinedAndLargeFramesAreReadAndAShortSizeCloses()
        {
            // A listener of its own on 17773 instead of the stub, so the test controls every byte
            // the client reads.
            const short port = Game.ServerPort + 1;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Game.Reset(port);
            // This Update starts the connect that AcceptTcpClient waits for.
            Network.Update();
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                stream.Write(Frame(new Encript { Key = new byte[32], IV = new byte[16] }));
                Game.Pump(() => Network.State == State.WaitInputAuth);

                byte[] split = Frame(new LeaveRoom { UserId = 1, RoomId = 1 });
                // Three bytes, fewer than the 6-byte header, then the rest after a pause: the
                // client must join the pieces into one frame.
                stream.Write(split, 0, 3);
                Thread.Sleep(50);
                stream.Write(split, 3, split.Length - 3);
                // Two frames in one write: the client must split them by the size field.
                stream.Write(Frame(new LeaveRoom { RoomId = 2 }).Concat(Frame(new LeaveRoom { RoomId = 3 })).ToArray());
                // Two 40 KB frames back to back: the read that ends the first holds over 16 KiB of the second.
                var large = new SampleEcho();
                // Values from 100000 up take three varint bytes each, so the frame is tens of KB
                // yet below 65535, the most the 16-bit size field holds.
                large.Values.AddRange(Enumerable.Range(100000, 10000));
                stream.Write(Frame(large).Concat(Frame(large)).ToArray());
                Game.Pump(() => Game.Received.OfType<SampleEcho>().Count() == 2);
                Assert.Equal(new[] { 1, 2, 3 }, Game.Received.OfType<LeaveRoom>().Select(m => m.RoomId));
                Assert.Equal(large.Values, Game.Last<SampleEcho>().Values);

                // Size bytes 5, 0 read as 5, less than the 6-byte header itself, and the client
                // closes.
                stream.Write(new byte[] { 5, 0, 0, 0, 0, 0 });
                Game.Pump(() => Network.State == State.Close);
            }
            listener.Stop();
        }

        [Fact]
        public void HandlersResponseAndNotifyGoOutOnTheConnection()
        {
            Game.Reset();
            Game.LogIn();
            // The echo of EnterRoom brings OnEnterRoom's LoadingComplete, whose echo brings
            // OnLoadingComplete's LeaveRoom, so waiting on LeaveRoom waits for the whole chain.
            Network.Write(new EnterRoom { UserId = 100, RoomId = 3, CustomData = new byte[0] }, false);
            Game.Pump(() => Game.Last<LeaveRoom>() != null);
            Assert.Equal((100L, 3), (Game.Last<LoadingComplete>().UserId, Game.Last<LoadingComplete>().RoomId));
            Assert.Equal((100L, 3), (Game.Last<LeaveRoom>().UserId, Game.Last<LeaveRoom>().RoomId));
        }

        [Fact]
        public void AesUsesTheExchangedKeyAndRejectsBadBase64()
        {
            Game.Reset();
            Game.Pump(() => Network.State == State.WaitInputAuth);
            var encript = Game.Last<Encript>();

            string secret = Network.AesEncript("hello");
            using (var aes = Aes.Create())
            {
                aes.Key = encript.Key;
                // DecryptCbc uses PKCS7 padding by default, so the secret is Base64 of AES-CBC
                // over the UTF-8 bytes with the exchanged key and IV.
                Assert.Equal("hello", Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(secret), encript.IV)));
            }
            Assert.Equal("hello", Network.AesDecrypt(secret));
            Assert.Throws<FormatException>(() => Network.AesDecrypt("not base64!"));
        }

        [Fact]
        public void ClearDropsRequestsAndCredentialsAndTheNextUpdatesConnectAfresh()
        {
            Game.Reset();
            Network.SetAuth(new SampleChat { Value1 = 1, Ret = SampleChat.Result.Success });
            Network.Write(new SampleEcho { Value1 = 1 });
            // Clear closes the connection and drops both the credentials and the write set just
            // before.
            Network.Clear();
            Assert.Equal(State.Close, Network.State);

            Network.Write(new SampleEcho { Value1 = 2 });
            // No credentials survive Clear, so the fresh connection stops in WaitInputAuth.
            Game.Pump(() => Network.State == State.WaitInputAuth);
            Game.LogIn();
            Game.Pump(() => Game.Last<SampleEcho>() != null);
            // Only the write made after Clear comes back.
            Assert.Equal(new[] { 2 }, Game.Received.OfType<SampleEcho>().Select(m => m.Value1));
        }
    }
}
