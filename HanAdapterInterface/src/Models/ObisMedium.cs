namespace TRuDI.Models
{
    /// <summary>
    /// The medium, as OBIS value group A.
    /// </summary>
    public enum ObisMedium
    {
        Electric = 1,
        HeatCostAllocator = 4,
        Cooling = 5,
        Heat = 6,
        Gas = 7,
        WaterCold = 8,
        WaterHot = 9,
        Communication = 15,
    }
}
