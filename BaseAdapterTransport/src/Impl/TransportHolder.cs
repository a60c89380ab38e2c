namespace BaseAdapterTransport.Core.Transport.Impl
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Timers;
	using global::Core.Adapters;
	using global::Core.SApi;
	using log4net;
	using Timer = System.Timers.Timer;

	/// <summary>
	/// Представляет класс, который отделяет транспортный уровень </summary>
	public class TransportHolder : ITransportHolder
	{
		/// <summary> Таймаут неактивности. По умолчанию 60 секунд. </summary>
		private const int defaultInactivityTimeout = 60000;
		/// <summary> Период проверки активного соединения. По умолчанию 31 секунда.</summary>
		private const int defaultCheckActivityPeriod = 31000;
		/// <summary> Вложенные транспортный уровень. </summary>
		private readonly ITransportChannel nestedTransport;
		/// <summary> Таймер проверки активного соединения. </summary>
		private readonly Timer checkActivityTimer;
		/// <summary> Барьер повторного входа в обработчик таймера. </summary>
		private readonly InvokingBarrier inTimer = new InvokingBarrier();
		/// <summary> Таймаут неактивности. </summary>
		private volatile int inactivityTimeout = defaultInactivityTimeout;
		/// <summary> Период проверки активного соединения. </summary>
		private volatile int checkActivityPeriod = 5 * 1000;
		/// <summary> Время, прошедшее с прошлого действия с транспортом. </summary>
		private volatile int lastActivityTicks;
		/// <summary>Флаг того, что закрыт по внутреннему флагу.</summary>
		private volatile bool closedByTimeout;
		/// <summary>Флаг выполненного диспоузинга.</summary>
		private volatile bool disposed;

		/// <summary>Инициализация экземпляра класса
		/// <see cref="TransportHolder" />.</summary>
		/// <param name="nestedTransport">Экземпляр класса для взаимодействия с устройством.</param>
		/// <param name="inactivityTimeout">
		///  Таймаут неактивности в миллисекундах.
		/// <para>Можно не указывать (конструктор определит его как 60 секунд).</para>
		/// </param>
		/// <param name="checkActivityPeriod">
		///  Период проверки активного соединения в миллисекундах.
		/// <para>Можно не указывать (конструктор определит его как 31 секунда).</para>
		/// </param>
		public TransportHolder(
			ITransportChannel nestedTransport,
			int inactivityTimeout = defaultInactivityTimeout,
			int checkActivityPeriod = defaultCheckActivityPeriod)
		{
			// Zero or negative values are rejected; both the timer interval and the idle limit
			// need a positive number of milliseconds.
			if (inactivityTimeout <= 0)
			{
				throw new ArgumentOutOfRangeException("inactivityTimeout");
			}

			if (checkActivityPeriod <= 0)
			{
				throw new ArgumentOutOfRangeException("checkActivityPeriod");
			}

			this.nestedTransport = nestedTransport ?? throw new ArgumentNullException("nestedTransport");
			this.inactivityTimeout = inactivityTimeout;
			this.checkActivityPeriod = checkActivityPeriod;

			// The timer is created stopped. Open starts it, and Close or the idle close stops it.
			this.checkActivityTimer = new Timer(this.checkActivityPeriod);
			// Elapsed runs on a thread-pool thread, so the handler takes the write lock before it
			// touches the nested transport.
			this.checkActivityTimer.Elapsed += this.CheckActivityTimerOnElapsed;
		}

		/// <summary> Происходит при открытии соединения </summary>
		public event EventHandler Opened
		{
			add
			{
				this.nestedTransport.Opened += value;
			}

			remove
			{
				this.nestedTransport.Opened -= value;
			}
		}

		/// <summary> Возвращает идентификатор текущего активного канала </summary>
		public string ChannelIdent
		{
			get
			{
				return this.nestedTransport.ChannelIdent;
			}
		}

		/// <summary> Возвращает или задает значение, открыто ли соединение </summary>
		public bool IsOpen
		{
			get
			{
				return this.nestedTransport.IsOpen;
			}
		}

		/// <summary> Достает или задает значение, отражающее выбранный пользователем транспорт для передачи </summary>
		public TransportType EnabledTransport { get; set; }

		/// <summary> Возвращает перечень ошибок, произошедших при открытии последнего транспорта </summary>
		public System.Collections.Generic.ICollection<global::Core.ErrorDescription> OpenErrors
		{
			get
			{
				return this.nestedTransport.OpenErrors;
			}
		}

		/// <summary>
		/// Открывает соединение с устройством
		/// </summary>
		/// <param name="cancel">Токен отмены</param>
		/// <param name="fastOpen">Использовать ли короткие задержки вызова на открытие соединения</param>
		/// <returns>
		/// Возвращает <c>true</c> [если все ок], <c>false</c> если не смог открыть соединение за заданное количество мсек.
		/// </returns>
		public bool Open(CancellationToken cancel, bool fastOpen = false)
		{
			Check.InvariantNotNull(this.nestedTransport, "Нет транспорта для взаимодействия с устройством");
			try
			{
				// Only one thread at a time can hold the upgradeable lock, so two concurrent Open
				// calls cannot both pass the IsOpen check and both reopen.
				this.nestedTransportReadWriteLock.EnterUpgradeableReadLock();
				if (this.nestedTransport.IsOpen)
				{
					return true;
				}

				try
				{
					// The upgrade waits for readers in Write and Read to leave before the link is
					// replaced.
					this.nestedTransportReadWriteLock.EnterWriteLock();
					this.EnsureCloseTransport();
					// The idle clock is reset before opening. A tick that arrives during a slow
					// Open blocks on this write lock until Open returns.
					this.lastActivityTicks = Environment.TickCount;
					// Clearing the flag lets idle closing work again after a previous tick turned
					// it off.
					this.closedByTimeout = false;
					this.checkActivityTimer.Start();
					return this.nestedTransport.Open(cancel, fastOpen);
				}
				finally
				{
					this.nestedTransportReadWriteLock.ExitWriteLock();
				}
			}
			finally
			{
				this.nestedTransportReadWriteLock.ExitUpgradeableReadLock();
			}
		}

		/// <summary> Закрывает активное соединение </summary>
		public void Close()
		{
			try
			{
				this.nestedTransportReadWriteLock.EnterWriteLock();
				// Stopping first keeps new ticks out. A tick already waiting for the lock still
				// runs after Close releases it.
				this.checkActivityTimer.Stop();
				this.nestedTransport.Close();
			}
			finally
			{
				this.nestedTransportReadWriteLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Записывает данные в устройство. Если транспорт не открыт, возвращает false
		/// </summary>
		/// <param name="buffer">комманда</param>
		/// <param name="timeout">максимальное время выполнения операции</param>
		/// <returns>
		/// Возвращает <c>true</c> [если все ок], <c>false</c> если не смог открыть соединение за заданное количество мсек.
		/// </returns>
		public bool Write(byte[] buffer, int timeout = 0)
		{
			if (this.IsDisposed())
			{
				return false;
			}

			bool ok;
			try
			{
				// A read lock lets Write and Read run together but excludes Open, Close and the
				// idle close.
				this.nestedTransportReadWriteLock.EnterReadLock();
				ok = this.nestedTransport.Write(buffer, timeout);
				if (ok)
				{
					// Only successful writes count as activity, so a link whose writes keep
					// failing still times out.
					this.lastActivityTicks = Environment.TickCount;
				}
			}
			finally
			{
				this.nestedTransportReadWriteLock.ExitReadLock();
			}

			return ok;
		}

		/// <summary> Читает данные из устройства. Если транспорт не открыт, возвращает null </summary>
		/// <param name="timeout">таймаут на чтение</param>
		/// <returns> </returns>
		public byte[] Read(int timeout = 0)
		{
			if (this.IsDisposed())
			{
				return null;
			}

			try
			{
				this.nestedTransportReadWriteLock.EnterReadLock();
				var buffer = this.nestedTransport.Read(timeout);
				if (buffer != null)
				{
					this.lastActivityTicks = Environment.TickCount;
				}

				return buffer;
			}
			finally
			{
				this.nestedTransportReadWriteLock.ExitReadLock();
			}
		}

		/// <summary> Возвращает вложенный транспорт под блокировкой чтения </summary>
		/// <returns> Вложенный транспорт </returns>
		private ITransportChannel GetTransport()
		{
			try
			{
				this.nestedTransportReadWriteLock.EnterReadLock();
				// The lock covers only fetching the reference. The async call that follows runs
				// without it.
				return this.nestedTransport;
			}
			finally
			{
				this.nestedTransportReadWriteLock.ExitReadLock();
			}
		}

		/// <summary> Записывает данные в устройство. Если транспорт не открыт, возвращает false </summary>
		/// <param name="buffer">В</param>
		/// <param name="token">Токен отмены</param>
		/// <returns> </returns>
		public async Task<bool> WriteAsync(byte[] buffer, CancellationToken token)
		{
			if (this.IsDisposed())
			{
				return false;
			}

			var ok = await this.GetTransport().WriteAsync(buffer, token).ConfigureAwait(false);
			if (ok)
			{
				this.lastActivityTicks = Environment.TickCount;
			}

			return ok;
		}

		//// Методы асинхронного взаимодействия с устройством:

		/// <summary> Отменить все текущие IO операции</summary>
		public void CancelIo()
		{
			this.nestedTransport.CancelIo();
		}

		/// <summary> Чтение данных </summary>
		/// <param name="token">токен отмены</param>
		/// <returns>
		/// The <see cref="Task" />.
		/// </returns>
		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			if (this.IsDisposed())
			{
				return null;
			}

			var response = await this.GetTransport().ReadAsync(token).ConfigureAwait(false);
			if (response != null)
			{
				this.lastActivityTicks = Environment.TickCount;
			}

			return response;
		}

		//////
		////// Методы реализации интерфейса IDisposable

		/// <summary> Проверка объекта на освобождение </summary>
		/// <returns> true - объект освобожден </returns>
		private bool IsDisposed()
		{
			if (this.disposed)
			{
				return true;
			}

			return false;
		}

		////// Закрыть ранее открытое соединение

		/// <summary>
		/// Закрывает соединение безусловно
		/// </summary>
		private void EnsureCloseTransport()
		{
			try
			{
				this.nestedTransport.Close();
			}
			catch (Exception error)
			{
				log.Debug(this.nestedTransport.ChannelIdent + ": Исключение при закрытии.", error);
			}
		}

		/// <summary>
		/// Окончание ожидания в таймере 
		/// </summary>
		/// <param name="sender"> отправитель </param>
		/// <param name="e"> аргумент событие </param>
		private void CheckActivityTimerOnElapsed(object sender, ElapsedEventArgs e)
		{
			// Elapsed can still fire after Stop or after Enabled is set to false. Such ticks are
			// dropped here.
			if (!this.checkActivityTimer.Enabled)
			{
				return;
			}

			// A tick that cannot begin returns at once. EndInvoking in the finally pairs with
			// every successful begin.
			if (!this.inTimer.TryBeginInvoking())
			{
				return;
			}

			try
			{
				if (this.closedByTimeout)
				{
					return;
				}

				// A positive remainder means the idle limit has not passed yet. With 60000 ms and
				// a 31000 ms period, an idle link closes between 60 and about 91 seconds after its
				// last activity.
				if (TicksInterval.GetRemainderInterval(this.lastActivityTicks, this.inactivityTimeout) > 0)
				{
					return;
				}

				try
				{
					this.nestedTransportReadWriteLock.EnterWriteLock();
					// This is checked again under the lock because the unlocked read above may be
					// stale once the lock is held.
					if (this.closedByTimeout)
					{
						return;
					}

					if (this.nestedTransport.IsOpen)
					{
						log.Debug(
							$"{this.nestedTransport.ChannelIdent}: закрыт по неактивности в течении {this.inactivityTimeout / 1000} секунд.");
					}

					this.closedByTimeout = true;
					// The timer stays off until the next Open starts it again.
					this.checkActivityTimer.Enabled = false;
					this.EnsureCloseTransport();
				}
				finally
				{
					this.nestedTransportReadWriteLock.ExitWriteLock();
				}
			}
			finally
			{
				this.inTimer.EndInvoking();
			}
		}

		/// <summary>
		/// Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
		/// </summary>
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
			// The finalizer leaves the timer, the lock and the nested transport alone: they are
			// managed objects and may already have been finalized.
			if (this.disposed || !disposing)
			{
				return;
			}

			try
			{
				this.nestedTransportReadWriteLock.Dispose();
			}
			catch (Exception error)
			{
				log.Debug(this.nestedTransport.ChannelIdent + ": Ошибка при освобождении ресурсов.", error);
			}

			// Unsubscribing before disposing keeps any later Elapsed from reaching this instance.
			this.checkActivityTimer.Elapsed -= this.CheckActivityTimerOnElapsed;
			this.checkActivityTimer.Dispose();
			try
			{
				this.EnsureCloseTransport();
			}
			catch (Exception error)
			{
				log.Debug(this.nestedTransport.ChannelIdent + ": Исключение при закрытии транспорта.", error);
			}

			try
			{
				this.nestedTransport.Dispose();
			}
			catch (Exception error)
			{
				log.Debug(this.nestedTransport.ChannelIdent + ": Исключение при финализации вложенного транспорта.", error);
			}

			// Once this is set, Write and Read return false or null, and a second Dispose returns
			// at the top.
			this.disposed = true;
		}

		/// <summary> Дестрактор </summary>
		~TransportHolder()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// Блокировка нетсет транспорт.
		/// </summary>
		private readonly ReaderWriterLockSlim nestedTransportReadWriteLock = new ReaderWriterLockSlim();

		/// <summary> Поле для вывода отладки </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(TransportHolder));
	}
}
