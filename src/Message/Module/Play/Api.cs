/*
 * Assigns fixed message ids to the five Play messages; Schema.Module.Play registers its handlers
 * under these values, so they must stay unique.
 */
#pragma warning disable 1591, 0612, 3021

namespace Message.Module.Play
{
	using Engine.Foundation;
	using Engine.Foundation.Attributes;

    [GenerateId]
	public class Api
	{
		public static void GenerateId()
		{
			Id<EnterRoom>.Value = 805629953;
			Id<LeaveRoom>.Value = 805629954;
			Id<LoadingComplete>.Value = 805629955;
			Id<RoomBroadcastExceptMe>.Value = 805629956;
			Id<RoomBroadcast>.Value = 805629957;
		}
	}

}
