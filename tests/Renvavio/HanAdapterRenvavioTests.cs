using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.Renvavio;
using TRuDI.Models;
using Xunit;

namespace TRuDI.Tests.Renvavio
{
    // The adapter's service is static, so these tests stay in one class and run one after another.
    public class HanAdapterRenvavioTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Fact]
        public async Task Connect_WithUserAndPasswordOrCertificate_GivesTheCertificateAndFirmware()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Renvavio", 0);

            var (byPassword, passwordError) = await Gateway.ConnectAsync(new HanAdapterRenvavio(), standIn);
            var (byCertificate, certificateError) = await Gateway.ConnectWithCertificateAsync(new HanAdapterRenvavio(), standIn);

            Assert.Null(passwordError);
            Assert.Null(certificateError);
            Assert.Equal(standIn.Certificate.Thumbprint, byPassword.Certificate.Thumbprint);
            Assert.Equal("smgw", byCertificate.FirmwareVersions[0].Component);
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_GivesAnAdapterError()
        {
            await using var standIn = await GatewayStandIn.StartAsync("Renvavio", 0);

            // A refused login surfaces as InternalAdapterError with no result, and the error
            // message carries 401.
            var (result, error) = await Gateway.ConnectAsync(new HanAdapterRenvavio(), standIn, "wrong");

            Assert.Null(result);
            Assert.Equal(ErrorType.InternalAdapterError, error.Type);
            Assert.Contains("401", error.Message);
        }

        [Fact]
        public async Task LoadAvailableContracts_GivesTheContractsWithTheirPeriods()
        {
            var (standIn, _, contracts) = await Gateway.ConnectedAsync<HanAdapterRenvavio>("Renvavio");
            await using var _ = standIn;

            // The first contract begins 2026-09-01 and its first period ends 2026-10-01. The
            // second contract's first period ends 2026-09-02, and the third contract lists a
            // single meter.
            Assert.Equal(new[] { TafId.Taf1, TafId.Taf6, TafId.Taf7 }, contracts.Select(c => c.TafId));
            Assert.Equal(new DateTime(2026, 9, 1), contracts[0].Begin);
            Assert.Equal(new DateTime(2026, 10, 1), contracts[0].BillingPeriods[0].End);
            Assert.Equal(new DateTime(2026, 9, 2), contracts[1].BillingPeriods[0].End);
            Assert.Equal(new[] { "1EMH0012345678" }, contracts[2].Meters);
        }

        [Fact]
        public async Task LoadData_IsNarrowedToTheBillingPeriod_OrTakesTheRangeWithout()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterRenvavio>("Renvavio");
            await using var _ = standIn;
            var period = contracts[0].BillingPeriods[0];
            // Start lies five days before the period, yet only the two register values at the
            // period's bounds come back: 1200000 and 1200000 + 25 * 96 * 30, which is 1272000.
            var withPeriod = new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin.AddDays(-5), End = period.End.Value, WithLogdata = true };
            var start = new DateTime(2026, 11, 10);
            // No billing period and no WithLogdata, so the one-hour range is used as given: five
            // readings and no log entries are expected.
            var withoutPeriod = new AdapterContext { Contract = contracts[2], Start = start, End = start.AddHours(1) };

            var (periodDoc, error) = await adapter.LoadData(withPeriod, CancellationToken.None, Gateway.OnProgress);
            var (rangeDoc, _) = await adapter.LoadData(withoutPeriod, CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            Assert.Equal(new[] { 1200000L, 1200000L + 25 * 96 * 30 }, periodDoc.Descendants(Ar + "value").Select(v => (long)v));
            Assert.Equal(30 * 3, periodDoc.Descendants(Ar + "LogEntry").Count());
            Assert.Equal(5, rangeDoc.Descendants(Ar + "IntervalReading").Count());
            Assert.Empty(rangeDoc.Descendants(Ar + "LogEntry"));
        }

        [Fact]
        public async Task GetCurrentRegisterValues_GivesTheValuesSinceTheLastBillingPeriod_ThenDisconnects()
        {
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterRenvavio>("Renvavio");
            await using var _ = standIn;

            // The first reading must start at the begin of the last billing period. Disconnect is
            // called only after the values are read.
            var (doc, error) = await adapter.GetCurrentRegisterValues(contracts[0], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(error);
            var start = (DateTime)doc.Descendants(Ar + "IntervalReading").First().Element(Ar + "timePeriod").Element(Ar + "start");
            Assert.Equal(contracts[0].BillingPeriods.Last().Begin, start);
        }

        [Fact]
        public void UnixTime_CountsMillisecondsOfTheInstant_WhateverTheKind()
        {
            // 1970-01-02 00:00:00.005 UTC is 86400000 + 5 milliseconds. The local copy is the same
            // instant, so it must give the same string whatever the DateTimeKind.
            var utc = new DateTime(1970, 1, 2, 0, 0, 0, 5, DateTimeKind.Utc);

            Assert.Equal("86400005", new UnixTime(utc).TotalMillisecondsString());
            Assert.Equal("86400005", new UnixTime(utc.ToLocalTime()).TotalMillisecondsString());
        }
    }
}
