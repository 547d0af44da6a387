/*
 * Abstract Play module for room messages, built like Authentication: a static MessageHandler<Play>
 * maps each of five message ids to a delegate that deserializes the notifier's stream into that
 * protobuf type and calls the matching virtual OnX, which subclasses override; Initialize must
 * run, after the ids are assigned, before OnMessage can dispatch anything.
 */
namespace Schema.Module
{
	using System;
	using System.IO;
	using Message.Module.Play;
	
	using ProtoBuf;
	using Engine.Framework;
	using Engine.Foundation;
	using Engine.Foundation.Attributes;

	/// <summary>
	/// 空间 Schema.Module
	/// </summary>
	[GenerateId]
	[Initialize]
	public abstract class Play : Module
	{
		public static void GenerateId()
		{
			// Entity keys modules by Id<T>.Value, so this value is the key only when AddModule's
			// type argument is Play itself, not a concrete subclass.
			Id<Play>.Value= 805568512;
		}
	
		//消息处理函数
		public sealed override void OnMessage(Notifier notifier)
		{
			// The result of Handle is ignored, so messages with an unregistered PID are dropped
			// without notice.
			try
			{
				handlers.Handle(this, notifier);
			}
			catch (Exception e)
			{
				try
				{
					this.OnMessageExeception(e, notifier);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Override to report failures; the default writes the exception to the console, and
		/// anything it throws is swallowed.
		/// </summary>
		protected virtual void OnMessageExeception(Exception e, Notifier notifier)
		{
			Console.WriteLine(e);
		}

		/// <summary>
		/// EnterRoom 的消息处理函数
		/// </summary>
		protected virtual void OnEnterRoom(Notifier notifier, EnterRoom msg)
		{
		}
		/// <summary>
		/// LeaveRoom 的消息处理函数
		/// </summary>
		protected virtual void OnLeaveRoom(Notifier notifier, LeaveRoom msg)
		{
		}
		/// <summary>
		/// LoadingComplete 的消息处理函数
		/// </summary>
		protected virtual void OnLoadingComplete(Notifier notifier, LoadingComplete msg)
		{
		}
		/// <summary>
		/// RoomBroadcastExceptMe 的消息处理函数
		/// </summary>
		protected virtual void OnRoomBroadcastExceptMe(Notifier notifier, RoomBroadcastExceptMe msg)
		{
		}
		/// <summary>
		/// RoomBroadcast 的消息处理函数
		/// </summary>
		protected virtual void OnRoomBroadcast(Notifier notifier, RoomBroadcast msg)
		{
		}

		public static void Initialize()
		{
			handlers.Regist(Id<EnterRoom>.Value, 
				delegate(Play instance, Notifier notifier)
				{
					// Deserialize reads from the stream's current position, so the notifier must
					// carry the stream positioned at the message body.
					EnterRoom msg = Serializer.Deserialize<EnterRoom>(notifier.Stream);
					instance.OnEnterRoom(notifier, msg);
				}
			);

			handlers.Regist(Id<LeaveRoom>.Value, 
				delegate(Play instance, Notifier notifier)
				{
					LeaveRoom msg = Serializer.Deserialize<LeaveRoom>(notifier.Stream);
					instance.OnLeaveRoom(notifier, msg);
				}
			);

			handlers.Regist(Id<LoadingComplete>.Value, 
				delegate(Play instance, Notifier notifier)
				{
					LoadingComplete msg = Serializer.Deserialize<LoadingComplete>(notifier.Stream);
					instance.OnLoadingComplete(notifier, msg);
				}
			);

			handlers.Regist(Id<RoomBroadcastExceptMe>.Value, 
				delegate(Play instance, Notifier notifier)
				{
					RoomBroadcastExceptMe msg = Serializer.Deserialize<RoomBroadcastExceptMe>(notifier.Stream);
					instance.OnRoomBroadcastExceptMe(notifier, msg);
				}
			);

			handlers.Regist(Id<RoomBroadcast>.Value, 
				delegate(Play instance, Notifier notifier)
				{
					RoomBroadcast msg = Serializer.Deserialize<RoomBroadcast>(notifier.Stream);
					instance.OnRoomBroadcast(notifier, msg);
				}
			);

		}
	

		private static MessageHandler<Play> handlers = new MessageHandler<Play>();	


	}
}
