/*
 * Carries one message between the network and modules: a handle, a module id, a message id and a
 * stream of ProtoBuf bytes. Response and Notify hand a typed message to whatever Sender holds, so
 * Sender must be set before either is called. Serialize fills both ids from Id<T> and writes the
 * message into a new stream.
 */
using System.IO;
using ProtoBuf;

namespace Engine.Foundation
{
	//消息基类
    public class Notifier
    {
		//消息处理的句柄ID
        public int Handle
        {
            get;
            set;
        }
		//所属模块ID
        public uint MID
        {
            get;
            set;
        }
        //消息ID
        public uint PID
        {
            get;
            set;
        }
		
		//提供 ProtoBuf 序列化存储的数据流
        public MemoryStream Stream
        {
            get;
            set;
        }

        public interface Interactable
        {
            void Response<T>(int handle, T obj);
            void Notify<T>(T obj);
        }

        public Interactable Sender
        {
            get;
            set;
        }

        public void Response<T>(T msg)
        {
            Sender.Response<T>(Handle, msg); 
        }
        public void Notify<T>(T msg)
        {
            Sender.Notify<T>(msg);
        }
		public void Clear()
		{
		}
		
		//将消息序列化到 Stream
        public void Serialize<T>(T msg)
        {
            this.Stream=new MemoryStream();
            // The module id keeps only the top 16 bits; for 0x1002F000 it is 0x10020000.
            MID = Id<T>.Value & 0xffff0000;
			PID = Id<T>.Value;
            Serializer.Serialize<T>(Stream, msg);
			// Rewound so a reader starts at the first serialized byte.
			Stream.Position = 0;
        }
    }
}
