namespace Core.Adapters
{
	/// <summary> Транспорт, выбранный пользователем для обмена с устройством </summary>
	public enum TransportType
	{
	}
}
