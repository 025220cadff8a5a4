/*
 * Declares numeric code tables: the medium named by an OBIS group A value, and physical unit
 * codes, with explicit values so a received number casts straight to its member.
 */
namespace TRuDI.HanAdapter.EvteLix
{
    using Components;
    using JsonAdapter;
    using JsonAdapter.Requests;
    using JsonAdapter.SchemaClasses;
    using Logging;
    using Newtonsoft.Json;
    using System;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using TRuDI.HanAdapter.Interface;

    #region Displayed Object Identification System (DOBIS or OBIS) 

    #region ObisGroupA-Types

    /// <summary>
    /// Codes 2 and 3 have no member; casting them still succeeds, but Enum.IsDefined returns false
    /// and ToString yields the bare number.
    /// </summary>
    public enum eObisGroupATypes
    {
        GENERIC = 0,
        ELECTRICITY = 1,
        HEAT_COST_ALLOCATOR = 4,
        COOLING = 5,
        HEAT = 6,
        GAS = 7,
        WATER = 8,
        HOT_WATER = 9 
    } 

    #endregion

    #region physical units codes

    /// <summary>
    /// Gaps such as 39 to 42 behave the same way: a cast gives an unnamed value.
    /// </summary>
    public enum ePhysicalUnits
    {
        UNKNOWN = 0,
        Degree = 8,
        W = 27, /* Wirkleistung */
        VA = 28, /* Scheinleistung */
        var = 29, /* Blindleistung */
        Wh = 30, /* Wirkarbeit */
        VAh = 31, /* Scheinarbeit */
        varh = 32, /* Blindarbeit */
        A = 33, /* Strom */
        C = 34, /* Ladung */
        V = 35, /* Spannung */
        V_per_m = 36, /* Feldstaerke */
        F = 37, /* Kapazitaet */
        OHM = 38,
        H = 43, /* Induktivitaet */
        Hz = 44, /* Frequenz */
    }

    #endregion

    #endregion
}
