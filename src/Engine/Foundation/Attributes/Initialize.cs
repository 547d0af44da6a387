/*
 * Same scan as GenerateId.StartUp, but runs each marked class's static Initialize method, which
 * registers message handlers keyed by Id<T>.Value, so the GenerateId pass should run first.
 */
namespace Engine.Foundation.Attributes
{
	using System;
	
	[AttributeUsage(AttributeTargets.Class)]
	public class Initialize : Attribute
	{
		public static void StartUp()
		{
			var assemblys = AppDomain.CurrentDomain.GetAssemblies();
			foreach (var assembly in assemblys)
			{
				Type[] typeList = assembly.GetTypes();
				foreach (Type type in typeList)
				{
					if (!type.IsClass)
						continue;

					var customAttributes = type.GetCustomAttributes(false);
					foreach (var attri in customAttributes)
					{
						var obj = attri as Initialize;
						if (obj != null)
						{
							type.GetMethod("Initialize").Invoke(null, null);
						}
					}
				}
			}
		}
	}
}
