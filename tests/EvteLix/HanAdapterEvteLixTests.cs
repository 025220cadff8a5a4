using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmgwStandIn;
using TRuDI.HanAdapter.EvteLix;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;
using Xunit;

namespace TRuDI.Tests.EvteLix
{
    // Variant "json" is the gateway's JSON interface, "getdata" its XML interface.
    public class HanAdapterEvteLixTests
    {
        private static readonly XNamespace Ar = XmlBuilder.Ar;

        [Theory]
        [InlineData("json", "M2M-Interface")]
        [InlineData("getdata", "smgw")]
        public async Task Connect_WithUserAndPassword_FindsTheInterface(string variant, string lastComponent)
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, variant);

            var (result, error) = await Gateway.ConnectAsync(new HanAdapterEvteLix(), standIn);

            Assert.Null(error);
            Assert.Equal(standIn.Certificate.Thumbprint, result.Certificate.Thumbprint);
            Assert.Equal("smgw", result.FirmwareVersions[0].Component);
            // The JSON interface ends the firmware list with an M2M-Interface component, while the
            // XML interface's list ends with smgw. So the interface the adapter chose can be read
            // from the last entry.
            Assert.Equal(lastComponent, result.FirmwareVersions.Last().Component);
        }

        [Fact]
        public async Task Connect_WithTheConsumerCertificate_Succeeds()
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, "json");

            var (_, error) = await Gateway.ConnectWithCertificateAsync(new HanAdapterEvteLix(), standIn);

            Assert.Null(error);
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_GivesAnAdapterError()
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, "json");

            var (_, error) = await Gateway.ConnectAsync(new HanAdapterEvteLix(), standIn, "wrong");

            // Here a wrong password gives AuthenticationFailed, where the Caltetia tests expect
            // UserLoginFailed.
            Assert.Equal(ErrorType.AuthenticationFailed, error.Type);
        }

        [Fact]
        public async Task Json_Contracts_LoadData_CurrentValues_AndDisconnect()
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, "json");
            var adapter = new HanAdapterEvteLix();
            await Gateway.ConnectAsync(adapter, standIn);

            var (contracts, contractsError) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);
            var period = contracts[0].BillingPeriods[1];
            var ctx = new AdapterContext { Contract = contracts[0], BillingPeriod = period, Start = period.Begin, End = period.End.Value, WithLogdata = true };
            var (doc, dataError) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);
            // contracts[2] is the TAF-7 contract of the JSON list.
            var (current, currentError) = await adapter.GetCurrentRegisterValues(contracts[2], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(contractsError);
            // The JSON interface lists the day values as a DailyValue contract, not as TAF-6.
            Assert.Equal(new[] { TafId.Taf1, TafId.DailyValue, TafId.Taf7 }, contracts.Select(c => c.TafId));
            Assert.Equal(("TAF1-E.sm", "consumer-01", "9900357000004"), (contracts[0].TafName, contracts[0].ConsumerId, contracts[0].SupplierId));
            // the generated day values: one a day at the capture time, the last one running
            Assert.Equal(new DateTime(2026, 9, 2), contracts[1].BillingPeriods[0].Begin);
            Assert.Null(contracts[1].BillingPeriods.Last().End);

            Assert.Null(dataError);
            var readings = doc.Descendants(Ar + "MeterReading").ToList();
            // A TAF-1 readout with log data carries two meter readings. The first has one interval
            // reading for each capture time DataSet.CaptureTimes gives for the period. The second
            // has the two register values at the period's begin and end.
            Assert.Equal(2, readings.Count);
            Assert.Equal(DataSet.CaptureTimes(period.Begin, period.End.Value).Count(), readings[0].Descendants(Ar + "IntervalReading").Count());
            Assert.Equal(new[] { standIn.Data.Value(standIn.Data.Contracts[0], period.Begin), standIn.Data.Value(standIn.Data.Contracts[0], period.End.Value) }, readings[1].Descendants(Ar + "value").Select(v => (long)v));
            Assert.Equal(31 * 3, doc.Descendants(Ar + "LogEntry").Count());
            // The document's customer id keeps the .sm that the contract's ConsumerId lacks.
            Assert.Equal("consumer-01.sm", (string)doc.Descendants(Ar + "customerId").Single());

            Assert.Null(currentError);
            Assert.Single(current.Descendants(Ar + "IntervalReading"));
        }

        [Fact]
        public async Task Json_CurrentValues_OfAnImportIndependentContract_ReadTheCalculatedRegistersOnce()
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, "json");
            // The TAF is set before connecting, so the contract list the adapter loads already
            // carries the import-independent TAF.
            standIn.Data.Contracts[0].TafId = (int)TafId.Import_independent;
            var adapter = new HanAdapterEvteLix();
            await Gateway.ConnectAsync(adapter, standIn);

            var (contracts, _) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);
            // For this TAF too, exactly one interval reading is expected among the current values.
            var (current, error) = await adapter.GetCurrentRegisterValues(contracts[0], CancellationToken.None, Gateway.OnProgress);

            Assert.Null(error);
            Assert.Single(current.Descendants(Ar + "IntervalReading"));
        }

        [Fact]
        public async Task Xml_LoadData_FailsWhenTheGatewayFailsTheValuesOrALogDay()
        {
            // Gateway.ConnectedAsync gives a connected adapter with its loaded contracts. In the
            // getdata list contracts[1] is the TAF-7 contract.
            var (standIn, adapter, contracts) = await Gateway.ConnectedAsync<HanAdapterEvteLix>("EvteLix", "getdata");
            await using var _ = standIn;
            var start = new DateTime(2026, 11, 10);
            // Asks for two days from November 10th with log data, so both the values and the log
            // are requested.
            var ctx = new AdapterContext { Contract = contracts[1], Start = start, End = start.AddDays(2), WithLogdata = true };

            // the gateway knows no meter: it fails the values and answers the log
            var meters = standIn.Data.Meters;
            // The meter list is kept in a local and restored before the second call, so only one
            // failure is in place at a time.
            standIn.Data.Meters = new List<MeterData>();
            var (valuesDoc, valuesError) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);
            // it knows no log events: it answers the values and fails the log
            standIn.Data.Meters = meters;
            standIn.Data.LogEvents = null;
            var (logDoc, logError) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);

            // The ?. makes a missing error compare as null and fail the assertion, instead of
            // throwing.
            Assert.Equal((null, ErrorType.Other), (valuesDoc, valuesError?.Type));
            Assert.Equal((null, ErrorType.Other), (logDoc, logError?.Type));
        }

        [Fact]
        public async Task Xml_Contracts_LoadData_CurrentValues_AndDisconnect()
        {
            await using var standIn = await GatewayStandIn.StartAsync("EvteLix", 0, "getdata");
            var adapter = new HanAdapterEvteLix();
            await Gateway.ConnectAsync(adapter, standIn);

            var (contracts, contractsError) = await adapter.LoadAvailableContracts(CancellationToken.None, Gateway.OnProgress);
            var start = new DateTime(2026, 11, 10);
            var ctx = new AdapterContext { Contract = contracts[1], Start = start, End = start.AddDays(2), WithLogdata = true };
            var (doc, dataError) = await adapter.LoadData(ctx, CancellationToken.None, Gateway.OnProgress);
            var (current, currentError) = await adapter.GetCurrentRegisterValues(contracts[0], CancellationToken.None, Gateway.OnProgress);
            await adapter.Disconnect();

            Assert.Null(contractsError);
            // The XML interface lists no day-value contract.
            Assert.Equal(new[] { TafId.Taf1, TafId.Taf7 }, contracts.Select(c => c.TafId));
            Assert.Equal("TAF1-E.sm", contracts[0].Description);
            Assert.Equal(new DateTime(2026, 10, 1), contracts[0].BillingPeriods[0].End);

            Assert.Null(dataError);
            // Expects 193 readings: 96 quarter-hour values a day for two days, plus the closing
            // value at midnight of November 12th.
            Assert.Equal(2 * 96 + 1, doc.Descendants(Ar + "IntervalReading").Count());
            // the log is read a day at a time and put before the readings
            Assert.Equal(2 * 3, doc.Descendants(Ar + "LogEntry").Count());
            Assert.True(doc.Descendants(Ar + "LogEntry").Last().IsBefore(doc.Descendants(Ar + "MeterReading").First()));

            Assert.Null(currentError);
            Assert.Single(current.Descendants(Ar + "IntervalReading"));
        }
    }
}
