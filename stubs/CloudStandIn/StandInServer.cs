// Stand-in for the device cloud and the devices behind it; no real cloud server can be had here.
// On the cloud port it answers the line protocol of stubs/DevCloudClient for the serials it was
// given (any other is DeviceDisconnectedOrDidNotRegister), keeps SET values and the serials whose
// proxy is open (PROXY to CLOSE) in memory and answers each SEND by pushing the same frame back as
// DATA from that serial. On the device port it is a device for WebPort that sends back every
// frame it gets. Both listen on 127.0.0.1.
namespace CloudStandIn
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading.Tasks;
	using Telvanor.DevCloud.DevCloudClient;

	public sealed class StandInServer : IDisposable
	{
		private readonly HashSet<string> serials;

		private readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

		private readonly ConcurrentDictionary<string, bool> proxies = new ConcurrentDictionary<string, bool>();

		private readonly ConcurrentDictionary<TcpClient, bool> clients = new ConcurrentDictionary<TcpClient, bool>();

		private TcpListener cloudListener;

		private TcpListener deviceListener;

		public StandInServer(IEnumerable<string> serials)
		{
			this.serials = new HashSet<string>(serials, StringComparer.Ordinal);
		}

		public int CloudPort => ((IPEndPoint)this.cloudListener.LocalEndpoint).Port;

		public int DevicePort => ((IPEndPoint)this.deviceListener.LocalEndpoint).Port;

		/// <summary> Whether a proxy for the serial has been created and not closed </summary>
		public bool HasProxy(string sn) => this.proxies.ContainsKey(sn);

		/// <summary> Starts both listeners; port 0 takes a free port </summary>
		public void Start(int cloudPort, int devicePort)
		{
			this.cloudListener = new TcpListener(IPAddress.Loopback, cloudPort);
			this.deviceListener = new TcpListener(IPAddress.Loopback, devicePort);
			this.cloudListener.Start();
			this.deviceListener.Start();
			_ = this.AcceptAsync(this.cloudListener, this.ServeCloudClientAsync);
			_ = this.AcceptAsync(this.deviceListener, EchoAsync);
		}

		/// <summary> Stops listening and drops every connection </summary>
		public void Dispose()
		{
			this.cloudListener?.Stop();
			this.deviceListener?.Stop();
			foreach (var client in this.clients.Keys)
			{
				client.Dispose();
			}
		}

		private async Task AcceptAsync(TcpListener listener, Func<NetworkStream, Task> serve)
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await listener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					return;
				}

				this.clients[client] = true;
				_ = Task.Run(async () =>
				{
					try
					{
						await serve(client.GetStream());
					}
					catch (Exception)
					{
						// The peer or Dispose dropped the connection.
					}
					finally
					{
						this.clients.TryRemove(client, out _);
						client.Dispose();
					}
				});
			}
		}

		private static async Task EchoAsync(NetworkStream stream)
		{
			var buffer = new byte[4096];
			int length;
			while ((length = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
			{
				await stream.WriteAsync(buffer, 0, length);
			}
		}

		private async Task ServeCloudClientAsync(NetworkStream stream)
		{
			var reader = new StreamReader(stream, Encoding.UTF8);
			var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
			string line;
			while ((line = await reader.ReadLineAsync()) != null)
			{
				await writer.WriteLineAsync(this.Answer(line, out var push));
				if (push != null)
				{
					await writer.WriteLineAsync(push);
				}
			}
		}

		private string Answer(string line, out string push)
		{
			push = null;
			var parts = line.Split(' ', 4);
			if (parts.Length < 2 || !this.serials.Contains(parts[1]))
			{
				return $"ERR {(int)DevCloudClientErrors.DeviceDisconnectedOrDidNotRegister}";
			}

			var sn = parts[1];
			switch (parts[0])
			{
				case "PROXY":
				case "WAIT":
					this.proxies[sn] = true;
					return "OK";
				case "CLOSE":
					this.proxies.TryRemove(sn, out _);
					return "OK";
				case "SEND" when parts.Length == 3:
					push = $"DATA {sn} {parts[2]}";
					return "OK";
				case "SET" when parts.Length >= 3:
					this.values[sn + " " + parts[2]] = parts.Length == 4 ? parts[3] : string.Empty;
					return "OK";
				case "GET" when parts.Length == 3:
					return this.values.TryGetValue(sn + " " + parts[2], out var value) ? "OK " + value : "OK";
				default:
					return $"ERR {(int)DevCloudClientErrors.NoConnectionToServer}";
			}
		}
	}
}
