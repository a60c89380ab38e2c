namespace BaseAdapterTransport.Core.Transport.Impl
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using BaseAdapter.Exceptions;
	using global::Core;
	using log4net;

	/// <summary>
	/// Обеспечивает подключение к устройству. Здесь выполняется проверка на то, какой транспорт использовать для подключения.
	/// </summary>
	public class TransportCollaborator : ITransportChannel
	{
		/// <summary>
		/// Поле для вывода отладки.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(TransportCollaborator));

		/// <summary> Текущий активный транспорт </summary>
		private ITransportChannel currentTransport;
		/// <summary>Флаг выполненного диспоузинга.</summary>
		private volatile bool disposed;

		/// <summary> Список доступных транспортов. </summary>
		private readonly IList<ITransportChannel> children = new List<ITransportChannel>();

		/// <summary> Событие, которое происходит при установке соединения. </summary>
		public event EventHandler Opened;

		/// <summary> Идентификатор текущего выбранного канала </summary>
		public string ChannelIdent
		{
			get
			{
				return this.currentTransport?.ChannelIdent ?? "<нет активного транспорта>";
			}
		}

		/// <summary> Возвращает или задает значение, открыто ли соединение. </summary>
		public bool IsOpen
		{
			get
			{
				return this.currentTransport?.IsOpen
					?? false;
			}
		}

		/// <summary>
		/// Возвращает перечень ошибок, произошедших последнего открытия транспорта
		/// </summary>
		public ICollection<ErrorDescription> OpenErrors
		{
			get
			{
				// Errors from all children are gathered, not only from the current one, and a new
				// read-only copy is returned on every call.
				List<ErrorDescription> result = new List<ErrorDescription>();
				foreach (ITransportChannel child in this.children)
				{
					result.AddRange(child.OpenErrors);
				}

				return new ReadOnlyCollection<ErrorDescription>(result);
			}
		}

		/// <summary> Токен для отмены процесса открытия </summary>
		private CancellationTokenSource OpenCancelCts { get; }

		/// <summary> Количество доступных транспортов </summary>
		public int Count
		{
			get
			{
				return this.children.Count;
			}
		}

		/// <summary>Инициализация экземпляра класса <see cref="TransportCollaborator"/> </summary>
		/// <param name="openCancelCts">Источник токена отмены процесса открытия</param>
		public TransportCollaborator(CancellationTokenSource openCancelCts)
		{
			this.OpenCancelCts = openCancelCts
				?? throw new ArgumentNullException(nameof(openCancelCts));
		}

		/// <summary> Добавляет новый транспорт в список доступных транспотов </summary>
		public void AddTransport(ITransportChannel transport)
		{
			if (transport == null)
			{
				throw new ArgumentNullException(nameof(transport));
			}

			// Each child's Opened is forwarded with the child as sender. Open also raises Opened
			// with this object as sender, so a child that raises its own event causes two
			// notifications.
			transport.Opened += (sender, args) =>
				{
					this.Opened?.Invoke(sender, args);
				};

			// Order matters: Open tries the last added transport first.
			this.children.Add(transport);
		}

		/// <summary>
		/// Открывает соединение с устройством по первому доступному транспорту
		/// </summary>
		/// <param name="cancel">Токен отмены</param>
		/// <param name="fastOpen">Использовать ли короткие задержки вызова на открытие соединения</param>
		/// <returns>
		/// Возвращает <c>true</c> [если все ок], <c>false</c> если не смог открыть соединение за заданное количество мсек.
		/// </returns>
		public bool Open(CancellationToken cancel, bool fastOpen = false)
		{
			// Открытие транспорта с заданными параметрами, возвращаем результат
			bool TryOpen(ITransportChannel transportChannel)
			{
				if (transportChannel == null)
				{
					return false;
				}

				try
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"Транспорт {transportChannel.ChannelIdent}: Пробуем открыть открыть транспорт активный в конф. (по цепочке USB -> DirectIP -> ArgusDevCloud).");
					}

					// Every child in turn gets the same token and fastOpen value.
					var result = transportChannel.Open(cancel, fastOpen);
					if (log.IsDebugEnabled)
					{
						log.Debug($"Транспорт {transportChannel.ChannelIdent}: {(result ? "открыт успешно" : "нет связи с устройством по транспорту")}.");
					}

					//// Конвертим ошибку пароля в форматную, здесь мы точно знаем прибор и транспорт
					var invalidPasswordError = transportChannel.OpenErrors.FirstOrDefault(
						e => e.FormatString.Equals("@+OpenAdapter.InvalidPassword"));

					if (invalidPasswordError != null)
					{
						// A ChannelIdent such as "IP: host:port" yields "IP" and "host:port", and
						// the second part becomes the only error parameter. Other prefixes keep
						// the original format string but still get the new parameter.
						var channelIdentMatch = Regex.Match(transportChannel.ChannelIdent, @"^(\w+):\s(.+)", RegexOptions.Compiled);
						if (channelIdentMatch.Success)
						{
							invalidPasswordError.Parameters = new object[] { channelIdentMatch.Groups[2].Value };
							switch (channelIdentMatch.Groups[1].Value)
							{
								case "IP":

									invalidPasswordError.FormatString = "@+OpenAdapter.InvalidPassword_IP";
									break;

								case CloudProxy.ID:

									invalidPasswordError.FormatString = "@+OpenAdapter.InvalidPassword_Cloud";
									break;
							}
						}
					}

					return result;
				}
				catch (OperationCanceledException)
				{
					// Cancellation and OpenAdapterException stop the whole search. Any other
					// exception only moves on to the next transport.
					log.Info("Получен сигнал завершения работы адаптера");
					throw;
				}
				catch (OpenAdapterException)
				{
					//// адаптер умеет корректно обрабатывать это исключение
					throw;
				}
				catch (Exception)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"Транспорт {transportChannel.ChannelIdent}: нет связи с устройством по транспорту (исключение при открытии).");
					}

					return false;
				}
			}

			// Having no children throws instead of returning false.
			if (!this.children.Any())
			{
				throw new OpenAdapterException("Нет транспорта для взаимодействия с устройством");
			}

			// An open transport is reused, and Opened is not raised again.
			if ((this.currentTransport != null) && this.currentTransport.IsOpen)
			{
				//// Транспорт открыт, во всяком случае успешное открытие установлено на прошлой попытке
				return true;
			}

			// This clears currentTransport, so a failed search leaves no active transport.
			this.EnsureCloseTransport();
			// Enumerable.Reverse yields a reversed sequence and leaves children in insertion
			// order.
			foreach (var transport in this.children.Reverse())
			{
				if (TryOpen(transport))
				{
					this.currentTransport = transport;
					if (log.IsDebugEnabled)
					{
						log.Debug($"Транспорт {this.ChannelIdent}: выбран в качестве активного для коммуникации.");
					}

					this.Opened?.Invoke(this, EventArgs.Empty);

					return true;
				}
			}

			// Open either returns true or throws. Reaching this line means every child failed.
			throw new OpenAdapterException("Не удалось открыть соединение с устройством");
		}

		/// <summary> Закрывает активное соединение </summary>
		public void Close()
		{
			if (this.currentTransport != null)
			{
				this.currentTransport.Close();
				this.currentTransport = null;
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
			if (this.EnsureHasOpenedTransport())
			{
				return this.currentTransport?.Write(buffer, timeout) ?? false;
			}

			return false;
		}

		/// <summary> Читает данные из устройства. Если транспорт не открыт, возвращает null </summary>
		/// <param name="timeout">таймаут на чтение</param>
		/// <returns>
		/// Возвращает прочитанные данные или <c>null</c>, если транспорт не открыт или данные не прочитаны.
		/// </returns>
		public byte[] Read(int timeout = 0)
		{
			if (this.EnsureHasOpenedTransport())
			{
				return this.currentTransport?.Read(timeout);
			}

			return null;
		}

		/// <summary>Отменить все IO операции</summary>
		public void CancelIo()
		{
			this.currentTransport?.CancelIo();
		}

		/// <summary>Записывает данные в устройство. Если транспорт не открыт, возвращает false</summary>
		/// <param name="buffer">комманда</param>
		/// <param name="token">Токен отмены</param>
		/// <returns>
		/// Возвращает <c>true</c> [если все ок], <c>false</c> если не смог открыть соединение за заданное количество мсек.
		/// </returns>
		public async Task<bool> WriteAsync(byte[] buffer, CancellationToken token)
		{
			bool result = this.EnsureHasOpenedTransport();
			if (result)
			{
				result = await this.currentTransport.WriteAsync(buffer, token).ConfigureAwait(false);
			}

			return result;
		}

		/// <summary>Чтение данных</summary>
		/// <param name="token">Токен отмены</param>
		/// <returns>Возвращает данные в случае успешного чтения иначе возвращается null </returns>
		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			if (!this.EnsureHasOpenedTransport())
			{
				return null;
			}

			return await this.currentTransport.ReadAsync(token).ConfigureAwait(false);
		}

		#region Хелперы

		private bool EnsureHasOpenedTransport()
		{
			if (this.disposed)
			{
				return false;
			}

			if (!this.IsOpen)
			{
				this.OpenCancelCts.Token.ThrowIfCancellationRequested();
				// Reopening on demand uses fast parameters and the shared token. If every child
				// fails, Open throws OpenAdapterException, so Write, Read and the async methods
				// can throw here instead of returning false or null.
				if (!this.Open(this.OpenCancelCts.Token, true))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary> Закрывает активное соединение </summary>
		private void EnsureCloseTransport()
		{
			if (this.currentTransport != null)
			{
				// A transport that no longer reports open is not closed again, but it is still
				// dropped.
				if (this.currentTransport.IsOpen)
				{
					log.Debug("Закрываем активный транспорт…");
					this.currentTransport.Close();
				}
			}

			this.currentTransport = null;
		}

		#endregion Хелперы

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
			// The finalizer leaves the children alone: they are managed objects and may already
			// have been finalized.
			if (!this.disposed && disposing)
			{
				//// Начать закрывать соединения стоит с более высокого уровня
				try
				{
					// The active transport is closed before the children are disposed. A failing
					// child dispose stops the loop and is only logged.
					this.Close();
				}
				catch (Exception error)
				{
					log.Debug($"Транспорт {this.ChannelIdent}: Исключение при закрытии активного транспорта.", error);
				}

				try
				{
					foreach (var transport in this.children)
					{
						transport.Dispose();
					}

					this.children.Clear();
				}
				catch (Exception error)
				{
					log.Debug($"Транспорт {this.ChannelIdent}: Исключение при финализации транспортов.", error);
				}
			}

			this.disposed = true;
		}

		/// <summary> Дестрактор </summary>
		~TransportCollaborator()
		{
			this.Dispose(false);
		}
	}
}
