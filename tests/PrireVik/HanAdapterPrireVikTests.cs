using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.PrireVik;
using TRuDI.Models;
using TRuDI.Models.BasicData;
using Xunit;

namespace TRuDI.Tests.PrireVik
{
    public class HanAdapterPrireVikTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Fact]
        public async Task Connect_WithUserAndPassword_GivesTheCertificateAndFirmware()
        {
            await using var standIn = await GatewayStandIn.StartAsync("PrireVik", 0);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterPrireVik(), standIn);

            Assert.Null(error);
            Assert.Equal(standIn.Certificate.Thumbprint, result.Certificate.Thumbprint);
            // Firmware comes as two entries: the version alone, and all components joined into one
            // text of name and version pairs.
            Assert.Equal("1.4.2", result.FirmwareVersions.Single(f => f.Component == "Firmware Version").Version);
            Assert.Equal("smgw 1.4.2, os 5.10.7", result.FirmwareVersions.Single(f => f.Component == "Image Identifications").Version);
        }

        [Fact]
        public async Task Connect_WithTheCertificate_ChecksTheDeviceId()
        {
            await using var standIn = await GatewayStandIn.StartAsync("PrireVik", 0);

            // A lowercase device id is still accepted, so the id check ignores case; a different
            // id fails and its message names that id.
            var (_, error) = await Gateway.ConnectWithCertificateAsync(new HanAdapterPrireVik(), standIn, standIn.Data.GatewayId.ToLowerInvariant());
            var (_, otherError) = await Gateway.ConnectWithCertificateAsync(new HanAdapterPrireVik(), standIn, "EXYZ0000000001");

            Assert.Null(error);
            Assert.Equal(ErrorType.InvalidCredentials, otherError.Type);
            Assert.Contains("EXYZ0000000001", otherError.Message);
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_GivesAnAdapterError()
        {
            await using var standIn = await GatewayStandIn.StartAsync("PrireVik", 0);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterPrireVik(), standIn, "wrong");

            // A wrong password gives no result at all and InvalidCredentials, where MibeLor
            // reports a different error type.
            Assert.Null(result);
            Assert.Equal(ErrorType.InvalidCredentials, error.Type);
        }

        [Fact]
        public async Task LoadAvailableContracts_GivesTaf1ItsDayValuesAndTaf7()
        {
            var (standIn, _, contracts) = await Gateway.ConnectedAsync<HanAdapterPrireVik>("PrireVik");
            await using var _ = standIn;

            Assert.Equal(new[] { TafId.Taf1, TafId.Taf6, TafId.Taf7 }, contracts.Select(c => c.TafId));
            var taf1 = (ContractInfoPrireVik)contracts[0];
            // The Taf1 contract carries its tariff name, metering point, consumer and supplier ids
            // and one electricity meter, and it has no end.
            Assert.Equal(("TAF1-E.sm", "DE0001234567890000000000000000001", "consumer-01", "9900357000004"), (taf1.TafName, taf1.MeteringPointId, taf1.ConsumerId, taf1.SupplierId));
            Assert.Equal(new[] { "1EMH0012345678" }, taf1.Meters);
            Assert.Equal(Kind.electricity, taf1.MeterDetails[0].ServiceCategoryKind);
            Assert.Equal(new DateTime(2026, 9, 1), taf1.Begin);
            Assert.Null(taf1.End);
            // Taf1 periods are months with the last one open, Taf6 periods are days, and Taf7 has
            // none, so Taf7 reads use Start and End alone.
            Assert.Equal((new DateTime(2026, 9, 1), (DateTime?)new DateTime(2026, 10, 1)), (taf1.BillingPeriods[0].Begin, taf1.BillingPeriods[0].End));
            Assert.Null(taf1.BillingPeriods.Last().End);
            Assert.Equal((new DateTime(2026, 9, 1), (DateTime?)new DateTime(2026, 9, 2)), (contracts[1].BillingPeriods[0].Begin, contracts[1].BillingPeriods[0].End));
            Assert.Empty(contracts[2].BillingPeriods);
        }

        [Fact]
        public async Task LoadData_OfATaf1BillingPeriodWithLog_GivesTheProfileTheDerivedValuesAndTheLog()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterPrireVik>("PrireVik");
            await using var _ = standIn;
            // The second Taf1 period has a set End, because only the last period is open.
            var period = contracts[0].BillingPeriods[1];
            var ctx = new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin, End = period.End.Value, WithLogdata = true };

            var (doc, error) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            var readings = doc.Descendants(Ar + "MeterReading").ToList();
            Assert.Equal(2, readings.Count);
            // every quarter hour of October and the value at November 1st: several pages
            Assert.Equal(DataSet.CaptureTimes(period.Begin, period.End.Value).Count(), readings[0].Descendants(Ar + "IntervalReading").Count());
            Assert.Equal(standIn.Data.Value(standIn.Data.Contracts[0], period.End.Value), (long)readings[1].Descendants(Ar + "value").Single());
            // Three log entries per day over 31 days gives 93; entry 1 is the reading note.
            Assert.Equal(31 * 3, doc.Descendants(Ar + "LogEntry").Count());
            Assert.Equal("Zählerstand gelesen", (string)doc.Descendants(Ar + "LogEntry").ElementAt(1).Descendants(Ar + "text").Single());
            Assert.Equal(3, doc.Descendants(Ar + "Certificate").Count());
        }

        [Fact]
        public async Task LoadData_OfATaf7Range_GivesTheDerivedProfile()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterPrireVik>("PrireVik");
            await using var _ = standIn;
            var start = new DateTime(2026, 11, 10);
            // Without BillingPeriod and WithLogdata, the range alone drives the read and no log
            // entries are expected.
            var ctx = new AdapterContext { Contract = contracts[2], Start = start, End = start.AddHours(1) };

            var (doc, error) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            var values = doc.Descendants(Ar + "IntervalReading").Select(r => (long)r.Element(Ar + "value")).ToList();
            // One hour in 900-second steps with both ends included gives 5 values, and the first
            // step adds 25.
            Assert.Equal(5, values.Count);
            Assert.Equal(25, values[1] - values[0]);
            Assert.Empty(doc.Descendants(Ar + "LogEntry"));
        }

        [Fact]
        public async Task LoadData_OfARangeWithoutValues_GivesNoData()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterPrireVik>("PrireVik");
            await using var _ = standIn;
            // before the contracts begin
            var period = new BillingPeriod { Begin = new DateTime(2026, 8, 1), End = new DateTime(2026, 8, 2) };

            // The same range is read through a Taf1 billing period and as a Taf7 range, and both
            // must answer NoData; the ?. makes a missing error fail the assert instead of
            // throwing.
            var (_, taf1Error) = await adapter.LoadData(new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin, End = period.End.Value }, CancellationToken.None, Gateway.OnProgress);
            var (_, taf7Error) = await adapter.LoadData(new AdapterContext { Contract = contracts[2], Start = period.Begin, End = period.End.Value }, CancellationToken.None, Gateway.OnProgress);

            Assert.Equal((ErrorType.NoData, ErrorType.NoData), (taf1Error?.Type, taf7Error?.Type));
        }

        [Fact]
        public async Task GetCurrentRegisterValues_GivesTheRegisterSinceTheRunningPeriod_ThenDisconnects()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterPrireVik>("PrireVik");
            await using var _ = standIn;

            var (doc, error) = await adapter.GetCurrentRegisterValues(contracts[0], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(error);
            Assert.Equal(contracts[0].BillingPeriods.Last().Begin, (DateTime)doc.Descendants(Ar + "interval").Single().Element(Ar + "start"));
            Assert.InRange((long)doc.Descendants(Ar + "value").Single(), 1200000L, standIn.Data.Value(standIn.Data.Contracts[0], DateTime.Now));
        }
    }
}
