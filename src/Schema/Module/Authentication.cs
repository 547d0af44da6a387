/*
 * Abstract Authentication module: Initialize registers a decoder for each of its three messages in
 * a static handler table shared by all instances, and OnMessage looks up the notifier's PID there,
 * deserializes the stream and calls the matching virtual OnX, which subclasses override.
 */
namespace Schema.Module
{
	using System;
	using System.IO;
	using Message.Module.Authentication;
	
	using ProtoBuf;
	using Engine.Framework;
	using Engine.Foundation;
	using Engine.Foundation.Attributes;

	/// <summary>
	/// 空间 Schema.Module
	/// </summary>
	[GenerateId]
	[Initialize]
	public abstract class Authentication : Module
	{
		public static void GenerateId()
		{
			Id<Authentication>.Value= 805437440;
		}
	
		//消息处理函数
		public sealed override void OnMessage(Notifier notifier)
		{
			// Failures from decoding or a handler go to OnMessageExeception; an unknown PID makes
			// Handle return false, which is ignored.
			try
			{
				handlers.Handle(this, notifier);
			}
			catch (Exception e)
			{
				// Errors thrown by the exception hook itself are swallowed so they do not escape
				// OnMessage.
				try
				{
					this.OnMessageExeception(e, notifier);
				}
				catch (Exception)
				{
				}
			}
		}

		protected virtual void OnMessageExeception(Exception e, Notifier notifier)
		{
			Console.WriteLine(e);
		}

		/// <summary>
		/// Encript 的消息处理函数
		/// </summary>
		protected virtual void OnEncript(Notifier notifier, Encript msg)
		{
		}
		/// <summary>
		/// SampleEcho 的消息处理函数
		/// </summary>
		protected virtual void OnSampleEcho(Notifier notifier, SampleEcho msg)
		{
		}
		/// <summary>
		/// SampleChat 的消息处理函数
		/// </summary>
		protected virtual void OnSampleChat(Notifier notifier, SampleChat msg)
		{
		}

		/// <summary>
		/// Calling this twice makes Regist throw on duplicate ids, since MessageHandler stores
		/// callbacks with Dictionary.Add.
		/// </summary>
		public static void Initialize()
		{
			handlers.Regist(Id<Encript>.Value, 
				delegate(Authentication instance, Notifier notifier)
				{
					Encript msg = Serializer.Deserialize<Encript>(notifier.Stream);
					instance.OnEncript(notifier, msg);
				}
			);

			handlers.Regist(Id<SampleEcho>.Value, 
				delegate(Authentication instance, Notifier notifier)
				{
					SampleEcho msg = Serializer.Deserialize<SampleEcho>(notifier.Stream);
					instance.OnSampleEcho(notifier, msg);
				}
			);

			handlers.Regist(Id<SampleChat>.Value, 
				delegate(Authentication instance, Notifier notifier)
				{
					SampleChat msg = Serializer.Deserialize<SampleChat>(notifier.Stream);
					instance.OnSampleChat(notifier, msg);
				}
			);

		}
	

		private static MessageHandler<Authentication> handlers = new MessageHandler<Authentication>();	


	}
}
