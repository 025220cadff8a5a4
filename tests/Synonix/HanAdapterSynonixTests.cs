using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.Synonix;
using TRuDI.Models;
using Xunit;

namespace TRuDI.Tests.Synonix
{
    public class HanAdapterSynonixTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Fact]
        public async Task Connect_WithUserAndPassword_GivesTheGatewaysCertificateAndFirmware()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterSynonix(), standIn);

            Assert.Null(error);
            Assert.Equal(standIn.Certificate.Thumbprint, result.Certificate.Thumbprint);
            Assert.Contains(result.FirmwareVersions, f => f.Component == "smgw" && f.Version == "1.4.2");
        }

        [Fact]
        public async Task Connect_WithTheConsumerCertificate_Succeeds()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);

            var (result, error) = await Gateway.ConnectWithCertificateAsync(new HanAdapterSynonix(), standIn);

            Assert.Null(error);
            // A certificate login yields exactly two firmware entries.
            Assert.Equal(2, result.FirmwareVersions.Count);
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_GivesAnAdapterError()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterSynonix(), standIn, "wrong");

            Assert.Null(result);
            // Here a refused password gives OtherConnectError and a null result.
            Assert.Equal(ErrorType.OtherConnectError, error.Type);
        }

        [Fact]
        public async Task LoadAvailableContracts_GivesTheContractsWithBillingPeriodsAndDayValues()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);
            var adapter = new HanAdapterSynonix();
            await Gateway.ConnectAsync(adapter, standIn);

            var (contracts, error) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            // TAF1 carries the metering point, one meter and the electric medium. Its first period
            // runs from 2026-09-01 to 2026-10-01, and its last period is still open with a null
            // End. The TAF6 contract's first period ends 2026-09-02, and the TAF7 contract has no
            // billing periods.
            Assert.Equal(new[] { TafId.Taf1, TafId.Taf6, TafId.Taf7 }, contracts.Select(c => c.TafId));
            var taf1 = contracts[0];
            Assert.Equal("DE0001234567890000000000000000001", taf1.MeteringPointId);
            Assert.Equal(new[] { "1EMH0012345678" }, taf1.Meters);
            Assert.Equal(ObisMedium.Electric, taf1.Medium);
            Assert.Equal(new DateTime(2026, 9, 1), taf1.BillingPeriods[0].Begin);
            Assert.Equal(new DateTime(2026, 10, 1), taf1.BillingPeriods[0].End);
            Assert.Null(taf1.BillingPeriods.Last().End);
            Assert.Equal(new DateTime(2026, 9, 2), contracts[1].BillingPeriods[0].End);
            Assert.Empty(contracts[2].BillingPeriods);
        }

        [Fact]
        public async Task LoadData_OfABillingPeriod_GivesItsStartAndEndValues_AndTheLogWhenAsked()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);
            var adapter = new HanAdapterSynonix();
            await Gateway.ConnectAsync(adapter, standIn);
            var (contracts, _) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);
            // The second billing period is used, with Start and End set exactly to its bounds.
            var period = contracts[0].BillingPeriods[1];
            var ctx = new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin, End = period.End.Value, WithLogdata = true };

            var (withLog, error) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);
            // The same context is loaded twice, so the only difference between the two replies is
            // the WithLogdata flag. Changing ctx here does not touch the first call, because it
            // has already been awaited.
            ctx.WithLogdata = false;
            var (withoutLog, _) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            var values = withLog.Descendants(Ar + "IntervalReading").Select(r => (long)r.Element(Ar + "value")).ToList();
            Assert.Equal(new[] { standIn.Data.Value(standIn.Data.Contracts[0], period.Begin), standIn.Data.Value(standIn.Data.Contracts[0], period.End.Value) }, values);
            Assert.Equal(31 * 3, withLog.Descendants(Ar + "LogEntry").Count());
            Assert.Empty(withoutLog.Descendants(Ar + "LogEntry"));
            Assert.Equal("TAF1-E.sm", (string)withoutLog.Descendants(Ar + "tariffName").Single());
        }

        [Fact]
        public async Task GetCurrentRegisterValues_GivesTheRegisterNow_ThenDisconnects()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Synonix", 0);
            var adapter = new HanAdapterSynonix();
            await Gateway.ConnectAsync(adapter, standIn);
            var (contracts, _) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);

            var (doc, error) = await adapter.GetCurrentRegisterValues(contracts[2], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(error);
            var before = standIn.Data.Value(standIn.Data.Contracts[1], DateTime.Now);
            var value = (long)doc.Descendants(Ar + "IntervalReading").Single().Element(Ar + "value");
            Assert.InRange(value, before - 25, before);
        }
    }
}
