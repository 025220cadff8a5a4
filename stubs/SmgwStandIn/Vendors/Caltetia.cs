// Stand-in for a smart meter gateway (a device), not a gateway: the HTML pages of a Caltetia
// gateway's HAN service at /cgi-bin/hanservice.cgi, in its two versions (--variant 1: the session
// id in the pages; otherwise 2: a session cookie). The gateway reports a contract's begin as the
// time its TAF was activated (06:00 of the data set's day), its billing periods on the raster.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TRuDI.HanAdapter.Interface;

namespace SmgwStandIn
{
    public class Caltetia
    {
        private const string Path = "/cgi-bin/hanservice.cgi";
        private static readonly TimeSpan Activation = TimeSpan.FromHours(6);
        private readonly GatewayStandIn standIn;
        private readonly bool version1;
        private readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();

        public Caltetia(GatewayStandIn standIn)
        {
            this.standIn = standIn;
            version1 = standIn.Variant == "1";
        }

        private DataSet Data => standIn.Data;

        public async Task Handle(HttpContext context)
        {
            if (context.Request.Path != Path)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            if (context.Request.Method == "GET")
            {
                if (!standIn.HasConsumerCertificate(context) && !standIn.CheckDigest(context))
                {
                    await Write(context, Error("Anmeldung fehlgeschlagen: Benutzername oder Passwort falsch."));
                    return;
                }

                var session = Guid.NewGuid().ToString("N");
                sessions[session] = true;
                if (!version1)
                {
                    context.Response.Cookies.Append("session", session);
                }

                await Write(context, Page(new XElement("h1", "Willkommen"),
                    version1 ? new XElement("form", new XElement("input", new XAttribute("type", "hidden"), new XAttribute("name", "tkn"), new XAttribute("value", session))) : null));
                return;
            }

            var form = await context.Request.ReadFormAsync();
            var id = version1 ? (string)form["tkn"] : context.Request.Cookies["session"];
            if (id == null || !sessions.ContainsKey(id))
            {
                await Write(context, Error("Sitzung ungültig."));
                return;
            }

            await Write(context, Answer(form, id) ?? Error("Unbekannte Aktion."));
        }

        private XElement Answer(IFormCollection form, string session)
        {
            var now = DateTime.Now;
            var contract = int.TryParse(form["idx"], out var idx) && idx >= 0 && idx < Data.Contracts.Count ? Data.Contracts[idx] : null;
            switch ((string)form["action"])
            {
                case "showUserInfo":
                    return Page(Value("deviceid", Data.GatewayId),
                        Table("firmware", Data.Firmware.Select(f => new object[] { f.Component, f.Version, f.Hash })),
                        new XElement("pre", new XAttribute("id", "comprofile"), Convert.ToBase64String(Cms(
                            $"<com:profile xmlns:com=\"urn:k461-dke-de:com-1\" xmlns:ext=\"urn:k461-dke-de:extension-1\" xmlns:us=\"urn:k461-dke-de:user-1\">" +
                            $"<ext:logical_name>{Data.ConsumerId}.sm</ext:logical_name><us:password>{Data.Password}</us:password></com:profile>"))));
                case "showContracts":
                    return Page(Table("contracts", Data.Contracts.Select((c, i) => new object[] { i, c.TafName })));
                case "showContract" when contract != null:
                    return Page(
                        Value("taf", contract.TafId), Value("tafname", contract.TafName), Value("tid", "TID" + (idx + 1)),
                        Value("meteringpoint", contract.MeteringPointId), Value("description", contract.Description), Value("supplier", Data.SupplierId),
                        Value("begin", Time(contract.Begin + Activation)), Value("end", ""), Value("meters", contract.Meter),
                        Value("billingperiod", 1), Value("captureperiod", (int)DataSet.CapturePeriod.TotalSeconds), Value("maxstorage", 400), Value("profile", "P" + (idx + 1)),
                        new XElement("pre", new XAttribute("id", "tafcms"), Convert.ToBase64String(Cms(
                            $"<taf:profile xmlns:taf=\"urn:k461-dke-de:taf-1\" xmlns:ext=\"urn:k461-dke-de:extension-1\"><ext:logical_name>{Data.GatewayId}.{contract.TafName}</ext:logical_name></taf:profile>"))),
                        Table("billingperiods", BillingPeriods(contract, now)));
                case "showReadings" when contract != null:
                    var from = DateTimeOffset.Parse(form["from"], CultureInfo.InvariantCulture).LocalDateTime;
                    var to = DateTimeOffset.Parse(form["to"], CultureInfo.InvariantCulture).LocalDateTime;
                    return Page(Readings(contract, DataSet.ReadoutTimes(contract, from, to, now)));
                case "showCurrent" when contract != null:
                    return Page(Readings(contract, new[] { DataSet.LastCaptureTime(now) }));
                case "showLog":
                    var log = Data.Log(DateTimeOffset.Parse(form["from"], CultureInfo.InvariantCulture).LocalDateTime, DateTimeOffset.Parse(form["to"], CultureInfo.InvariantCulture).LocalDateTime);
                    return Page(Table("log", log.Select(e => new object[]
                        { e.RecordNumber, Time(e.LogEvent.Timestamp), e.LogEvent.Level.ToString().ToUpperInvariant(), (byte)e.LogEvent.Outcome, e.LogEvent.Text })));
                case "logout":
                    sessions.TryRemove(session, out _);
                    return Page(new XElement("h1", "Abgemeldet"));
                default:
                    return null;
            }
        }

        /// <summary>Rows of TTID, begin, end, running, day value: the monthly billing periods and the day values.</summary>
        private static IEnumerable<object[]> BillingPeriods(ContractData contract, DateTime now)
        {
            object[] Row(BillingPeriod p, int number, int taf6) => new object[] { $"{number}", Time(p.Begin), p.End == null ? "" : Time(p.End.Value), p.End == null ? 1 : 0, taf6 };
            return DataSet.BillingPeriods(contract, now).Select((p, i) => Row(p, i + 1, 0))
                .Concat(DataSet.DayPeriods(contract, now).Select((p, i) => Row(p, 1000 + i, 1)));
        }

        private XElement Readings(ContractData contract, IEnumerable<DateTime> times)
        {
            var obis = Data.Meter(contract.Meter).Obis;
            return Table("readings", times.Select(t => new object[] { obis, Time(t), Data.Value(contract, t), 72, 0, "0000" }));
        }

        /// <summary>The XML as CMS signed data, signed with the gateway's key.</summary>
        private byte[] Cms(string xml)
        {
            var certificate = new X509CertificateParser().ReadCertificate(standIn.Certificate.RawData);
            var generator = new CmsSignedDataGenerator();
            generator.AddSigner(DotNetUtilities.GetRsaKeyPair(standIn.Certificate.GetRSAPrivateKey()).Private, certificate, CmsSignedGenerator.DigestSha256);
            return generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(xml)), true).GetEncoded();
        }

        private static XElement Page(params object[] content)
        {
            return new XElement("html", new XElement("body", content));
        }

        private static XElement Error(string message) => Page(new XElement("div", new XAttribute("class", "error"), message));

        private static XElement Value(string id, object value) => new XElement("span", new XAttribute("id", id), value);

        private static XElement Table(string id, IEnumerable<object[]> rows)
        {
            return new XElement("table", new XAttribute("id", id), rows.Select(row => new XElement("tr", row.Select(cell => new XElement("td", cell)))));
        }

        private static string Time(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        private static async Task Write(HttpContext context, XElement page)
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync("<!DOCTYPE html>" + page.ToString(SaveOptions.DisableFormatting));
        }
    }
}
