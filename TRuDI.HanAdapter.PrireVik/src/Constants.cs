/*
 * Holds a fixed lookup from the gateway's numeric consumer-log event codes to the German event
 * text, its outcome and its level.
 */
using System;
using System.Collections.Generic;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.PrireVik
{
    /// <summary>
    /// An indexer lookup of a code other than 1 to 5 throws KeyNotFoundException. TryGetValue
    /// reports such a code as missing instead.
    /// </summary>
    public static class Constants
    {
        /// <summary>The gateway's consumer-log event codes: text, outcome and level.</summary>
        public static readonly Dictionary<int, Tuple<string, Outcome, Level>> EventCodes = new Dictionary<int, Tuple<string, Outcome, Level>>
        {
            { 1, Tuple.Create("Anmeldung des Letztverbrauchers erfolgreich", Outcome.Success, Level.Info) },
            { 2, Tuple.Create("Anmeldung des Letztverbrauchers fehlgeschlagen", Outcome.Failure, Level.Warning) },
            { 3, Tuple.Create("Zählerstand gelesen", Outcome.Success, Level.Info) },
            { 4, Tuple.Create("Zeitsynchronisation fehlgeschlagen", Outcome.Failure, Level.Warning) },
            { 5, Tuple.Create("Kommunikation mit dem Zähler gestört", Outcome.Failure, Level.Error) },
        };
    }
}
