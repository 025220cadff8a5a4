using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.Backend.Application
{
    /// <summary>
    /// The connected adapter, its contracts and the running readout.
    /// </summary>
    public class ApplicationState
    {
        public IHanAdapter Adapter { get; set; }

        public string DeviceId { get; set; }

        /// <summary>One entry per contract; a TAF-6 contract goes with the contract of the same tariff name.</summary>
        public List<ContractEntry> Contracts { get; private set; } = new List<ContractEntry>();

        /// <summary>The readout's latest progress, null before the first readout.</summary>
        public ProgressInfo Progress { get; private set; }

        public bool ReadoutRunning { get; private set; }

        public XDocument ReadoutResult { get; private set; }

        public AdapterError ReadoutError { get; private set; }

        public void SetContracts(IReadOnlyList<ContractInfo> contracts)
        {
            Contracts = contracts.Where(c => c.TafId != TafId.Taf6)
                .Select(c => new ContractEntry { Contract = c, Taf6 = contracts.FirstOrDefault(t => t.TafId == TafId.Taf6 && t.TafName == c.TafName) })
                .ToList();
        }

        /// <summary>Starts loading the context's data; Progress, ReadoutResult and ReadoutError follow it.</summary>
        public void StartReadout(AdapterContext ctx)
        {
            ReadoutRunning = true;
            ReadoutResult = null;
            ReadoutError = null;
            Progress = new ProgressInfo("Auslesung wird gestartet");
            Task.Run(async () =>
            {
                try
                {
                    (ReadoutResult, ReadoutError) = await Adapter.LoadData(ctx, CancellationToken.None, p => Progress = p);
                }
                catch (Exception e)
                {
                    ReadoutError = new AdapterError(ErrorType.Unknown, e.Message);
                }
                finally
                {
                    ReadoutRunning = false;
                }
            });
        }
    }

    public class ContractEntry
    {
        public ContractInfo Contract { get; set; }

        public ContractInfo Taf6 { get; set; }
    }
}
