/*
 * Declares the calls the program makes on the adapter for one gateway. The connect and load calls
 * return a tuple of a result and an AdapterError. Program connects, with user and password or with
 * PKCS#12 data, and then loads the contracts. ApplicationState later calls LoadData with an
 * AdapterContext built from one of those contracts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// What the program calls on the adapter for one gateway maker.
    /// </summary>
    public interface IHanAdapter
    {
        Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, string user, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback);

        /// <summary>
        /// Works like the other Connect but logs in with PKCS#12 data and its password. Program
        /// picks this overload when Gateway:Pkcs12File is set.
        /// </summary>
        Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(IReadOnlyList<ContractInfo> contracts, AdapterError error)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(XDocument doc, AdapterError error)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(XDocument doc, AdapterError error)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task Disconnect();

        /// <summary>The view component that shows the gateway's picture.</summary>
        Type SmgwImageViewComponent { get; }

        /// <summary>The view component for maker-specific settings, or null.</summary>
        Type ManufacturerParametersViewComponent { get; }
    }
}
