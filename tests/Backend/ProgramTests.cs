using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SmgwStandIn;
using Xunit;

namespace TRuDI.Tests.Backend
{
    /// <summary>The web program in-process on loopback, connected to the stand-in for a vendor, Synonix unless named.</summary>
    public class ProgramTests
    {
        private static async Task<(GatewayStandIn, WebApplication, HttpClient)> StartAsync(string password = "secret", string vendor = "Synonix")
        {
            var standIn = await GatewayStandIn.StartAsync(vendor, 0);
            var app = await TRuDI.Backend.Program.StartAsync(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--Gateway:Adapter", vendor, "--Gateway:Address", "127.0.0.1", "--Gateway:Port", standIn.Port.ToString(),
                "--Gateway:DeviceId", standIn.Data.GatewayId, "--Gateway:User", "consumer", "--Gateway:Password", password,
            });
            return (standIn, app, new HttpClient { BaseAddress = new Uri(app.Urls.First()) });
        }

        /// <summary>
        /// Posts the form and throws on an HTTP error status. It then asks for /Progress up to 100
        /// times, 100 ms apart, so it waits about ten seconds plus request time. The first page
        /// without the progress element is returned whatever it shows, so the caller's assertions
        /// decide whether the readout worked.
        /// </summary>
        private static async Task<string> ReadoutAsync(HttpClient client, string action, Dictionary<string, string> form)
        {
            var response = await client.PostAsync(action, new FormUrlEncodedContent(form));
            response.EnsureSuccessStatusCode();
            for (var i = 0; i < 100; i++)
            {
                var page = await client.GetStringAsync("/Progress");
                if (!page.Contains("id=\"progress\""))
                {
                    return page;
                }

                await Task.Delay(100);
            }

            throw new TimeoutException("The readout did not end.");
        }

        [Fact]
        public async Task ContractsPage_ListsTheGatewaysContracts()
        {
            var (standIn, app, client) = await StartAsync();
            await using var _ = standIn;
            await using var __ = app;

            var page = await client.GetStringAsync("/");

            Assert.Contains("Messlokation DE0001234567890000000000000000001", page);
            Assert.Contains("Messlokation DE0001234567890000000000000000002", page);
            Assert.Contains("TAF1-E.sm", page);
            Assert.Contains("1 EMH 00 12345678", page);
            // The page's scripts select periods by contract index and period index. A call for
            // contract 0, period 0 must be among them, and some call must end with the TAF6 mode.
            Assert.Contains("selectBillingPeriod(0, 0,", page);
            Assert.Contains("01.10.2026 00:00", page);
            Assert.Contains("'TAF6');", page);
            // the default selection of each list, kept at the contract's index
            Assert.Contains("selectedBillingPeriods[0] = { BillingPeriod: 0, Mode: \"TAF6\" };", page);
            Assert.Contains("02.09.2026 00:00", page);
            // The second contract, index 1, must offer a TAF-7 readout.
            Assert.Contains("startReadingTaf7(1)", page);
            Assert.Contains("EABC0012345678", page);
            // the pickers' dates in the page's scripts read as moment.js reads them, not HTML-encoded
            Assert.DoesNotContain("&#x2B;", page);
            // With the Synonix adapter the page carries no manufacturer-parameters markup at all.
            Assert.DoesNotContain("manufacturer-parameters", page);
        }

        [Fact]
        public async Task ContractsPage_ShowsTheAdaptersManufacturerParameters()
        {
            var (standIn, app, client) = await StartAsync(vendor: "EvteLix");
            await using var _ = standIn;
            await using var __ = app;

            // For EvteLix the /Contracts page must show the German note that there are no
            // manufacturer-specific settings.
            Assert.Contains("Keine herstellerspezifischen Einstellungen.", await client.GetStringAsync("/Contracts"));
        }

        [Fact]
        public async Task StartReadout_OfABillingPeriodOrADayValue_ShowsTheDocumentOnTheProgressPage()
        {
            var (standIn, app, client) = await StartAsync();
            await using var _ = standIn;
            await using var __ = app;
            await client.GetStringAsync("/");

            // the second newest billing period, November
            var page = await ReadoutAsync(client, "/Contracts/StartReadout", new Dictionary<string, string>
            {
                ["contractIndex"] = "0", ["billingPeriodIndex"] = "1", ["mode"] = "BP",
                ["startTime"] = new DateTime(2026, 11, 1).ToUniversalTime().ToString("o"), ["endTime"] = new DateTime(2026, 12, 1).ToUniversalTime().ToString("o"),
            });

            // the day value of December 1st; newest first, index 0 is today
            var day = new DateTime(2026, 12, 1);
            var dayPage = await ReadoutAsync(client, "/Contracts/StartReadout", new Dictionary<string, string>
            {
                ["contractIndex"] = "0", ["billingPeriodIndex"] = (DateTime.Today - day).Days.ToString(), ["mode"] = "TAF6",
                ["startTime"] = day.ToUniversalTime().ToString("o"), ["endTime"] = day.AddDays(1).ToUniversalTime().ToString("o"),
            });

            Assert.Contains("id=\"document\"", page);
            Assert.Contains($"&lt;ar:value&gt;{standIn.Data.Value(standIn.Data.Contracts[0], new DateTime(2026, 12, 1))}&lt;/ar:value&gt;", page);
            Assert.Contains("ar:LogEntry", page);
            // A day value's reading is the one at the end of that day, midnight of December 2nd.
            Assert.Contains($"&lt;ar:value&gt;{standIn.Data.Value(standIn.Data.Contracts[0], day.AddDays(1))}&lt;/ar:value&gt;", dayPage);
        }

        [Fact]
        public async Task StartReadoutTaf7_ShowsTheDocumentOnTheProgressPage()
        {
            var (standIn, app, client) = await StartAsync();
            await using var _ = standIn;
            await using var __ = app;

            var page = await ReadoutAsync(client, "/Contracts/StartReadoutTaf7", new Dictionary<string, string>
            {
                ["contractIndex"] = "1",
                ["startTime"] = new DateTime(2026, 11, 10).ToUniversalTime().ToString("o"), ["endTime"] = new DateTime(2026, 11, 10, 1, 0, 0).ToUniversalTime().ToString("o"),
            });

            // Counts the encoded IntervalReading tags. Five over one hour fits quarter-hour values
            // with both ends of the hour included.
            Assert.Equal(5, page.Split("&lt;ar:IntervalReading&gt;").Length - 1);
        }

        [Fact]
        public async Task AWrongPassword_LeavesThePageWithoutContracts()
        {
            var (standIn, app, client) = await StartAsync("wrong");
            await using var _ = standIn;
            await using var __ = app;

            // A failed login still serves the page, which then reports that there is no contract
            // data.
            Assert.Contains("Keine Vertragsdaten vorhanden", await client.GetStringAsync("/Contracts"));
        }
    }
}
