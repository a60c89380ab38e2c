namespace FwUtils
{
	/// <summary> Оповещение об изменении хода загрузки </summary>
	/// <param name="progress">Ход загрузки</param>
	public delegate void DownloadChangeProgress(int progress);
}
