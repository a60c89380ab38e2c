namespace BaseAdapter.Adapters.Base
{
	/// <summary> Описание адаптера, по которому строится транспортный канал </summary>
	public class AdapterDescription
	{
	}
}
