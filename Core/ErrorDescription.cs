namespace Core
{
	/// <summary> Ошибка открытия транспорта: ключ форматной строки и её параметры </summary>
	public class ErrorDescription
	{
		/// <summary> Ключ форматной строки, например "@+OpenAdapter.DirectIP.Unavailable" </summary>
		public string FormatString { get; set; }

		/// <summary> Параметры форматной строки </summary>
		public object[] Parameters { get; set; }
	}
}
