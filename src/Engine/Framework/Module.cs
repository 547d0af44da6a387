/*
 * Module is the base that Entity dispatches to through OnMessage; nested helpers frame messages
 * (DefaultSerializer), map message ids to typed callbacks (MessageHandler<T>), and wrap an int
 * index (Task).
 */
namespace Engine.Framework
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using ProtoBuf;
	using Engine.Foundation;


	/// <summary>
	/// Module代理
	/// </summary>
	public class Module
	{
		/// <summary>
		/// 消息处理函数声明
		/// </summary>
		public virtual void OnMessage(Notifier notifier)
		{
		}






		/// <summary>
		/// 任务ID
		/// </summary>
		public struct Task
		{	
			/// <summary>
			/// 构造函数
			/// </summary>
			public Task(int index)
			{
				this.value = index;
			}

			public override string ToString()
			{
				return value.ToString();
			}

			/// <summary>
			/// 显示转换int => Task
			/// </summary>
			public static explicit operator Task(int index)
			{
				return new Task(index);
			}

			/// <summary>
			/// Task => int
			/// </summary>
			public static implicit operator int(Task uid)
			{
				return uid.value;
			}

			private int value;
		}



		/// <summary>
		/// 默认消息序列化工具
		/// </summary>
		public class DefaultSerializer: Serializable
		{
			public MemoryStream Serialize<T>(T msg)
			{
				MemoryStream stream = new MemoryStream();
				Serializer.Serialize<T>(stream, msg);

				// Capacity only presizes the buffer: the frame needs 6 header bytes plus the
				// payload.
				MemoryStream mem = new MemoryStream((int)(stream.Length+20)); // 额外开销20字节
				BinaryWriter wr = new BinaryWriter(mem);

                // Length counts the whole frame, header included: a 10-byte payload gives len 16,
                // then the 4-byte id and the payload follow; the ushort cast wraps for payloads
                // over 65529 bytes.
                ushort len = 6;//sizeof(ushort) + sizeof(uint);
                len += (ushort)stream.Length;
                wr.Write(len);
				wr.Write(Id<T>.Value);
				// GetBuffer can be longer than the written data, hence the explicit length; the
				// returned stream is left positioned at its end.
				wr.Write(stream.GetBuffer(), 0, (int)stream.Length);
				return mem;
			}

			public T Deserialize<T>(MemoryStream stream) where T : new()
			{
				// Reads protobuf from the stream's current position, so callers position it after
				// any header.
				T msg = Serializer.Deserialize<T>(stream);
				return msg;
			}

		}


		/// <summary>
		/// 消息分发
		/// </summary>
		public class MessageHandler<T>
		{

			/// <summary>
			/// 消息处理回调
			/// </summary>
			public delegate void Callback(T instance, Engine.Foundation.Notifier notifier);

			public bool Handle(T instance, Engine.Foundation.Notifier notify)
			{
				Callback callback = null;
                // Callbacks are keyed by PID; an unregistered PID returns false without invoking
                // anything.
                if (callbacks.TryGetValue(notify.PID, out callback))
				{
					callback.Invoke(instance, notify);
					return true;
				}
				return false;
			}


			public void Regist(uint id, Callback callback)
			{
				callbacks.Add(id, callback);
			}
	
			private Dictionary<uint, Callback> callbacks = new Dictionary<uint, Callback>();
		}



		/// <summary>
		/// 数据序列化器
		/// </summary>
		public interface Serializable
		{
			/// <summary>
			/// 序列化
			/// </summary>
			MemoryStream Serialize<T>(T msg);

			/// <summary>
			/// 反序列化
			/// </summary>
			T Deserialize<T>(MemoryStream stream) where T : new();
		}


	}
}
