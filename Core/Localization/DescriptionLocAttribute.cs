namespace Localization.Attributes
{
	using System;

	/// <summary> Ключ локализованного описания члена перечисления </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class DescriptionLocAttribute : Attribute
	{
		/// <summary>Инициализация экземпляра класса <see cref="DescriptionLocAttribute"/> </summary>
		/// <param name="key">Ключ локализованной строки</param>
		public DescriptionLocAttribute(string key)
		{
			this.Key = key;
		}

		/// <summary> Ключ локализованной строки, например "@+TR.CloudErr.Ok" </summary>
		public string Key { get; }
	}
}
