/*
 * Routes messages to modules by id: AddModule stores each module under Id<T>.Value for its static
 * type argument, and PostMessage looks up the MID and calls that module's OnMessage, silently
 * dropping unknown MIDs.
 */
namespace Engine.Framework
{
	using System.Collections.Generic;
	using System.IO;

    using Engine.Foundation;

	public class Entity
	{
		private Dictionary<uint, Module> modules = new Dictionary<uint, Module>();
		public void AddModule<T>(T module) where T:Module
		{
			// Dictionary.Add throws if a second module arrives with the same id.
			modules.Add(Id<T>.Value, module);
		}

		public void PostMessage(uint mid, uint pid, MemoryStream stream, Notifier.Interactable sender)
		{
            Notifier notify = new Notifier();
            notify.Handle = 0;
            notify.MID = mid;
            notify.PID = pid;
            notify.Stream = stream;
            notify.Sender = sender;

			Module module;
			if (this.modules.TryGetValue(mid, out module))
			{
				module.OnMessage(notify);
			}
		}

        public void PostMessage(Notifier notify)
        {
            Module module;
            if (this.modules.TryGetValue(notify.MID, out module))
            {
                module.OnMessage(notify);
            }
        }

	}
}
