/*
 * Tests that use no connection: fixed Ids, the byte layout DefaultSerializer writes, and how a
 * module or an Entity hands a serialized message to its handler. Serialized wraps a message in a
 * Notifier, which goes straight to OnMessage or Entity.PostMessage, and Game's recording modules
 * show what arrived. Each test still starts with Game.Reset to empty the shared lists, and
 * touching Game first runs Network.StartUp.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Engine.Foundation;
using Engine.Framework;
using Message.Module.Authentication;
using Message.Module.Play;
using Message.Module.Synchronize;
using Xunit;

namespace Tests
{
    public class LocalTests
    {
        /// <summary>
        /// Records whatever a handler sends back, ignoring the handle, so a reply can be checked
        /// without a socket.
        /// </summary>
        class Sender : Notifier.Interactable
        {
            public readonly List<object> Sent = new List<object>();
            public void Response<T>(int handle, T obj) => Sent.Add(obj);
            public void Notify<T>(T obj) => Sent.Add(obj);
        }

        static Notifier Serialized<T>(T msg)
        {
            var notify = new Notifier();
            notify.Serialize(msg);
            return notify;
        }

        [Fact]
        public void StartUpSetsIdsAndRegistersEveryModulesHandlers()
        {
            Game.Reset();
            Assert.Equal(805498881u, Id<Encript>.Value);
            Assert.Equal(805437440u, Id<Schema.Module.Authentication>.Value);
            Assert.Equal(805568512u, Id<Schema.Module.Play>.Value);
            Assert.Equal(805629957u, Id<RoomBroadcast>.Value);
            Assert.Equal(0x10020000u, Id<Schema.Module.Synchronize>.Value);
            Assert.Equal(0x1002F000u, Id<SampleSyncMessage>.Value);
            Assert.Equal(4026531841u, Id<Schema.Data.SampleData>.Value);

            // Each module decodes its own serialized message and calls the matching handler; the
            // three arrive in the order they were passed in.
            Game.Authentication.OnMessage(Serialized(new SampleEcho { Value1 = 1 }));
            Game.Play.OnMessage(Serialized(new RoomBroadcast { CustomData = new byte[0] }));
            Game.Synchronize.OnMessage(Serialized(new SampleSyncMessage { Value1 = 3 }));
            Assert.Equal(new[] { typeof(SampleEcho), typeof(RoomBroadcast), typeof(SampleSyncMessage) }, Game.Received.Select(m => m.GetType()));
        }

        [Fact]
        public void DefaultSerializerFramesSizeIdAndPayload()
        {
            Game.Reset();
            var msg = new LoadingComplete { UserId = 300, RoomId = 2 };
            var payload = new MemoryStream();
            ProtoBuf.Serializer.Serialize(payload, msg);

            byte[] frame = new Module.DefaultSerializer().Serialize(msg).ToArray();
            // Layout: a little-endian 16-bit size that counts the 6-byte header, then a
            // little-endian 32-bit Id, then the plain protobuf payload; a payload of n bytes gives
            // a size of 6 + n.
            Assert.Equal(6 + payload.Length, BinaryPrimitives.ReadUInt16LittleEndian(frame));
            Assert.Equal(805629955u, BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(2)));
            Assert.Equal(payload.ToArray(), frame.Skip(6));
        }

        [Fact]
        public void EntityRoutesByModuleIdAndHandsOnTheSender()
        {
            Game.Reset();
            var entity = new Entity();
            entity.AddModule<Schema.Module.Play>(Game.Play);

            entity.PostMessage(Serialized(new RoomBroadcast { UserId = 55, RoomId = 66, CustomDataType = 2, CustomData = new byte[] { 9 } }));
            var broadcast = Game.Last<RoomBroadcast>();
            Assert.Equal((55L, 66, 2), (broadcast.UserId, broadcast.RoomId, broadcast.CustomDataType));
            Assert.Equal(new byte[] { 9 }, broadcast.CustomData);

            var sender = new Sender();
            var enter = Serialized(new EnterRoom { UserId = 7, RoomId = 8, CustomData = new byte[0] });
            // With a sender passed in, notifier.Response goes to Sender instead of a connection,
            // and exactly one LoadingComplete with the request's ids must appear.
            entity.PostMessage(enter.MID, enter.PID, enter.Stream, sender);
            var reply = Assert.IsType<LoadingComplete>(Assert.Single(sender.Sent));
            Assert.Equal((7L, 8), (reply.UserId, reply.RoomId));

            // Authentication was not added to this entity.
            entity.PostMessage(Serialized(new SampleEcho { Value1 = 1 }));
            // The count stays 2, the broadcast and the EnterRoom: the SampleEcho is dropped
            // without an exception because this entity has no Authentication module, and the reply
            // went to Sender.
            Assert.Equal(2, Game.Received.Count);
        }
    }
}
