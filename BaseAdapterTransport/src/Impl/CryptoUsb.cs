/*
 * Supplies the two outgoing packets and the step-one response check that the CryptoWebPort base
 * class calls through its overrides.
 */
namespace BaseAdapterTransport.Core.Transport.Impl
{
	/// <summary>
	/// Встраивает сторожа между PC и устройством
	/// </summary>
	public class CryptoUsb
		: CryptoWebPort
	{
		/// <summary>
		/// Создает объект
		/// </summary>
		/// <param name="transport">транспортный канал</param>
		/// <param name="md5">Ссылка на массив MD5</param>
		public CryptoUsb(ITransportChannel transport, byte[] md5)
			: base(transport, md5, true)
		{
		}

		/// <summary>
		/// Eight bytes: three fixed bytes, the four client random bytes, and a last byte computed
		/// by GetXOR over the first seven.
		/// </summary>
		protected override byte[] GetPack1()
		{
			var pack = new byte[]
					   {
						   0x86, 0x06, 0x01,
						   this.clientRnd[0], this.clientRnd[1], this.clientRnd[2], this.clientRnd[3], 0x00
					   };
			pack[pack.Length - 1] = GetXOR(pack, pack.Length - 1);
			return pack;
		}

		/// <summary>
		/// Copies exactly 16 hash bytes; a shorter array throws IndexOutOfRangeException.
		/// </summary>
		protected override byte[] GetPack2(byte[] md5PassHashed)
		{
			var pack = new byte[19];
			pack[0] = 0x91;
			pack[1] = 0x07;
			for (var i = 0; i < 16; i++)
			{
				pack[2 + i] = md5PassHashed[i];
			}
			pack[18] = GetXOR(pack, 18);
			return pack;
		}

		/// <summary>
		/// Accepts only 8 bytes with the high bit of byte 0 set and a matching last byte; bytes 3
		/// to 6 become serverRandom.
		/// </summary>
		protected override bool CheckResponseForStep1(byte[] response, out byte[] serverRandom)
		{
			serverRandom = null;
			if (response == null
				|| response.Length != 8
				|| (response[0] & 0x80) == 0
				|| GetXOR(response, response.Length - 1) != response[7])
			{
				return false;
			}

			serverRandom = new[] { response[3], response[4], response[5], response[6] };
			return true;
		}
	}
}
