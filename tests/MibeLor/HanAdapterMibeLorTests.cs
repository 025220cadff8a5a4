using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.MibeLor;
using TRuDI.Models;
using Xunit;

namespace TRuDI.Tests.MibeLor
{
    public class HanAdapterMibeLorTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Fact]
        public async Task Connect_WithUserAndPassword_GivesTheCertificateAndTheSmgwFirmware()
        {
            await using var standIn = await GatewayStandIn.StartAsync("MibeLor", 0);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterMibeLor(), standIn);

            Assert.Null(error);
            Assert.Equal(standIn.Certificate.Thumbprint, result.Certificate.Thumbprint);
            Assert.Equal(new[] { "smgw", "os" }, result.FirmwareVersions.Select(f => f.Component));
        }

        [Fact]
        public async Task Connect_WithTheConsumerCertificate_Succeeds()
        {
            await using var standIn = await GatewayStandIn.StartAsync("MibeLor", 0);

            var (result, error) = await Gateway.ConnectWithCertificateAsync(new HanAdapterMibeLor(), standIn);

            Assert.Null(error);
            Assert.Equal("1.4.2", result.FirmwareVersions[0].Version);
        }

        [Fact]
        public async Task Connect_WithAWrongPasswordOrDeviceId_GivesAnAdapterError()
        {
            await using var standIn = await GatewayStandIn.StartAsync("MibeLor", 0);

            // A wrong password and an unknown device id on certificate login both map to the same
            // error type. Only the message tells them apart: one mentions the user name, the other
            // names the id.
            var (_, passwordError) = await Gateway.ConnectAsync(new HanAdapterMibeLor(), standIn, "wrong");
            var (_, deviceError) = await Gateway.ConnectWithCertificateAsync(new HanAdapterMibeLor(), standIn, "EXYZ0000000001");

            Assert.Equal(ErrorType.ConnectionProblemWithUsernamePassword, passwordError.Type);
            Assert.Contains("Benutzernamen", passwordError.Message);
            Assert.Equal(ErrorType.ConnectionProblemWithUsernamePassword, deviceError.Type);
            Assert.Contains("EXYZ0000000001", deviceError.Message);
        }

        [Fact]
        public async Task LoadAvailableContracts_AddsTheTaf6ContractAfterTheTaf1()
        {
            var (standIn, _, contracts) = await Gateway.ConnectedAsync<HanAdapterMibeLor>("MibeLor");
            await using var _ = standIn;

            // The Taf6 contract sits between Taf1 and Taf7. Its billing periods are single days
            // and its last one begins today, so that check follows the clock.
            Assert.Equal(new[] { TafId.Taf1, TafId.Taf6, TafId.Taf7 }, contracts.Select(c => c.TafId));
            var taf1 = (ContractInfoMibeLor)contracts[0];
            // The capture period is 900 seconds, and the profile bytes are read as UTF-8 text.
            Assert.Equal(900u, taf1.CapturePeriod);
            Assert.Contains(":", System.Text.Encoding.UTF8.GetString(taf1.TafProfile));
            Assert.Equal(new DateTime(2026, 9, 1), taf1.BillingPeriods[0].Begin);
            Assert.Equal(new DateTime(2026, 10, 1), taf1.BillingPeriods[0].End);
            Assert.Null(taf1.BillingPeriods.Last().End);
            Assert.Equal(TimeSpan.FromDays(1), contracts[1].BillingPeriods[0].End - contracts[1].BillingPeriods[0].Begin);
            Assert.Equal(DateTime.Today, contracts[1].BillingPeriods.Last().Begin);
        }

        [Fact]
        public async Task LoadData_OverTwoDaysWithLog_GivesTheValuesTheDerivedValueAndTheLog()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterMibeLor>("MibeLor");
            await using var _ = standIn;
            var start = new DateTime(2026, 10, 1);
            // BillingPeriods[1] is the period after the first, which ends where the range starts;
            // WithLogdata also requests the log.
            var ctx = new AdapterContext { Contract = contracts[0], BillingPeriod = contracts[0].BillingPeriods[1], Start = start, End = start.AddDays(2), WithLogdata = true };

            var (doc, error) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            var readings = doc.Descendants(Ar + "MeterReading").ToList();
            Assert.Equal(2, readings.Count);
            // 96 quarter hours per day over two days, plus the value at the end of the range,
            // gives 193 readings.
            Assert.Equal(2 * 96 + 1, readings[0].Descendants(Ar + "IntervalReading").Count());
            Assert.Equal("0100010800FF", (string)readings[0].Descendants(Ar + "obisCode").Single());
            // the last accounting value in the range: October 1st
            Assert.Equal(standIn.Data.Value(standIn.Data.Contracts[0], start), (long)readings[1].Descendants(Ar + "value").Single());
            var log = doc.Descendants(Ar + "LogEntry").ToList();
            // Three log entries per day of the two-day range.
            Assert.Equal(2 * 3, log.Count);
            Assert.Contains(log, l => (string)l.Descendants(Ar + "text").Single() == "Zählerstand gelesen");
            Assert.Equal(3, doc.Descendants(Ar + "Certificate").Count());
        }

        [Fact]
        public async Task GetCurrentRegisterValues_GivesTheRegisterNow_ThenDisconnects()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterMibeLor>("MibeLor");
            await using var _ = standIn;

            var (doc, error) = await adapter.GetCurrentRegisterValues(contracts[2], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(error);
            var value = (long)doc.Descendants(Ar + "IntervalReading").Single().Element(Ar + "value");
            Assert.InRange(value, 1200000L, standIn.Data.Value(standIn.Data.Contracts[1], DateTime.Now));
        }
    }
}
