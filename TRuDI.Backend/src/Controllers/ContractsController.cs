using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using TRuDI.Backend.Application;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.Backend.Controllers
{
    public class ContractsController : Controller
    {
        private readonly ApplicationState state;

        public ContractsController(ApplicationState state)
        {
            this.state = state;
        }

        public IActionResult Index() => View();

        /// <summary>
        /// Reads a billing period (mode "BP") or a day value of the TAF-6 contract (mode "TAF6");
        /// the index counts the newest-first list the page shows; the times come as UTC.
        /// </summary>
        [HttpPost]
        public IActionResult StartReadout(int contractIndex, int billingPeriodIndex, DateTime startTime, DateTime endTime, string mode)
        {
            var entry = state.Contracts[contractIndex];
            var contract = mode == "TAF6" ? entry.Taf6 : entry.Contract;
            state.StartReadout(new AdapterContext
            {
                Contract = contract,
                BillingPeriod = contract.BillingPeriods.OrderByDescending(bp => bp.Begin).ElementAt(billingPeriodIndex),
                Start = startTime.ToLocalTime(),
                End = endTime.ToLocalTime(),
                WithLogdata = true,
            });
            return Ok();
        }

        /// <summary>Reads a TAF-7 contract over the free range; the times come as UTC.</summary>
        [HttpPost]
        public IActionResult StartReadoutTaf7(int contractIndex, DateTime startTime, DateTime endTime)
        {
            state.StartReadout(new AdapterContext
            {
                Contract = state.Contracts[contractIndex].Contract,
                Start = startTime.ToLocalTime(),
                End = endTime.ToLocalTime(),
                WithLogdata = true,
            });
            return Ok();
        }
    }
}
