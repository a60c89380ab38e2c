namespace BaseAdapterTransport.Core.Transport.Impl
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using global::Core;
	using global::Core.SApi;

	/// <summary> Обертка для Usb-транспорта </summary>
	/// <remarks>
	/// Сделана для согласования Argus.Protocol.Light и Argus.Protocol.Legacy,
	/// в Light: формат кадра 'команда+параметры+XOR'
	/// в Legacy: формат кадра 'длина+команда+параметры+XOR'
	///
	/// Arduino передает 'команда+параметры+XOR', а IO_Controller (как в Legacy) ждет 'длина+команда+параметры+XOR',
	/// т.к. возможно в дальнейшем производители переделают прошивки устройств, чтобы не было двойственности кода, эта обертка
	///  написана специально.
	/// </remarks>
	internal class UsbWrapper : ITransportChannel
	{
		/// <summary>
		/// Флаг выполненного диспоузинга.
		/// </summary>
		private bool disposed;

		/// <summary> Initializes a new instance of the <see cref="UsbWrapper" /> class. </summary>
		/// <param name="inner"> The inner. </param>
		/// <exception cref="ArgumentNullException"> Thrown when inner is null. </exception>
		public UsbWrapper(ITransportChannel inner)
		{
			this.Inner = inner ?? throw new ArgumentNullException(nameof(inner));
		}

		/// <summary> Обертываемый транспорт </summary>
		private ITransportChannel Inner { get; }

		/// <summary>Происходит при открытии соединения</summary>
		public event EventHandler Opened
		{
			add
			{
				this.Inner.Opened += value;
			}

			remove
			{
				this.Inner.Opened -= value;
			}
		}

		/// <summary> Возвращает идентификатор текущего выбранного канала </summary>
		public string ChannelIdent
		{
			get { return this.Inner.ChannelIdent; }
		}

		/// <summary> Возвращает или задает значение, открыто ли соединение </summary>
		public bool IsOpen
		{
			get { return this.Inner.IsOpen; }
		}

		/// <summary> Возвращает перечень ошибок, произошедших последнего открытия транспорта </summary>
		public ICollection<ErrorDescription> OpenErrors
		{
			get { return this.Inner.OpenErrors; }
		}

		/// <summary>
		/// Открывает соединение с устройством. Если не удалось его открыть, возвращает <c>false</c>.
		/// </summary>
		/// <param name="cancel">Токен отмены</param>
		/// <param name="fastOpen">Метод быстрого открытия. Сокращает задержки на перебор появляющихся соединений</param>
		/// <returns>
		///  Если возвращает <c>true</c>, то все ок. Иначе не удалось открыть соединение в течении
		/// инициализированного таймаута.
		/// </returns>
		public bool Open(CancellationToken cancel, bool fastOpen = false)
		{
			return this.Inner.Open(cancel, fastOpen);
		}

		/// <summary> Закрывает активное соединение </summary>
		public void Close()
		{
			this.Inner.Close();
		}

		/// <summary>
		/// Записывает данные в устройство. Если транспорт не открыт, возвращает <c>false</c>.
		/// </summary>
		/// <param name="buffer">комманда</param>
		/// <param name="timeout">максимальное время выполнения операции</param>
		/// <returns>
		///  Если возвращает <c>true</c>, то все ок. Иначе не удалось открыть соединение в течении
		/// инициализированного таймаута.
		/// </returns>
		public bool Write(byte[] buffer, int timeout = 0)
		{
			// Every outgoing frame passes through Reduce. A null or empty buffer becomes an empty
			// array and is still handed to Write.
			return this.Inner.Write(Reduce(buffer), timeout);
		}

		/// <summary> Читает данные из устройства. Если транспорт не открыт, возвращает <c>null</c>. </summary>
		/// <param name="timeout">таймаут на чтение</param>
		/// <returns> A <see cref="byte" />[]. </returns>
		public byte[] Read(int timeout = 0)
		{
			// Null comes back both for an empty read and for a frame whose checksum does not
			// match.
			return Enlarge(this.Inner.Read(timeout));
		}

		/// <summary> Отменить все текущие IO операции</summary>
		public void CancelIo()
		{
			this.Inner.CancelIo();
		}

		/// <summary>
		/// Записывает данные в устройство. Если транспорт не открыт, возвращает <c>false</c>.
		/// </summary>
		/// <param name="buffer">Данные, которые требуется передать</param>
		/// <param name="token">Токен отмены</param>
		/// <returns>
		///  Если возвращает <c>true</c>, то все ок. Иначе не удалось открыть соединение в течении
		/// инициализированного таймаута.
		/// </returns>
		public async Task<bool> WriteAsync(byte[] buffer, CancellationToken token)
		{
			return await this.Inner.WriteAsync(Reduce(buffer), token);
		}

		/// <summary> Чтение данных </summary>
		/// <param name="token"> Токен отмены </param>
		/// <returns>
		/// Прочитанное сообщение, или null, если его нельзя преобразовать или транспорт закрыт
		/// </returns>
		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			return Enlarge(await this.Inner.ReadAsync(token));
		}

		/// <summary> Уменьшить сообщение </summary>
		/// <param name="buffer"> Сообщение для уменьшения </param>
		/// <returns> Укороченное сообшение </returns>
		private static byte[] Reduce(byte[] buffer)
		{
			// Null and empty input give an empty array, not null.
			if ((buffer == null) || (buffer.Length == 0))
			{
				return Array.Empty<byte>();
			}

			// The first byte is dropped and an XOR of the remaining bytes is appended, so the
			// output is as long as the input. Example: [0x03, 0x10, 0x20] becomes [0x10, 0x20,
			// 0x30].
			int size = buffer.Length - 1;
			byte[] pack = new byte[size + 1];

			Array.Copy(buffer, 1, pack, 0, size);

			pack[size] = GetXOR(pack, size);
			return pack;
		}

		/// <summary> Увеличить сообщение </summary>
		/// <param name="buffer"> Сообщение для увеличения </param>
		/// <returns> Увеличенное сообщение сообщение или null, если сообщение нельзя увеличить </returns>
		private static byte[] Enlarge(byte[] buffer)
		{
			// Reduce followed by Enlarge restores a frame, except that its first byte comes back
			// as zero.
			if ((buffer == null) || (buffer.Length == 0))
			{
				return null;
			}

			byte[] pack = new byte[buffer.Length + 1];

			// The zero is a placeholder in the slot where the longer format carries its first
			// byte.
			pack[0] = 0;
			Array.Copy(buffer, 0, pack, 1, buffer.Length);

			// The trailing XOR byte is checked and dropped. Example: [0x10, 0x20, 0x30] becomes
			// [0x00, 0x10, 0x20], whose XOR 0x30 matches the dropped byte. Any other last byte
			// gives null, and a single byte gives [0x00] only when it is zero.
			Array.Resize(ref pack, pack.Length - 1);
			if (GetXOR(pack, pack.Length) != buffer.Last())
			{
				return null;
			}

			return pack;
		}

		/// <summary> Игнорируя по позиции последний байт, узнаем XOR </summary>
		/// <param name="data"> enumerable sequence of bytes </param>
		/// <param name="size"> The size of the sequence to use to compute the XOR value </param>
		/// <returns> XOR value </returns>
		private static byte GetXOR(IList<byte> data, int size)
		{
			byte pktxor = 0;
			// Only the first size bytes are used. A size of 0 gives 0.
			for (var i = 0; i < size; i++)
			{
				pktxor ^= data[i];
			}

			return pktxor;
		}

		/// <summary> Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых
		/// ресурсов. </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
		/// </summary>
		/// <param name="disposing">Если <see langword="true" />, то освобождаются и управляемые ресурсы.</param>
		private void Dispose(bool disposing)
		{
			// Only an explicit Dispose disposes Inner, a managed object that the finalizer leaves
			// alone. The disposed flag limits this to once.
			if (!this.disposed && disposing)
			{
				DisposableExtensions.SafeSafeDispose(this.Inner);
			}

			this.disposed = true;
		}

		/// <summary> Дестрактор </summary>
		~UsbWrapper()
		{
			this.Dispose(false);
		}
	}
}
