/*
 * Base for modules handling the Synchronize messages: OnMessage passes each Notifier to a static
 * MessageHandler, where Initialize registered a delegate that deserializes the stream as a
 * SampleSyncMessage and calls OnSampleSyncMessage. Exceptions from handling go to
 * OnMessageExeception, and any exception thrown from there is swallowed.
 */
using Engine.Foundation;
using Engine.Framework;
using Message.Module.Synchronize;
using System;

namespace Schema.Module
{
    [Engine.Foundation.Attributes.GenerateId]
    [Engine.Foundation.Attributes.Initialize]
    public abstract class Synchronize : Engine.Framework.Module
    {
        /// <summary>
        /// Gets every exception thrown while handling a notifier; the default only writes it to the
        /// console.
        /// </summary>
        protected virtual void OnMessageExeception(Exception e, Notifier notifier)
        {
            Console.WriteLine(e);
        }

        public sealed override void OnMessage(Notifier notifier)
        {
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

        public static void Initialize()
        {
            // The key is read now, so the message's GenerateId must have run first;
            // Network.StartUp calls GenerateId.StartUp before Initialize.StartUp.
            handlers.Regist(Id<SampleSyncMessage>.Value, delegate (Synchronize instance, Notifier notifier) {
                SampleSyncMessage arg = ProtoBuf.Serializer.Deserialize<SampleSyncMessage>(notifier.Stream);
                instance.OnSampleSyncMessage(notifier, arg);
            });
        }

        public static void GenerateId()
        {
            Id<Synchronize>.Value = 0x10020000;
        }


        protected virtual void OnSampleSyncMessage(Notifier notifier, SampleSyncMessage msg)
        {
            // Unless a subclass overrides this, each SampleSyncMessage throws here and reaches
            // OnMessageExeception.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Static, so one table is shared by every Synchronize instance.
        /// </summary>
        private static MessageHandler<Synchronize> handlers = new MessageHandler<Synchronize>();
    }
}
