/*
 * Turns contract data into German labels for the contracts page: the medium's name, a TAF title, a
 * grouped meter id and whether a billing period is closed.
 */
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;

namespace TRuDI.Backend.Utils
{
    /// <summary>What the contracts page shows of a contract, its meters and periods.</summary>
    public static class ContractExtensions
    {
        /// <summary>The German name of the contract's medium.</summary>
        public static string GetMedium(this ContractInfo contract)
        {
            // Medium comes from the first digit of the first meter id. With no meters, a non-digit
            // start or an unnamed digit such as 2, the result is "Unbekannt".
            switch (contract.Medium)
            {
                case ObisMedium.Electric:
                    return "Strom";
                case ObisMedium.Gas:
                    return "Gas";
                case ObisMedium.Heat:
                    return "Wärme";
                case ObisMedium.HeatCostAllocator:
                    return "Heizkostenverteiler";
                case ObisMedium.Cooling:
                    return "Kälte";
                case ObisMedium.WaterCold:
                    return "Kaltwasser";
                case ObisMedium.WaterHot:
                    return "Warmwasser";
                case ObisMedium.Communication:
                    return "Kommunikation";
                default:
                    return "Unbekannt";
            }
        }

        public static string TafToFriendlyName(this TafId tafId)
        {
            // Import_independent is the only name for 2, so it gets the TAF-2 title. A value
            // without a case, such as 3, prints just "TAF-3".
            switch (tafId)
            {
                case TafId.Taf1:
                    return "TAF-1: Datensparsamer Tarif";
                case TafId.Import_independent:
                    return "TAF-2: Zeitvariabler Tarif";
                case TafId.Taf6:
                    return "TAF-6: Abruf von Messwerten im Bedarfsfall";
                case TafId.Taf7:
                    return "TAF-7: Zählerstandsgangmessung";
                default:
                    return $"TAF-{(int)tafId}";
            }
        }

        /// <summary>A 14-character meter id in its groups (medium, maker, block, number): "1 EMH 00 12345678".</summary>
        public static string ToFormattedDeviceId(this string deviceId)
        {
            // Any other length, or null, returns the id unchanged; "1ABC0012345678" becomes "1 ABC
            // 00 12345678".
            return deviceId?.Length == 14 ? $"{deviceId.Substring(0, 1)} {deviceId.Substring(1, 3)} {deviceId.Substring(4, 2)} {deviceId.Substring(6)}" : deviceId;
        }

        /// <summary>
        /// A period with no end is still running, so it shows as not completed ("Nein").
        /// </summary>
        public static string IsCompletedText(this BillingPeriod billingPeriod) => billingPeriod.End == null ? "Nein" : "Ja";
    }
}
