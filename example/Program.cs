// Uses the three libraries the way the larger program does.
// Usage: Example <device-uri> <serial> <hex-frame> [file]
namespace Example
{
	using System;
	using System.IO;
	using System.Net;
	using System.Threading;
	using BaseAdapter.Exceptions;
	using BaseAdapterTransport.Core.Transport.Impl;
	using FwUtils;
	using HidUtils;

	public static class Program
	{
		public static int Main(string[] args)
		{
			// Only three or four arguments are accepted; any other count prints the usage and
			// returns 2 before anything is opened.
			if (args.Length < 3 || args.Length > 4)
			{
				Console.Error.WriteLine("usage: Example <device-uri> <serial> <hex-frame> [file]");
				return 2;
			}

			// A malformed address makes new Uri throw, and an odd-length or non-hex frame makes
			// Convert.FromHexString throw, so Main ends with an exception in those cases.
			var opened = Exchange(new Uri(args[0]), args[1], Convert.FromHexString(args[2]));

			var names = UsbAdapterUtils.Enum(false);
			Console.WriteLine(names.Count == 0 ? "HID devices: none attached" : "HID devices: " + string.Join("; ", names));

			if (args.Length == 4)
			{
				Download(args[3]);
			}

			// Only the exchange decides the exit code: 0 once the holder opened, even if the write
			// failed or no reply came, and 1 when opening failed.
			return opened ? 0 : 1;
		}

		/// <summary> Direct IP first, then the cloud; writes the frame and prints the reply </summary>
		private static bool Exchange(Uri deviceUri, string serial, byte[] frame)
		{
			var collaborator = new TransportCollaborator(new CancellationTokenSource());
			collaborator.AddTransport(new CloudProxy(serial));
			collaborator.AddTransport(new WebPort(deviceUri));
			// The using block disposes the holder on both the success return and the
			// OpenAdapterException return.
			using (var holder = new TransportHolder(collaborator))
			{
				try
				{
					holder.Open(CancellationToken.None);
				}
				catch (OpenAdapterException e)
				{
					Console.WriteLine(e.Message);
					foreach (var error in holder.OpenErrors)
					{
						// Parameters may be null, so an empty array stands in to keep string.Join
						// from throwing.
						Console.WriteLine($"  {error.FormatString}: {string.Join(", ", error.Parameters ?? Array.Empty<object>())}");
					}

					return false;
				}

				// Read runs only after Write returns true; otherwise reply stays null and "none"
				// is printed.
				var reply = holder.Write(frame) ? holder.Read() : null;
				Console.WriteLine($"{holder.ChannelIdent}: reply {(reply == null ? "none" : Convert.ToHexString(reply))}");
				return true;
			}
		}

		/// <summary> Reads the file through WebRequest into a RequestState sized to it </summary>
		private static void Download(string file)
		{
#pragma warning disable SYSLIB0014 // RequestState holds a WebRequest
			var request = WebRequest.Create(new Uri(Path.GetFullPath(file)));
#pragma warning restore SYSLIB0014
			using (var response = request.GetResponse())
			{
				var state = new RequestState((int)response.ContentLength, null)
				{
					Request = request,
					Response = response,
					StreamResponse = response.GetResponseStream(),
				};
				try
				{
					int length;
					// Each chunk lands in the state's own BufferRead and goes to CopyData with its
					// length; Read returning 0 at end of stream ends the loop.
					while ((length = state.StreamResponse.Read(state.BufferRead, 0, state.BufferRead.Length)) > 0)
					{
						state.CopyData(state.BufferRead, length);
					}
				}
				catch (ArgumentException)
				{
					// CopyData has recorded it in Error.
				}

				// Offset is printed even when an ArgumentException stopped the loop early.
				Console.WriteLine($"{file}: {state.Offset} bytes in the request state");
				if (state.Error.Length != 0)
				{
					Console.WriteLine("Error: " + state.Error);
				}
			}
		}
	}
}
