namespace Core.SApi
{
	using System;

	/// <summary> Освобождение ресурсов без проверок в вызывающем коде </summary>
	public static class DisposableExtensions
	{
		/// <summary> Освобождает объект, если он задан </summary>
		/// <param name="disposable">Освобождаемый объект</param>
		public static void SafeDispose(this IDisposable disposable)
		{
			disposable?.Dispose();
		}

		/// <summary> Освобождает объект, если он задан, и подавляет исключения освобождения </summary>
		/// <param name="disposable">Освобождаемый объект</param>
		public static void SafeSafeDispose(this IDisposable disposable)
		{
			try
			{
				disposable.SafeDispose();
			}
			catch (Exception)
			{
			}
		}
	}
}
