using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.PrireVik.Model
{
    /// <summary>A COSEM scaler and unit pair.</summary>
    public class ScalerUnit
    {
        public short Scaler { get; set; }

        /// <summary>The COSEM unit code, e.g. 30 for Wh.</summary>
        public int UnitEnum { get; set; }

        public Uom TrudiUom => XmlParser.MapUnitEnum(UnitEnum);
    }
}
