namespace BaseAdapter.Exceptions
{
	using System;

	/// <summary> Не удалось открыть соединение с устройством ни по одному транспорту </summary>
	public class OpenAdapterException : Exception
	{
		/// <summary>Инициализация экземпляра класса <see cref="OpenAdapterException"/> </summary>
		/// <param name="message">Текст ошибки</param>
		public OpenAdapterException(string message)
			: base(message)
		{
		}
	}
}
