/*
 * Carries byte packets between the program and one device through a cloud client, keyed by the
 * device's normalized serial number. Open builds a fresh client, retries its connection to the
 * cloud, then retries creating a proxy for the serial and subscribes to the client's data and
 * error events. Data events for this serial are queued under a lock, and Read takes from that
 * queue, waiting on either new data or the hasErrors event. The OpenCaused setter keeps hasErrors
 * signalled whenever the session is not established, so Close, a client error or a failed send
 * wakes a waiting reader. Any failed read, write or client error closes the session, and Open must
 * run again before further traffic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Telvanor.Configuration;
using Telvanor.DevCloud.DevCloudClient;
using Core;
using Core.Common;
using Core.SApi;
using JetBrains.Annotations;
using Localization.Attributes;
using log4net;

namespace BaseAdapterTransport.Core.Transport.Impl
{
	public class CloudProxy
		: ITransportChannel, IDisposable
	{
		public const string ID = "TelvanorDevCloud";

		/// <summary>
		/// Wait used by TryDequeue when no timeout is passed; Read(0) takes this path, so a zero
		/// timeout waits up to 30000 ms rather than returning at once.
		/// </summary>
		public const int DefaultNetTimeout = 30000;

		/// <summary>
		/// Lower bound for positive timeouts in TryDequeue: Read(1000) is raised to a 5000 ms wait,
		/// while 0 and negatives are not changed.
		/// </summary>
		public const int MinNetTimeout = 5000;

		[NotNull]
		private static ISystemConfiguration Configuration
		{
			// Supplies TelvanorDevCloudAddress, used both as the client's cloud URI and, parsed as
			// a Uri, for the host name in the unavailable-cloud error.
			get { return Telvanor.Configuration.Configuration.Instance.SystemConfiguration; }
		}

		/// <summary>
		/// Packets received for this device, oldest first; every access holds
		/// incomeHasAnythingSyncObj, and incomeHasAnything is kept set while the queue is
		/// non-empty.
		/// </summary>
		private readonly Queue<byte[]> income = new Queue<byte[]>();

		private readonly object incomeHasAnythingSyncObj = new object();

		/// <summary>
		/// Collects the reasons a failed Open returned false; Close clears it, and Open calls Close
		/// before trying again, so only the latest attempt's entries remain.
		/// </summary>
		public ICollection<ErrorDescription> OpenErrors { get; } = new List<ErrorDescription>();

		/// <summary>
		/// These stopwatches only run while debug logging is on and only feed log messages.
		/// </summary>
		private readonly Stopwatch proxyLifetime = new Stopwatch();
		private readonly Stopwatch sinceWriteStart = new Stopwatch();
		private readonly Stopwatch sinceWriteEnd = new Stopwatch();

		/// <summary>
		/// Stored by Open and checked by Read, Write and both retry loops, which throw
		/// OperationCanceledException once it is cancelled.
		/// </summary>
		private CancellationToken shutdownToken = CancellationToken.None;

		/// <summary>
		/// Normalizes the serial by removing spaces and hyphens and upper-casing it, so "ab-12 cd"
		/// becomes "AB12CD"; the second check rejects input such as "- -" that is empty only after
		/// this step.
		/// </summary>
		public CloudProxy([NotNull] string idSn)
		{
			if (string.IsNullOrWhiteSpace(idSn))
			{
				throw new ArgumentException("Device serial number must not be null or empty", nameof(idSn));
			}

			this.sn = idSn.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();

			if (string.IsNullOrWhiteSpace(this.sn))
			{
				throw new ArgumentException("Device serial number must not be null or empty", nameof(idSn));
			}

			// Events are matched against this value with an ordinal comparison, so they must carry
			// the serial in the same normalized form.
			this.idSn = this.sn;
			this.incomeHasAnything = new ManualResetEventSlim(false);
			this.hasErrors = new ManualResetEventSlim(false);
		}

		/// <summary>
		/// Wait(0) only probes hasErrors without blocking; the disposed test comes first so the
		/// later checks never reach a disposed object.
		/// </summary>
		public bool IsOpen
		{
			get
			{
				return !this.disposed
					   && !this.hasErrors.Wait(0)
					   && this.OpenCaused
					   && this.IsConnected();
			}
		}

		public event EventHandler Opened;

		public string ChannelIdent
		{
			// Built on first use, for example "TelvanorDevCloud: AB12CD" for the serial above.
			get { return this.channelIdent ?? (this.channelIdent = ID + ": " + this.idSn); }
		}

		/// <summary>
		/// Fast mode means fewer attempts and shorter timeouts; it applies to the command timeout
		/// and the cloud connection loop, while CreateProxy always asks for the normal set.
		/// </summary>
		private static IConnectionParameters GetConnectionParameters(bool fastMode)
		{
			return fastMode ? new FastParameters() : new Parameters();
		}

		/// <summary>
		/// All durations are in milliseconds; the attempt counts bound the retry loops in Open and
		/// CreateProxy.
		/// </summary>
		private interface IConnectionParameters
		{
			int MaxAttempts { get; }

			int MaxAttemptsIfCloudOffline { get; }

			int MaxAttemptsIfClientOffline { get; }

			int OpenProxyAttemptsTimeout { get; }

			int CommandTimeout { get; }

			int NextAttemptDelay { get; }
		}

		private class Parameters
			: IConnectionParameters
		{
			public int MaxAttempts
			{
				get { return 2; }
			}

			public int MaxAttemptsIfCloudOffline
			{
				get { return 5; }
			}

			public int MaxAttemptsIfClientOffline
			{
				get { return 5; }
			}

			public int OpenProxyAttemptsTimeout
			{
				get { return openProxyAttemptsTimeout; }
			}

			public int CommandTimeout
			{
				get { return commandTimeout; }
			}

			public int NextAttemptDelay
			{
				get { return nextAttemptDelay; }
			}

			///<summary>
			/// Таймаут ожидания ответа сервера прокси на TCP пакет: 20 cекунд.
			///</summary>
			private const int openProxyAttemptsTimeout = 20000;

			private const int commandTimeout = 18000;
			private const int nextAttemptDelay = 1000;
		}

		private class FastParameters
			: IConnectionParameters
		{
			public int MaxAttempts
			{
				get { return 1; }
			}

			public int MaxAttemptsIfCloudOffline
			{
				get { return 3; }
			}

			public int MaxAttemptsIfClientOffline
			{
				get { return 3; }
			}

			public int OpenProxyAttemptsTimeout
			{
				get { return openProxyAttemptsTimeout; }
			}

			public int CommandTimeout
			{
				get { return commandTimeout; }
			}

			public int NextAttemptDelay
			{
				get { return nextAttemptDelay; }
			}

			///<summary>
			/// Таймаут ожидания ответа сервера прокси на TCP пакет: 7 cекунд.
			///</summary>
			private const int openProxyAttemptsTimeout = 7000;

			private const int commandTimeout = 5000;
			private const int nextAttemptDelay = 500;
		}

		/// <summary>
		/// The setter mirrors the flag into hasErrors, resetting it on true and setting it on
		/// false, which is what ends a WaitAny in TryDequeue when the session closes; an event
		/// already disposed by a concurrent Dispose is ignored.
		/// </summary>
		private bool OpenCaused
		{
			get { return this.openCaused; }
			set
			{
				this.openCaused = value;
				try
				{
					if (!this.disposed)
					{
						if (value)
						{
							this.hasErrors.Reset();
						}
						else
						{
							this.hasErrors.Set();
						}
					}
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}

		/// <summary>
		/// Returns true at once if already open; otherwise every failure path adds to OpenErrors
		/// and returns false, and only cancellation escapes as an exception.
		/// </summary>
		public bool Open([NotNull] CancellationToken cancel, bool fastOpen = false)
		{
			EnsureThatNotDisposed();
			this.shutdownToken = cancel;
			try
			{
				if (this.IsOpen)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug(this.ChannelIdent + ": Соединение с облаком уже установлено.");
					}
					return true;
				}
				if (log.IsDebugEnabled)
				{
					log.Debug(this.ChannelIdent + ": Соединяемся с облаком…");
				}

				// Drops any previous client and its subscriptions before a new one is created.
				Close();

				try
				{
					// A failure here is only logged; the field stays null after the Close above,
					// so the null check below reports an internal error.
					this.devCloudClient = new DevCloudClient
										  {
											  CloudUri = CloudProxy.Configuration.TelvanorDevCloudAddress,
											  CommandTimeout = GetConnectionParameters(fastOpen).CommandTimeout,
										  };
				}
				catch (Exception e)
				{
					log.Error(this.ChannelIdent + ": Ошибка при инициализации CloudClient.", e);
				}

				var cloudClient = SafeGetClient();
				if (cloudClient == null)
				{
					OpenErrors.Add(
						new ErrorDescription
						{
							FormatString = CloudClientErrors.InternalError
												 .GetEnumAttribute<DescriptionLocAttribute>()
												 .Key
						});
					return false;
				}

				var sw = Stopwatch.StartNew();
				var attempts = 0;
				bool opened;
				// Keeps hasErrors signalled, and so IsOpen false, while the connection is being
				// set up.
				this.OpenCaused = false;
				IConnectionParameters parameters = GetConnectionParameters(fastOpen);
				// Each pass tries IsConnected then Open(60000) and stops on success or once 20000
				// ms (7000 in fast mode) have elapsed; otherwise the count rises and, with normal
				// settings, the loop breaks after the sixth failed try, sleeping 1000 ms between
				// tries.
				while (!((opened = cloudClient.IsConnected() || cloudClient.Open(60000))
						 || sw.ElapsedMilliseconds >= parameters.OpenProxyAttemptsTimeout))
				{
					attempts++;
					shutdownToken.ThrowIfCancellationRequested();
					if (attempts > parameters.MaxAttemptsIfCloudOffline)
					{
						break;
					}
					// Перед следующей попыткой подождём.
					Thread.Sleep(parameters.NextAttemptDelay);
				}
				sw.Stop();

				if (!opened)
				{
					if (log.IsWarnEnabled)
					{
						log.Warn(
							String.Format(
								"{0}: Не удалось соединиться с облаком за {1} мс за {2} попыток",
								this.ChannelIdent,
								sw.ElapsedMilliseconds,
								attempts));
					}
					// A malformed address makes this constructor throw, and the general catch
					// below then reports the serial-number error instead.
					Uri serverAddress = new Uri(CloudProxy.Configuration.TelvanorDevCloudAddress);
					OpenErrors.Add(new ErrorDescription
								   	{
								   		FormatString = "@+OpenAdapter.Cloud.Unavailable",
								   		Parameters = new object[]
								   		             	{
								   		             		serverAddress.Host,
														}
								   	});
					return false;
				}
				shutdownToken.ThrowIfCancellationRequested();

				// The Close here clears the entry CreateProxy added, so the caller sees the one
				// added just after it.
				if (!CreateProxy())
				{
					Close();
					OpenErrors.Add(
						new ErrorDescription
						{
							FormatString = "@+OpenAdapter.Cloud.InvalidSerialNumber",
							Parameters = new object[]{ this.sn, }
						});
					return false;
				}

				// Handlers are attached only after the proxy exists, and setting OpenCaused last
				// resets hasErrors, which makes IsOpen true.
				this.devCloudClient.ProxyData += OnProxyData;
				this.devCloudClient.Error += OnError;
				this.OpenCaused = true;
				if (log.IsDebugEnabled)
				{
					log.Debug(this.ChannelIdent + ": Соединение с устройством в облаке успешно установлено.");
				}
				return true;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				log.Error(this.ChannelIdent + ": Исключение при установке соединения.", ex);
				OpenErrors.Add(
					new ErrorDescription
					{
						FormatString = "@+OpenAdapter.Cloud.InvalidSerialNumber",
						Parameters = new object[]{ this.sn, }
					});
				return false;
			}
		}

		/// <summary>
		/// Interlocked.Exchange gives the client to a single caller, so a repeated or concurrent
		/// Close only clears OpenErrors and returns.
		/// </summary>
		public void Close()
		{
			if (this.disposed)
			{
				return;
			}
			this.OpenErrors.Clear();
			IDevCloudClient client = Interlocked.Exchange(ref this.devCloudClient, null);
			if (client == null)
			{
				return;
			}
			try
			{
				client.ProxyData -= OnProxyData;
				client.Error -= OnError;
				// Read the flag before clearing it so CloseProxy runs only when the proxy was
				// created. Clearing it signals hasErrors and wakes any waiting reader. The field is
				// already null here, so CloseProxy gets the client taken above.
				var proxyWasCreated = OpenCaused;
				OpenCaused = false;
				if (proxyWasCreated)
				{
					CloseProxy(client);
				}
				try
				{
					// Shutdown errors from the client are only logged, so the client is still
					// disposed afterwards.
					if (client.IsConnected())
					{
						client.Close();
					}
				}
				catch (ObjectDisposedException)
				{
					log.Info("CloudClient уже был финализирован до вызова " + nameof(Close) + "().");
				}
				catch (Exception e)
				{
					log.Info("CloudClient: исключение при закрытии соединения.", e);
				}

				client.SafeSafeDispose();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Returns null when the session is not open, on timeout or on error, and each such miss
		/// closes the session, so later reads keep returning null until Open succeeds again.
		/// </summary>
		public byte[] Read(int timeout = 0)
		{
			EnsureThatNotDisposed();
			this.shutdownToken.ThrowIfCancellationRequested();
			if (!IsOpen)
			{
				Close();
				return null;
			}
			var dbgEnabled = log.IsDebugEnabled;
			byte[] bytes;
			bool dataReceived = timeout == 0
									? TryDequeue(out bytes)
									: TryDequeue(out bytes, timeout);
			if (dbgEnabled)
			{
				// Stopped here so the timeout message reports the time since the last write began
				// and since it finished.
				sinceWriteStart.Stop();
				sinceWriteEnd.Stop();
			}
			if (dataReceived)
			{
				return bytes;
			}

			Close();
			if (dbgEnabled)
			{
				log.Debug(string.Format("{0}: Не получен ответ от устройства за {1}/{2}мс.",
										ChannelIdent,
										sinceWriteStart.ElapsedMilliseconds,
										sinceWriteEnd.ElapsedMilliseconds));
			}
			return null;
		}

		/// <summary>
		/// Returns false without sending when the session is not open; a result other than Ok also
		/// closes it.
		/// </summary>
		public bool Write(byte[] buffer, int timeout = 0)
		{
			EnsureThatNotDisposed();
			this.shutdownToken.ThrowIfCancellationRequested();
			if (!IsOpen)
			{
				Close();
				return false;
			}
			var dbgEnabled = log.IsDebugEnabled;

			if (dbgEnabled)
			{
				// Restarted around the send so that Read can log both intervals if no answer
				// arrives.
				sinceWriteStart.Restart();
			}
			var sendDataResult = SendData(buffer);
			if (dbgEnabled )
			{
				sinceWriteEnd.Restart();
			}

			// Обработка отказа отправки данных.
			if (sendDataResult != DevCloudClientErrors.Ok)
			{
				if (dbgEnabled)
				{
					log.Debug($"{ChannelIdent}: Не удалось отправить данные tm: {proxyLifetime.Elapsed:hh\\:mm\\:ss}, {sendDataResult}");
				}
				// Any result other than Ok counts as a failed send and ends the session.
				Close();
			}
			return sendDataResult == DevCloudClientErrors.Ok;
		}

		/// <summary>
		/// Closing sets hasErrors through OpenCaused, which wakes a reader blocked in TryDequeue.
		/// </summary>
		public void CancelIo()
		{
			this.Close();
		}

		public async Task<byte[]> ReadAsync(CancellationToken token)
		{
			// Read runs synchronously on the caller's thread, with its default wait, before the
			// completed task is returned.
			return await Task.FromResult(Read());
		}

		public async Task<bool> WriteAsync(byte[] buffer, CancellationToken token)
		{
			return await Task.FromResult(Write(buffer));
		}

		/// <summary>
		/// Empty payloads and data for another serial are dropped; the event is set only when the
		/// queue goes from empty to one item, since it stays set until a dequeue empties the queue.
		/// </summary>
		private void OnProxyData([NotNull] object sender, [NotNull] ProxyDataEventArgs proxyDataEventArgs)
		{
			if (proxyDataEventArgs.Data == null || proxyDataEventArgs.Data.Length == 0)
			{
				return;
			}
			if (!string.Equals(this.idSn, proxyDataEventArgs.IdSn, StringComparison.Ordinal))
			{
				return;
			}

			lock (incomeHasAnythingSyncObj)
			{
				income.Enqueue(proxyDataEventArgs.Data);

				if (income.Count == 1)
				{
					incomeHasAnything.Set();
				}
			}
		}

		/// <summary>
		/// The client's error code is converted to CloudClientErrors and handled by DoError, which
		/// does the closing.
		/// </summary>
		private void OnError(object sender, ErrorEventArgs e)
		{
			if (e == null)
			{
				return;
			}
			if (log.IsDebugEnabled)
			{
				log.Debug($"{this.channelIdent}: Принято оповещение об ошибке соединения для {ID}: {e.IdSn}: {e.ClientError}.");
			}
			var clientError = CloudClientErrorsConverter.ToCloudClientError(e.ClientError);
			DoError(e.IdSn, clientError);

			// В DoError произойдёт закрытие устройства, что и нужно.
		}

		// Closes proxy connection when any client error occurred.
		private void DoError(string eIdSn, CloudClientErrors clientError)
		{
			// Once disposed, notices are ignored, which avoids calling Close on released events.
			if (this.disposed)
			{
				return;
			}

			// A Closed notice ends the session whatever serial it names; every other code only
			// counts for this device's serial.
			if (clientError == CloudClientErrors.Closed)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug(this.ChannelIdent + ": Закрытие соединения внутри клиентской библиотеки (ошибка, сокет и др.).");
				}
				Close();
				return;
			}

			if (!string.Equals(this.idSn, eIdSn, StringComparison.Ordinal))
			{
				return;
			}

			// Every value other than Ok closes the session; an exception from Close is logged and
			// rethrown to the code that raised the event.
			try
			{
				switch (clientError)
				{
					case CloudClientErrors.ClientOffline:
						this.Close();
						break;
					case CloudClientErrors.SendProxyDataError:
						this.Close();
						break;
					case CloudClientErrors.Ok:
						return;
					default:
						this.Close();
						break;
				}
			}
			catch (Exception e)
			{
				if (log.IsDebugEnabled)
				{ 
					log.Debug($"{ChannelIdent}: Обработчик сообщений об ошибках от облака.", e);
				}
				throw;
			}
		}

		private bool CreateProxy()
		{
			EnsureThatNotDisposed();
			// Drops packets left from an earlier session so a new one starts with an empty queue.
			ClearIncome();
			if (log.IsDebugEnabled)
			{
				log.Debug(this.ChannelIdent + ": Соединяемся с устройством в облачном хранилище…");
			}

			var cloudClient = SafeGetClient();
			if (cloudClient == null)
			{
				return false;
			}

			DevCloudClientErrors error;
			var sw = Stopwatch.StartNew();
			var attempts = 0;
			var clientOfflineAttempts = 0;
			IConnectionParameters parameters =  GetConnectionParameters(false);
			// With the normal settings: the first failure sets attempts to 1 and sleeps 1000 ms,
			// the second to 2, and the third to 3, which exceeds MaxAttempts and breaks, so at
			// most three CreateProxy calls are made within the 20000 ms limit.
			while ((error = cloudClient.CreateProxy(this.sn)) != DevCloudClientErrors.Ok
				   && sw.ElapsedMilliseconds < parameters.OpenProxyAttemptsTimeout)
			{
				attempts++;
				if (attempts > parameters.MaxAttempts)
				{
					break;
				}
				shutdownToken.ThrowIfCancellationRequested();

				if (error == DevCloudClientErrors.DeviceDisconnectedOrDidNotRegister)
				{
					clientOfflineAttempts++;
				}
				if (clientOfflineAttempts > parameters.MaxAttemptsIfClientOffline)
				{
					break;
				}

				Thread.Sleep(parameters.NextAttemptDelay);
			}

			if (error != DevCloudClientErrors.Ok)
			{
				if (log.IsWarnEnabled)
				{
					log.Warn($"{ChannelIdent}: Устройство не найдено в облачном хранилище: {error}");
				}
				OpenErrors.Add(
					new ErrorDescription
					{
						FormatString = "@+OpenAdapter.Cloud.InvalidSerialNumber",
						Parameters = new object[] {sn}
					});
				return false;
			}
			if (log.IsDebugEnabled)
			{
				this.proxyLifetime.Restart();
			}

			return true;
		}

		private void CloseProxy(IDevCloudClient client)
		{
			// Dispose calls Close before it sets disposed, so this still runs during disposal.
			if (this.disposed)
			{
				return;
			}
			if (log.IsDebugEnabled)
			{
				this.proxyLifetime.Stop();
			}
			if (log.IsDebugEnabled)
			{
				log.Debug($"{ChannelIdent}: Закрытие соединения. Время жизни соединения: {this.proxyLifetime.Elapsed:hh\\:mm\\:ss}");
			}
			client.CloseProxy(this.sn);
		}

		/// <summary>
		/// The event is reset together with the clear so a later wait does not wake on an empty
		/// queue.
		/// </summary>
		private void ClearIncome()
		{
			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					income.Clear();
					incomeHasAnything.Reset();
				}
			}
		}

		/// <summary>
		/// Takes a queued packet at once if there is one; otherwise waits for data or an error and
		/// then takes the packet under the lock again.
		/// </summary>
		private bool TryDequeue(out byte[] data, int timeout = DefaultNetTimeout)
		{
			if (timeout > 0
				&& timeout < MinNetTimeout)
			{
				timeout = MinNetTimeout;
			}

			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					data = income.Dequeue();
					if (income.Count == 0)
					{
						incomeHasAnything.Reset();
					}
					return true;
				}
			}

			if (!IsOpen)
			{
				data = null;
				if (log.IsDebugEnabled)
				{
					log.Debug(ChannelIdent + ": При ожидании ответа соединение закрыто другой стороной.");
				}
				return false;
			}
			if (this.disposed)
			{
				data = null;
				return false;
			}

			// A timeout of -1 is Timeout.Infinite, so that value waits until data or an error
			// arrives.
			var waitHandleSignaledIndex = WaitHandle.WaitAny(new[]
			{
				this.hasErrors.WaitHandle,
				this.incomeHasAnything.WaitHandle
			}, timeout);
			// WaitAny returns the lowest signalled index, so an error (index 0) wins over pending
			// data when both are set.
			if (waitHandleSignaledIndex == 0 || waitHandleSignaledIndex == WaitHandle.WaitTimeout)
			{
				// hasErrors || Timeout
				if (waitHandleSignaledIndex == 0)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug(ChannelIdent + ": При ожидании ответа соединение закрыто другой стороной.");
					}
				}
				else if (log.IsDebugEnabled)
				{
					log.Debug(ChannelIdent + $": Истекло время ожидания ответа от устройства {timeout} мс.");
				}
				data = null;
				return false;
			}
				
			// The lock is taken again because another reader may have emptied the queue between
			// the signal and this point, in which case false is returned.
			lock (incomeHasAnythingSyncObj)
			{
				if (income.Count != 0)
				{
					data = income.Dequeue();
					if (income.Count == 0)
					{
						incomeHasAnything.Reset();
					}
					return true;
				}
			}

			data = null;
			return false;
		}

		private void EnsureThatNotDisposed()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(nameof(CloudProxy), "CloudProxy для " + this.idSn + " уже уничтожен.");
			}
		}

		[CanBeNull]
		private IDevCloudClient SafeGetClient()
		{
			EnsureThatNotDisposed();
			return this.devCloudClient;
		}

		/// <summary>
		/// Requires both that Open finished creating the proxy and that the client still reports a
		/// connection.
		/// </summary>
		private bool IsConnected()
		{
			EnsureThatNotDisposed();
			if (!this.OpenCaused)
			{
				return false;
			}
			var cloudClient = SafeGetClient();
			return cloudClient != null && cloudClient.IsConnected();
		}

		/// <summary>
		/// Set and TryGet need only a client instance, not an open proxy, and report
		/// NoConnectionToServer when none exists.
		/// </summary>
		public DevCloudClientErrors Set(string serialNumber, string key, string data)
		{
			EnsureThatNotDisposed();
			var cloudClient = this.SafeGetClient();
			if (cloudClient == null)
			{
				return DevCloudClientErrors.NoConnectionToServer;
			}
			return cloudClient.Set(serialNumber, key, data);
		}

		public DevCloudClientErrors TryGet(string serialNumber, string key, out string data)
		{
			EnsureThatNotDisposed();
			var cloudClient = this.SafeGetClient();
			if (cloudClient == null)
			{
				data = null;
				return DevCloudClientErrors.NoConnectionToServer;
			}
			return cloudClient.TryGet(serialNumber, key, out data);
		}

		public DevCloudClientErrors CreateWaitProxy()
		{
			EnsureThatNotDisposed();
			var cloudClient = SafeGetClient();
			return cloudClient?.CreateWaitProxy(this.sn) ?? DevCloudClientErrors.NoConnectionToServer;
		}

		/// <summary>
		/// Unlike Write, this sends without checking IsOpen and without closing on failure.
		/// </summary>
		public DevCloudClientErrors SendData(byte[] data)
		{
			EnsureThatNotDisposed();
			var cloudClient = SafeGetClient();
			return cloudClient?.SendData(this.sn, data) ?? DevCloudClientErrors.NoConnectionToServer;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Close runs first, while disposed is still false, so the proxy is closed; the two events
		/// are then released, each step logging its own failure so the rest still run.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (log.IsDebugEnabled)
				{
					log.Debug($"{ChannelIdent}: Финализация соединения.");
				}

				try
				{
					this.Close();
				}
				catch (Exception e)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии соединения с облаком.", e);
					}
				}

				try
				{
					lock (this.incomeHasAnythingSyncObj)
					{
						this.incomeHasAnything.SafeSafeDispose();
						this.income.Clear();
					}
				}
				catch (Exception e)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии соединения с облаком.", e);
					}
				}

				try
				{
					this.hasErrors.SafeDispose();
				}
				catch (Exception e)
				{
					if (log.IsDebugEnabled)
					{
						log.Debug($"{ChannelIdent}: Ошибка при закрытии соединения с облаком.", e);
					}
				}
			}
			// Set outside the check, so a second call changes nothing.
			this.disposed = true;
		}

		~CloudProxy()
		{
			Dispose(false);
		}

		private static readonly ILog log = LogManager.GetLogger(typeof (CloudProxy));
		/// <summary>
		/// Swapped to null by Close with Interlocked.Exchange, so readers take a local copy through
		/// SafeGetClient before use.
		/// </summary>
		private volatile IDevCloudClient devCloudClient;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly string sn;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private volatile bool openCaused;

		private readonly string idSn;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string channelIdent;

		/// <summary>
		/// Флаг, поднятый в случае наличия массивов данных в очереди соединения.
		/// </summary>
		private readonly ManualResetEventSlim incomeHasAnything;

		/// <summary>
		/// Created unsignalled, so before the first Open it is OpenCaused, not this event, that
		/// keeps IsOpen false.
		/// </summary>
		private readonly ManualResetEventSlim hasErrors;

		private volatile bool disposed;
	}
}
