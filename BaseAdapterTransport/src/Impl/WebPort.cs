namespace BaseAdapterTransport.Core.Transport.Impl
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net.Sockets;
	using System.Runtime.ExceptionServices;
	using System.Threading;
	using System.Threading.Tasks;
	using BaseAdapter.Exceptions;
	using global::Core;
	using global::Core.SApi;
	using global::Core.Utils;
	using global::Localization;
	using log4net;

	/// <summary> Класс создает транспортный уровень, через IP адрес </summary>
	public sealed class WebPort : ITransportChannel
	{
		/// <summary> Идентификатор транспортного уровня </summary>
		public const string ID = "IP";

		/// <summary> Поле для вывода отладочной информации </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(WebPort));

		/// <summary> Адрес устройства </summary>
		private readonly Uri uri;

		/// <summary> Клиент для подключения к устройству </summary>
		private TcpClient client;

		/// <summary> Флаг того что соединение произошло уже закрыто другой стороной. </summary>
		private volatile bool closedByOtherSide;

		/// <summary> Флаг того что соединение завершилось по исключению. </summary>
		private volatile bool closedByException;

		/// <summary> Флаг того, что закрыт по внутреннему флагу. </summary>
		private volatile bool closedByTimeout;

		/// <summary> Идентификатор канала обмена </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string channelIdent;
		private bool disposed;
		private CancellationToken shutdownToken = CancellationToken.None;

		/// <summary>Инициализация экземпляра класса <see cref="WebPort" /> </summary>
		/// <param name="uri">Адрес устройства </param>
		public WebPort(Uri uri)
		{
			this.uri = uri ?? throw new ArgumentNullException(nameof(uri));
		}

		/// <summary>Происходит при открытии соединения</summary>
		public event EventHandler Opened;

		/// <summary> Возвращает идентификатор текущего выбранного канала </summary>
		public string ChannelIdent
		{
			get
			{
				// The value is cached on first use as "IP: host:port". TransportCollaborator
				// splits this text to rewrite password errors.
				return this.channelIdent ?? (this.channelIdent = $"{ID}: {this.uri.Host}:{this.uri.Port}");
			}
		}

		/// <summary> Возвращает или задает значение, открыто ли соединение </summary>
		public bool IsOpen
		{
			get
			{
				// After Dispose this is false even if the socket still reports connected.
				return !this.disposed
					&& this.IsConnected();
			}
		}

		/// <summary> Возвращает перечень ошибок, произошедших последнего открытия транспорта </summary>
		public ICollection<ErrorDescription> OpenErrors { get; } = new List<ErrorDescription>();

		private static IOpenParameters GetOpenParameters(bool fastMode)
		{
			return fastMode ? new FastOpenParameters() : new OpenParameters();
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
			// сохраняем общий токен отмены, используемый для фоновых потоков, которые нужно прервать, нпр фоновый ввод/вывод
			this.shutdownToken = cancel;
			try
			{
				var stopwatch = Stopwatch.StartNew();
				var parameters = GetOpenParameters(fastOpen);
				// In default mode there are two attempts of up to 10 s each, 1 s apart, and no new
				// attempt starts after 20 s in total. Fast mode makes one attempt of up to 5 s.
				for (var i = 0; i < parameters.MaxAttempts; i++)
				{
					this.shutdownToken.ThrowIfCancellationRequested();

					if (this.TryOpen(this.shutdownToken, fastOpen))
					{
						if (log.IsDebugEnabled)
						{
							log.Debug($"{this.ChannelIdent}: Успешное подключение.");
						}

						return true;
					}

					// TryOpen turns a cancellation during the connect into false. This check turns
					// it back into OperationCanceledException.
					this.shutdownToken.ThrowIfCancellationRequested();

					// The overall limit is checked only between attempts. It never cuts a running
					// attempt short.
					if (stopwatch.Elapsed > parameters.OpenAttemptsTimeout)
					{
						if (log.IsDebugEnabled)
						{
							log.Debug($"{this.ChannelIdent}: Неудачная попытка открытия, тайм-аут");
						}

						break;
					}

					// With a single attempt this sleep still runs once after the failure, so a
					// failed fast open takes about 500 ms longer unless 7 s have already passed.
					Thread.Sleep(parameters.NextAttemptDelay);
				}

				this.shutdownToken.ThrowIfCancellationRequested();

				// Транспорт открыть не удалось
				this.OpenErrors.Add(new ErrorDescription
				{
					FormatString = "@+OpenAdapter.DirectIP.Unavailable",
					Parameters = new object[]
					{
						this.uri.Host,
						this.uri.Port
					},
				});

				return false;
			}
			catch (OperationCanceledException)
			{
				// The cancellation entry is recorded and the exception is rethrown.
				this.OpenErrors.Add(new ErrorDescription
				{
					FormatString = "@+Отмена",
					Parameters = new object[]
					{
						this.ChannelIdent
					}
				});
				throw;
			}
		}

		/// <summary> Одна попытка подключения к устройству </summary>
		/// <param name="cancel">Токен отмены</param>
		/// <param name="fastOpen">Метод быстрого открытия</param>
		/// <returns><c>true</c>, если соединение установлено</returns>
		private bool TryOpen(CancellationToken cancel, bool fastOpen)
		{
			// A live connection counts as success and leaves OpenErrors untouched.
			if (this.IsConnected())
			{
				return true;
			}

			Check.RequireNotNull(this.uri);
			// Each attempt clears the list, so after a failed Open it holds only the entry that
			// Open adds.
			this.OpenErrors.Clear();
			try
			{
				this.Close();
				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Подключение…");
				}

				this.client = new TcpClient();
				// The connect starts before the waiting task, so it is already running when the
				// timeout starts counting.
				var connect = this.client.ConnectAsync(this.uri.Host, this.uri.Port);
				var openParameters = GetOpenParameters(fastOpen);
				try
				{
					// The task ends early on the caller's token or after ConnectTimeout, and Wait
					// gives up after the same time. A timed-out Wait returns without throwing, and
					// the IsCompleted check below catches that case.
					Task.Run(
						async () =>
						{
							using (var timeout = new CancellationTokenSource(openParameters.ConnectTimeout))
							using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token))
							{
								var cancelled = new TaskCompletionSource<bool>();
								using (linked.Token.Register(state => ((TaskCompletionSource<bool>)state).TrySetResult(true), cancelled))
								{
									if (await Task.WhenAny(connect, cancelled.Task) != connect)
									{
										throw new OpenAdapterException("Ошибка открытия транспорта " + this.ChannelIdent);
									}
								}

								await connect;
							}
						},
						cancel).Wait(openParameters.ConnectTimeout);
				}
				catch (AggregateException error) when (error.InnerException != null)
				{
					// This rethrows the inner exception with its stack trace. The outer catch then
					// logs it, closes and returns false.
					ExceptionDispatchInfo.Capture(error.InnerException).Throw();
				}

				if (!connect.IsCompleted || this.client == null || !this.client.Connected)
				{
					// A connect still running after the timeout is stopped with its client, so it
					// cannot open the link after Open has reported it unavailable.
					this.Close();
					return false;
				}

				var stream = this.client.GetStream();
				// These limits apply to the synchronous Read and Write. The async methods depend
				// on their tokens instead.
				stream.ReadTimeout = openParameters.ReadTimeout;
				stream.WriteTimeout = openParameters.WriteTimeout;
				// IsConnected treats any of these flags as disconnected, so all of them must be
				// cleared for a new connection.
				this.closedByOtherSide = false;
				this.closedByTimeout = false;
				this.closedByException = false;
				return true;
			}
			catch (Exception exception)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug(this.ChannelIdent + ": " + LocID.Localize("@+TR.Err.ConnectException") + ".", exception);
				}

				this.Close();
				return false;
			}
		}

		/// <summary> Закрывает активное соединение </summary>
		public void Close()
		{
			Check.RequireNotNull(this.uri);
			// The client is closed whether it is connected or not, so the socket of a failed
			// connect or of a link flagged as closed is released before the next attempt
			// creates a new client.
			if (this.client != null)
			{
				try
				{
					if (this.client.Connected && log.IsDebugEnabled)
					{
						log.Debug($"{this.ChannelIdent}: Закрытие канала связи…");
					}

					this.client.Close();
				}
				catch (Exception exception)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{this.ChannelIdent}: Исключение при закрытии соединения.", exception);
					}
				}
			}
		}

		/// <summary>Записывает данные в устройство. Если транспорт не открыт, возвращает <c>false</c>.</summary>
		/// <param name="buffer">комманда</param>
		/// <param name="timeout">максимальное время выполнения операции</param>
		/// <returns>
		///  Если возвращает <c>true</c>, то все ок. Иначе не удалось открыть соединение в течении
		/// инициализированного таймаута.
		/// </returns>
		public bool Write(byte[] buffer, int timeout = 0)
		{
			if (buffer == null)
			{
				return false;
			}

			this.shutdownToken.ThrowIfCancellationRequested();

			try
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Отправка данных: {Arrays.ArrayToString(buffer)}.");
				}

				// Any failure here, including a client that was never created, lands in the catch
				// below.
				this.client.GetStream().Write(buffer, 0, buffer.Length);

				return true;
			}
			catch (Exception exception)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Не удалось отправить данные: {Arrays.ArrayToString(buffer)}.", exception);
				}

				// The connection is closed only on the first failure. Later failures just return
				// false.
				if (!this.closedByException)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{this.ChannelIdent}: Закрытие соединения по исключению.");
					}

					this.Close();
				}

				this.closedByException = true;
			}

			return false;
		}

		/// <summary>Читает данные из устройства. Если транспорт не открыт, возвращает <c>null</c></summary>
		/// <param name="timeout">таймаут на чтение</param>
		/// <returns>Прочитанное сообщение</returns>
		public byte[] Read(int timeout = 0)
		{
			this.shutdownToken.ThrowIfCancellationRequested();
			try
			{
				// At most 100 bytes are read per call, so a longer reply arrives over several
				// reads.
				byte[] buffer = new byte[100];

				var length = this.client.GetStream().Read(buffer, 0, buffer.Length);
				Array.Resize(ref buffer, length);

				if (length == 0)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{this.ChannelIdent}: Закрытие соединения другой стороной.");
					}

					this.Close();
					this.closedByOtherSide = true;
					return null;
				}

				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Приняты данные: {Arrays.ArrayToString(buffer)}.");
				}

				return buffer;
			}
			catch (Exception exception)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Не удалось прочитать данные.", exception);
				}

				if (!this.closedByException)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{this.ChannelIdent}: Закрытие соединения по исключению.");
					}

					this.Close();
				}

				this.closedByException = true;
			}

			return null;
		}

		/// <summary>Отменить все IO операции</summary>
		public void CancelIo()
		{
			// Cancelling I/O closes the connection. Pending operations then fail, and the next use
			// needs Open.
			this.Close();
		}

		/// <summary>Записывает данные в устройство</summary>
		/// <param name="buffer">комманда</param>
		/// <param name="token">Токен отмены</param>
		/// <returns>
		///  Если возвращает <c>true</c>, то все ок. Иначе не удалось открыть соединение в течении
		/// инициализированного таймаута.
		/// </returns>
		public async Task<bool> WriteAsync(byte[] buffer, CancellationToken token)
		{
			this.shutdownToken.ThrowIfCancellationRequested();
			// Unlike Write, failures here propagate to the caller and leave the closed flags
			// unchanged.
			await this.client.GetStream().WriteAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
			return true;
		}

		/// <summary>Чтение данных</summary>
		/// <param name="token">Токен отмены</param>
		/// <returns>Прочитанное сообщение</returns>
		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			this.shutdownToken.ThrowIfCancellationRequested();
			byte[] buffer = new byte[100];

			var length = await this.client.GetStream().ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);

			if (length == 0)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{this.ChannelIdent}: Закрытие соединения другой стороной.");
				}

				this.Close();
				this.closedByOtherSide = true;
				return null;
			}

			Array.Resize(ref buffer, length);

			return buffer;
		}

		//////
		////// Методы реализации интерфейса IDisposable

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
			if (!this.disposed)
			{
				// The reasons are built only for the debug log of an explicit Dispose.
				if (log.IsDebugEnabled && disposing)
				{
					var reasons = new List<string>();
					if (this.closedByException)
					{
						reasons.Add("Exception");
					}

					if (this.closedByOtherSide)
					{
						reasons.Add("OtherSide");
					}

					if (this.closedByTimeout)
					{
						reasons.Add("Timeout");
					}

					if (reasons.Count == 0)
					{
						reasons.Add("Normal");
					}

					log.Debug($"{this.ChannelIdent}: Финализация. Статус ошибок при закрытии: {DelimiterSeparatedString.Get(reasons)}.");
				}

				try
				{
					this.Close();
				}
				finally
				{
					// The client is disposed even if Close throws.
					this.client?.Dispose();
				}
			}

			this.disposed = true;
		}

		/// <summary> Дестрактор </summary>
		~WebPort()
		{
			this.Dispose(false);
		}

		/// <summary>
		/// Проверка активного соединения
		/// </summary>
		/// <returns>Признак состояния связанного транспорта</returns>
		private bool IsConnected()
		{
			var socket = this.client?.Client;
			// Socket.Connected reflects only the last operation, so the flags record closes this
			// class has seen itself.
			return socket != null && socket.Connected && !this.closedByOtherSide && !this.closedByException;
		}

		/// <summary>
		/// Common interface
		/// </summary>
		private interface IOpenParameters
		{
			/// <summary>
			/// Gets the max attempts.
			/// </summary>
			/// <value>The max attempts.</value>
			int MaxAttempts { get; }

			/// <summary>
			/// Gets the open attempts timeout.
			/// </summary>
			/// <value>The open attempts timeout.</value>
			TimeSpan OpenAttemptsTimeout { get; }

			/// <summary>
			/// Gets the connect timeout.
			/// </summary>
			/// <value>The connect timeout.</value>
			TimeSpan ConnectTimeout { get; }

			/// <summary>
			/// Gets the next attempt delay.
			/// </summary>
			/// <value>The next attempt delay.</value>
			int NextAttemptDelay { get; }

			/// <summary>
			/// Gets the read timeout.
			/// </summary>
			/// <value>The read timeout.</value>
			int ReadTimeout { get; }

			/// <summary>
			/// Gets the write timeout.
			/// </summary>
			/// <value>The write timeout.</value>
			int WriteTimeout { get; }
		}

		/// <summary>
		/// Fast parameters
		/// </summary>
		private class FastOpenParameters : IOpenParameters
		{
			/// <summary>Возвращает количество попыток подключения</summary>
			public int MaxAttempts
			{
				get { return 1; }
			}

			/// <summary>Время между попытками подключения</summary>
			public int NextAttemptDelay
			{
				get { return 500; }
			}

			/// <summary>Возвращает таймаут чтения</summary>
			public int ReadTimeout
			{
				get { return 5000; }
			}

			/// <summary>Возвращает таймаут записи</summary>
			public int WriteTimeout
			{
				get { return 5000; }
			}

			/// <summary>Возвращает таймаут попыток переподключения</summary>
			public TimeSpan OpenAttemptsTimeout { get; } = TimeSpan.FromSeconds(7);

			/// <summary>Возвращает таймаут подключения</summary>
			public TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(5);
		}

		/// <summary>
		/// Default parameters
		/// </summary>
		private class OpenParameters : IOpenParameters
		{
			/// <summary> Количество попыток подключения </summary>
			public int MaxAttempts
			{
				get { return 2; }
			}

			/// <summary> Время между попытками подключения </summary>
			public int NextAttemptDelay
			{
				get { return 1000; }
			}

			/// <summary> Возвращает таймаут чтения </summary>
			public int ReadTimeout
			{
				get { return 10000; }
			}

			/// <summary> Возвращает таймаут записи </summary>
			public int WriteTimeout
			{
				get { return 10000; }
			}

			/// <summary> Возвращает таймаут попыток переподключения </summary>
			public TimeSpan OpenAttemptsTimeout { get; } = TimeSpan.FromSeconds(20);

			/// <summary> Возвращает таймаут подключения </summary>
			public TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(10);
		}
	}
}
