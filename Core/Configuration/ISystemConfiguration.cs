namespace Telvanor.Configuration
{
	/// <summary> Системные настройки программы </summary>
	public interface ISystemConfiguration
	{
		/// <summary> Адрес облака устройств, например tcp://127.0.0.1:7002 </summary>
		string TelvanorDevCloudAddress { get; }
	}
}
