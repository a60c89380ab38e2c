// Stand-in: a small working replacement of the cloud client library. It talks to the cloud at
// CloudUri (tcp://host:port) over TCP, one text line a request and one line its reply:
//   PROXY sn | WAIT sn | CLOSE sn | SEND sn hex | SET sn key value | GET sn key
// answered "OK [value]" or "ERR code" (a DevCloudClientErrors number). The cloud may push
// "DATA sn hex" at any time; it is raised as ProxyData.
namespace Telvanor.DevCloud.DevCloudClient
{
	using System;
	using System.Collections.Concurrent;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;

	public class DevCloudClient : IDevCloudClient
	{
		private readonly object requestLock = new object();

		private Connection connection;

		public event EventHandler<ProxyDataEventArgs> ProxyData;

		public event EventHandler<ErrorEventArgs> Error;

		/// <summary> Address of the cloud, such as tcp://127.0.0.1:7002 </summary>
		public string CloudUri { get; set; }

		/// <summary> Milliseconds to wait for the reply to a request </summary>
		public int CommandTimeout { get; set; } = 30000;

		public bool IsConnected()
		{
			var current = Volatile.Read(ref this.connection);
			return current != null && !current.Lost;
		}

		public bool Open(int timeout)
		{
			lock (this.requestLock)
			{
				if (this.IsConnected())
				{
					return true;
				}

				this.Close();
				var client = new TcpClient();
				try
				{
					var uri = new Uri(this.CloudUri);
					if (!client.ConnectAsync(uri.Host, uri.Port).Wait(timeout))
					{
						client.Dispose();
						return false;
					}
				}
				catch (Exception)
				{
					client.Dispose();
					return false;
				}

				var opened = new Connection(client);
				Volatile.Write(ref this.connection, opened);
				new Thread(() => this.Receive(opened)) { IsBackground = true, Name = "DevCloudClient" }.Start();
				return true;
			}
		}

		public void Close()
		{
			var current = Interlocked.Exchange(ref this.connection, null);
			if (current != null)
			{
				// Closing the socket ends the receiving thread; a close asked for here raises no Error.
				current.ClosedHere = true;
				current.Client.Dispose();
			}
		}

		public DevCloudClientErrors CreateProxy(string sn)
		{
			return this.Request($"PROXY {sn}", out _);
		}

		public DevCloudClientErrors CreateWaitProxy(string sn)
		{
			return this.Request($"WAIT {sn}", out _);
		}

		public DevCloudClientErrors CloseProxy(string sn)
		{
			return this.Request($"CLOSE {sn}", out _);
		}

		public DevCloudClientErrors SendData(string sn, byte[] data)
		{
			return this.Request($"SEND {sn} {Convert.ToHexString(data)}", out _);
		}

		public DevCloudClientErrors Set(string sn, string key, string data)
		{
			return this.Request($"SET {sn} {key} {data}", out _);
		}

		public DevCloudClientErrors TryGet(string sn, string key, out string data)
		{
			return this.Request($"GET {sn} {key}", out data);
		}

		public void Dispose()
		{
			this.Close();
		}

		private DevCloudClientErrors Request(string line, out string value)
		{
			value = null;
			lock (this.requestLock)
			{
				var current = Volatile.Read(ref this.connection);
				if (current == null || current.Lost)
				{
					return DevCloudClientErrors.NoConnectionToServer;
				}

				string reply;
				try
				{
					// A reply that came in after its request had timed out is dropped here.
					while (current.Replies.TryTake(out _))
					{
					}

					current.Writer.WriteLine(line);
					if (!current.Replies.TryTake(out reply, this.CommandTimeout))
					{
						return DevCloudClientErrors.NoConnectionToServer;
					}
				}
				catch (Exception)
				{
					return DevCloudClientErrors.NoConnectionToServer;
				}

				if (reply == "OK" || reply.StartsWith("OK ", StringComparison.Ordinal))
				{
					value = reply.Length > 3 ? reply.Substring(3) : null;
					return DevCloudClientErrors.Ok;
				}

				return reply.StartsWith("ERR ", StringComparison.Ordinal) && int.TryParse(reply.Substring(4), out var code)
					? (DevCloudClientErrors)code
					: DevCloudClientErrors.NoConnectionToServer;
			}
		}

		private void Receive(Connection current)
		{
			try
			{
				string line;
				while ((line = current.Reader.ReadLine()) != null)
				{
					var parts = line.Split(' ');
					if (parts.Length == 3 && parts[0] == "DATA")
					{
						this.ProxyData?.Invoke(this, new ProxyDataEventArgs(parts[1], Convert.FromHexString(parts[2])));
					}
					else
					{
						current.Replies.Add(line);
					}
				}
			}
			catch (Exception)
			{
				// The socket was closed or reset.
			}
			finally
			{
				current.Lost = true;
				current.Replies.CompleteAdding();
				if (!current.ClosedHere)
				{
					this.Error?.Invoke(this, new ErrorEventArgs(null, DevCloudClientErrors.NoConnectionToServer));
				}
			}
		}

		private sealed class Connection
		{
			public Connection(TcpClient client)
			{
				this.Client = client;
				var stream = client.GetStream();
				this.Reader = new StreamReader(stream, Encoding.UTF8);
				this.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
			}

			public TcpClient Client { get; }

			public StreamReader Reader { get; }

			public StreamWriter Writer { get; }

			public BlockingCollection<string> Replies { get; } = new BlockingCollection<string>();

			public volatile bool Lost;

			public volatile bool ClosedHere;
		}
	}
}
