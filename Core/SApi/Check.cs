namespace Core.SApi
{
	using System;

	/// <summary> Проверки аргументов и инвариантов </summary>
	public static class Check
	{
		/// <summary> Требует, чтобы значение было задано </summary>
		/// <param name="value">Проверяемое значение</param>
		public static void RequireNotNull(object value)
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}
		}

		/// <summary> Требует, чтобы инвариант объекта был задан </summary>
		/// <param name="value">Проверяемое значение</param>
		/// <param name="message">Текст ошибки</param>
		public static void InvariantNotNull(object value, string message)
		{
			if (value == null)
			{
				throw new InvalidOperationException(message);
			}
		}
	}
}
