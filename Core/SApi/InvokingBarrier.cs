namespace Core.SApi
{
	using System.Threading;

	/// <summary> Барьер повторного входа: вызов удерживает только один поток </summary>
	public class InvokingBarrier
	{
		private int invoking;

		/// <summary> Занимает барьер </summary>
		/// <returns><c>true</c>, если барьер был свободен и теперь занят этим вызовом</returns>
		public bool TryBeginInvoking()
		{
			return Interlocked.CompareExchange(ref this.invoking, 1, 0) == 0;
		}

		/// <summary> Освобождает барьер, занятый <see cref="TryBeginInvoking"/> </summary>
		public void EndInvoking()
		{
			Volatile.Write(ref this.invoking, 0);
		}
	}
}
