using System;
using System.Globalization;
using System.Linq;
using TRuDI.Models;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.PrireVik.Model
{
    /// <summary>
    /// A meter of a contract: its local resource id, the OBIS code of its identification object
    /// ("class-id" and twelve hex digits) and its meter id.
    /// </summary>
    public class MeterDto
    {
        public string MeterLocalId { get; set; }
        public string Obis { get; set; }
        public string MeterDinId { get; set; }

        /// <summary>The medium, the OBIS value group A of the meter's object.</summary>
        public Kind ServiceCategoryKind
        {
            get
            {
                switch ((ObisMedium)byte.Parse(Obis.Split('-').Last().Substring(0, 2), NumberStyles.HexNumber))
                {
                    case ObisMedium.HeatCostAllocator:
                    case ObisMedium.Heat:
                        return Kind.heat;
                    case ObisMedium.Gas:
                        return Kind.gas;
                    case ObisMedium.WaterCold:
                    case ObisMedium.WaterHot:
                        return Kind.water;
                    case ObisMedium.Cooling:
                        return Kind.cooling;
                    case ObisMedium.Communication:
                        return Kind.communication;
                    default:
                        return Kind.electricity;
                }
            }
        }
    }
}
