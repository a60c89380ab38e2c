// Stand-in for the device cloud and the devices behind it: see StandInServer.cs.
// Usage: CloudStandIn <cloud-port> <device-port> <serial>...
namespace CloudStandIn
{
	using System;
	using System.Linq;
	using System.Threading;

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3 || !int.TryParse(args[0], out var cloudPort) || !int.TryParse(args[1], out var devicePort))
			{
				Console.Error.WriteLine("usage: CloudStandIn <cloud-port> <device-port> <serial>...");
				return 2;
			}

			using (var server = new StandInServer(args.Skip(2)))
			{
				server.Start(cloudPort, devicePort);
				Console.WriteLine($"cloud on tcp://127.0.0.1:{server.CloudPort}, device on tcp://127.0.0.1:{server.DevicePort}, serials: {string.Join(" ", args.Skip(2))}");
				Thread.Sleep(Timeout.Infinite);
			}

			return 0;
		}
	}
}
