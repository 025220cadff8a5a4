// Stand-in for a smart meter gateway (a device), not a gateway: starts it for one vendor.
// Usage: SmgwStandIn --vendor <Synonix|MibeLor|Renvavio|PrireVik|Caltetia|EvteLix> --port N [--variant V]
using System;
using System.Threading.Tasks;

namespace SmgwStandIn
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string Option(string name)
            {
                var index = Array.IndexOf(args, name);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
            }

            var vendor = Option("--vendor");
            if (vendor == null || !int.TryParse(Option("--port") ?? "8443", out var port))
            {
                Console.Error.WriteLine("usage: SmgwStandIn --vendor <Synonix|MibeLor|Renvavio|PrireVik|Caltetia|EvteLix> --port N [--variant V]");
                return 2;
            }

            await using var standIn = await GatewayStandIn.StartAsync(vendor, port, Option("--variant"));
            Console.WriteLine($"Gateway stand-in for {vendor} on https://127.0.0.1:{standIn.Port}, device id {standIn.Data.GatewayId}");
            await standIn.WaitForShutdownAsync();
            return 0;
        }
    }
}
