namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// The tariff use case; the value is the TAF number. The second set of names are the same
    /// TAFs under another maker's names.
    /// </summary>
    public enum TafId
    {
        Taf1 = 1,
        Taf6 = 6,
        Taf7 = 7,

        Import_dependent = Taf1,
        Import_independent = 2,
        DailyValue = Taf6,
        Export_and_Import_independent = Taf7,
    }
}
