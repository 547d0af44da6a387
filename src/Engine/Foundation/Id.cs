/*
 * Each closed type T gets its own static uint, zero until some code assigns it.
 */
namespace Engine.Foundation
{
	//消息ID
    public static class Id<T>
    {
        public static uint Value = 0;
    }
}
