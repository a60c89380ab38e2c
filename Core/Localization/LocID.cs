namespace Localization
{
	/// <summary> Локализация строк по ключу </summary>
	public static class LocID
	{
		/// <summary> Локализованная строка для ключа </summary>
		/// <param name="key">Ключ строки</param>
		/// <returns>Таблицы строк в этих библиотеках нет, поэтому возвращается сам ключ</returns>
		public static string Localize(string key)
		{
			return key;
		}
	}
}
