using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.Caltetia;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;
using Xunit;

namespace TRuDI.Tests.Caltetia
{
    // Variant "1" is the HAN service's version 1 (session id in the pages), "2" version 2 (session cookie).
    public class HanAdapterCaltetiaTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public async Task Connect_WithUserAndPassword_GivesTheCertificateAndFirmware(string variant)
        {
            await using var standIn = await GatewayStandIn.StartAsync("Caltetia", 0, variant);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterCaltetia(), standIn);

            Assert.Null(error);
            Assert.Equal(standIn.Certificate.Thumbprint, result.Certificate.Thumbprint);
            // The firmware list must name exactly these two components, in this order.
            Assert.Equal(new[] { "smgw", "os" }, result.FirmwareVersions.Select(f => f.Component));
        }

        [Fact]
        public async Task Connect_WithTheConsumerCertificate_Succeeds()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Caltetia", 0, "2");

            // Only variant 2 is tried with the consumer certificate.
            var (_, error) = await Gateway.ConnectWithCertificateAsync(new HanAdapterCaltetia(), standIn);

            Assert.Null(error);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public async Task Connect_WithAWrongPassword_GivesAnAdapterError(string variant)
        {
            await using var standIn = await GatewayStandIn.StartAsync("Caltetia", 0, variant);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterCaltetia(), standIn, "wrong");

            Assert.Null(result);
            // A refused password gives no result and the login-failed error type.
            Assert.Equal(ErrorType.UserLoginFailed, error.Type);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("2")]
        public async Task Contracts_LoadData_CurrentValues_AndDisconnect(string variant)
        {
            await using var standIn = await GatewayStandIn.StartAsync("Caltetia", 0, variant);
            var adapter = new HanAdapterCaltetia();
            await Gateway.ConnectAsync(adapter, standIn);

            var (contracts, contractsError) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);
            // Takes the second billing period of the first contract. It must have an end, since
            // End.Value throws on null.
            var period = contracts[0].BillingPeriods[1];
            var ctx = new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin, End = period.End.Value, WithLogdata = true };
            var (doc, dataError) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);
            // contracts[2] is the TAF-7 contract, by the order asserted below.
            var (current, currentError) = await adapter.GetCurrentRegisterValues(contracts[2], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(contractsError);
            Assert.Equal(new[] { TafId.Taf1, TafId.Taf6, TafId.Taf7 }, contracts.Select(c => c.TafId));
            var taf1 = (ContractInfoCaltetia)contracts[0];
            // The logical TAF name is the TAF name without its .sm.
            Assert.Equal(("consumer-01", "TAF1-E.sm", "TAF1-E"), (taf1.ConsumerId, taf1.TafName, taf1.LogicalTafName));
            // The gateway's first periods begin at midnight, before the contract's 06:00: they are clamped to it.
            Assert.Equal(new DateTime(2026, 9, 1, 6, 0, 0), taf1.BillingPeriods[0].Begin);
            Assert.Equal(new DateTime(2026, 9, 1, 6, 0, 0), contracts[1].BillingPeriods[0].Begin);
            // The first day value of the TAF-6 contract ends at the next midnight.
            Assert.Equal(new DateTime(2026, 9, 2), contracts[1].BillingPeriods[0].End);
            Assert.True(((BillingPeriodCaltetia)taf1.BillingPeriods.Last()).Running);

            Assert.Null(dataError);
            Assert.Equal(new[] { standIn.Data.Value(standIn.Data.Contracts[0], period.Begin), standIn.Data.Value(standIn.Data.Contracts[0], period.End.Value) }, doc.Descendants(Ar + "IntervalReading").Select(r => (long)r.Element(Ar + "value")));
            // The expected count is 93, written as 31 × 3; the EvteLix XML test below counts three
            // log entries a day.
            Assert.Equal(31 * 3, doc.Descendants(Ar + "LogEntry").Count());
            // Single throws unless the document holds exactly one tafProfile.
            Assert.NotNull(doc.Descendants(Ar + "tafProfile").Single());

            Assert.Null(currentError);
            Assert.Single(current.Descendants(Ar + "IntervalReading"));
        }
    }
}
