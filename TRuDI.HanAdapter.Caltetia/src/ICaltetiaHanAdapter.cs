using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Caltetia
{
    /// <summary>
    /// The adapter for one version of the gateway's HAN service, which HanAdapterCaltetia hands
    /// on to after the login.
    /// </summary>
    public interface ICaltetiaHanAdapter
    {
        Task<(ConnectResult, AdapterError)> CommonConnect(CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task Logout(CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback);

        Task Disconnect();
    }
}
