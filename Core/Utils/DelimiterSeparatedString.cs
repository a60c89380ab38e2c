namespace Core.Utils
{
	using System.Collections.Generic;

	/// <summary> Строка из значений, разделённых запятыми </summary>
	public static class DelimiterSeparatedString
	{
		/// <summary> Соединяет значения через ", " </summary>
		/// <param name="values">Значения</param>
		/// <returns>Строка значений</returns>
		public static string Get(IEnumerable<string> values)
		{
			return string.Join(", ", values);
		}
	}
}
