// Stand-in for a smart meter gateway (a device), not a gateway: picks the answers of the vendor
// it stands in for.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace SmgwStandIn
{
    public static class Vendors
    {
        public static RequestDelegate For(GatewayStandIn standIn)
        {
            switch (standIn.Vendor)
            {
                case "Synonix":
                    return new Synonix(standIn).Handle;
                case "MibeLor":
                    return new MibeLor(standIn).Handle;
                case "Renvavio":
                    return new Renvavio(standIn).Handle;
                case "PrireVik":
                    return new PrireVik(standIn).Handle;
                case "Caltetia":
                    return new Caltetia(standIn).Handle;
                case "EvteLix":
                    return new EvteLix(standIn).Handle;
                default:
                    throw new ArgumentException($"No stand-in for the vendor {standIn.Vendor}");
            }
        }

        public static async Task WriteXml(HttpContext context, XDocument doc)
        {
            context.Response.ContentType = "application/xml";
            await context.Response.WriteAsync(doc.Declaration + doc.ToString(SaveOptions.DisableFormatting));
        }

        public static async Task<XDocument> ReadXml(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            return XDocument.Parse(await reader.ReadToEndAsync());
        }
    }
}
