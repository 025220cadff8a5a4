using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SmgwStandIn;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.Tests
{
    /// <summary>
    /// Drives an adapter as the program does, against the gateway stand-in started in-process.
    /// </summary>
    public static class Gateway
    {
        /// <summary>The progress callback; the tests don't look at the reports.</summary>
        public static void OnProgress(ProgressInfo info)
        {
        }

        /// <summary>Starts the stand-in, connects a new adapter with user and password and loads its contracts.</summary>
        public static async Task<(GatewayStandIn, T, IReadOnlyList<ContractInfo>)> ConnectedAsync<T>(string vendor, string variant = null) where T : IHanAdapter, new()
        {
            var standIn = await GatewayStandIn.StartAsync(vendor, 0, variant);
            var adapter = new T();
            await ConnectAsync(adapter, standIn);
            var (contracts, _) = await adapter.LoadAvailableContracts(CancellationToken.None, OnProgress);
            return (standIn, adapter, contracts);
        }

        public static IPEndPoint EndPoint(GatewayStandIn standIn) => new IPEndPoint(IPAddress.Loopback, standIn.Port);

        public static Task<(ConnectResult result, AdapterError error)> ConnectAsync(IHanAdapter adapter, GatewayStandIn standIn, string password = null)
        {
            return adapter.Connect(standIn.Data.GatewayId, EndPoint(standIn), standIn.Data.User, password ?? standIn.Data.Password,
                new Dictionary<string, string>(), TimeSpan.FromSeconds(30), CancellationToken.None, OnProgress);
        }

        public static Task<(ConnectResult result, AdapterError error)> ConnectWithCertificateAsync(IHanAdapter adapter, GatewayStandIn standIn, string deviceId = null)
        {
            return adapter.Connect(deviceId ?? standIn.Data.GatewayId, EndPoint(standIn), File.ReadAllBytes(GatewayStandIn.ConsumerCertificatePath),
                standIn.Data.CertificatePassword, new Dictionary<string, string>(), TimeSpan.FromSeconds(30), CancellationToken.None, OnProgress);
        }
    }
}
