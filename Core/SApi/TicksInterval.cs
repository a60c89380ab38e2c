namespace Core.SApi
{
	using System;

	/// <summary> Интервалы по <see cref="Environment.TickCount"/> </summary>
	public static class TicksInterval
	{
		/// <summary> Остаток интервала, отсчитанного от момента startTicks </summary>
		/// <param name="startTicks">Значение <see cref="Environment.TickCount"/> в начале интервала</param>
		/// <param name="interval">Длина интервала в миллисекундах</param>
		/// <returns>Сколько миллисекунд интервала осталось; 0, если он истёк</returns>
		public static int GetRemainderInterval(int startTicks, int interval)
		{
			// The difference is taken unchecked, so it stays right when TickCount wraps past
			// int.MaxValue.
			long elapsed = (uint)unchecked(Environment.TickCount - startTicks);
			return (int)Math.Max(0, interval - elapsed);
		}
	}
}
