/*
 * Scans all loaded assemblies for classes marked with this attribute and runs each one's static
 * GenerateId method, which assigns Id<T>.Value numbers.
 */
namespace Engine.Foundation.Attributes
{
	using System;
	
	[AttributeUsage(AttributeTargets.Class)]
	public class GenerateId : Attribute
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
						var obj = attri as GenerateId;
						if (obj != null)
						{
							// A null target needs a public static, parameterless method; GetMethod
							// returns null if none exists.
							type.GetMethod("GenerateId").Invoke(null, null);
						}
					}
				}
			}
		}
	}
}
