/*
 * Assigns the message id for SampleData during the GenerateId start-up scan.
 */
#pragma warning disable 1591, 0612, 3021

namespace Schema.Data
{
	using Engine.Foundation;
	using Engine.Foundation.Attributes;

    [GenerateId]
	public class Api
	{
		public static void GenerateId()
		{
			Id<SampleData>.Value = 4026531841;
		}
	}

}
