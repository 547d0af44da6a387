/*
 * Assigns the fixed message ids for the Authentication messages, run through the GenerateId
 * attribute scan at start-up.
 */
#pragma warning disable 1591, 0612, 3021

namespace Message.Module.Authentication
{
	using Engine.Foundation;
	using Engine.Foundation.Attributes;

    [GenerateId]
	public class Api
	{
		public static void GenerateId()
		{
			Id<Encript>.Value = 805498881;
			Id<SampleEcho>.Value = 805498882;
			Id<SampleChat>.Value = 805498883;
		}
	}

}
