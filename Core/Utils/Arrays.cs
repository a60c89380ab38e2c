namespace Core.Utils
{
	using System;

	/// <summary> Представление массивов для журнала </summary>
	public static class Arrays
	{
		/// <summary> Байты массива в шестнадцатеричном виде, например "01-0A-FF" </summary>
		/// <param name="array">Массив байтов</param>
		/// <returns>Строка для журнала</returns>
		public static string ArrayToString(byte[] array)
		{
			return BitConverter.ToString(array);
		}
	}
}
