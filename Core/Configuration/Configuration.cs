namespace Telvanor.Configuration
{
	using System;

	/// <summary> Настройки программы </summary>
	public class Configuration
	{
		private Configuration()
		{
		}

		/// <summary> Единственный экземпляр настроек </summary>
		public static Configuration Instance { get; } = new Configuration();

		/// <summary> Системные настройки </summary>
		public ISystemConfiguration SystemConfiguration { get; } = new EnvironmentSystemConfiguration();

		/// <summary> Системные настройки из переменных окружения с именами настроек </summary>
		private class EnvironmentSystemConfiguration : ISystemConfiguration
		{
			public string TelvanorDevCloudAddress
			{
				get { return Environment.GetEnvironmentVariable(nameof(this.TelvanorDevCloudAddress)); }
			}
		}
	}
}
