namespace Core.Common
{
	using System;
	using System.Reflection;

	/// <summary> Атрибуты членов перечислений </summary>
	public static class EnumExtensions
	{
		/// <summary> Атрибут T, которым помечен член перечисления </summary>
		/// <typeparam name="T">Тип атрибута</typeparam>
		/// <param name="value">Член перечисления</param>
		/// <returns>Атрибут или <c>null</c>, если член им не помечен</returns>
		public static T GetEnumAttribute<T>(this Enum value)
			where T : Attribute
		{
			return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
		}
	}
}
