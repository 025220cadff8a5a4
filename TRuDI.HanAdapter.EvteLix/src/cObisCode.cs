using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TRuDI.HanAdapter.EvteLix
{
  /// <summary>
  ///   Die Klasse <c>cObisCode</c> stellt einen ObisCode bereit.
  ///   Der OBIS-Code 1-0:1.8.1*255 wird als Objekt z.B. so angelegt:
  ///   MyVariable = new cObisCode(eObisGroupATypes.Electricity,1,8,1,255);
  /// </summary>
  /// <see cref="eObisGroupATypes" />
  /// <seealso cref="ICloneable" />
  /// <seealso cref="IEqualityComparer{T}" />
  /// <seealso cref="IEquatable{T}" />
  public class cObisCode : ICloneable, IEqualityComparer<cObisCode>, IEquatable<cObisCode>
  {
    #region class variables

    private byte _groupA;

    private byte _groupB;

    private byte _groupC;

    private byte _groupD;

    private byte _groupE;

    private byte _groupF;

    #endregion class variables

    #region Properties

    /// <summary>
    ///   WGDC-Sparte, basierend auf dem OBIS-Code
    /// </summary>
    /// <see cref="eObisGroupATypes" />
    public eObisGroupATypes ObisGroupAType => (eObisGroupATypes) _groupA;

    #endregion Properties

    #region Construktor

    /// <summary>
    ///   Neuen ObisCode erzeugen
    /// </summary>
    /// <param name="groupA">
    ///   Gruppe A
    ///   <see cref="eObisGroupATypes" />
    /// </param>
    /// <param name="groupB">Kanalnummer</param>
    /// <param name="groupC">Abstrakt bzw. Physikalischer Wert</param>
    /// <param name="groupD">Weiterverarbeitung nach IEC62056-62</param>
    /// <param name="groupE">Verdichtung und Tarifierung</param>
    /// <param name="groupF">Mehrfache Historienwerte</param>
    /// <see cref="eObisGroupATypes" />
    public cObisCode(eObisGroupATypes groupA, byte groupB, byte groupC, byte groupD, byte groupE, byte groupF = 255)
    {
      // Throws OverflowException when the enum value lies outside 0 to 255.
      _groupA = Convert.ToByte(groupA);
      _groupB = groupB;
      _groupC = groupC;
      _groupD = groupD;
      _groupE = groupE;
      _groupF = groupF;
    }

    public cObisCode(byte groupA, byte groupB, byte groupC, byte groupD, byte groupE, byte groupF = 255)
    {
      _groupA = groupA;
      _groupB = groupB;
      _groupC = groupC;
      _groupD = groupD;
      _groupE = groupE;
      _groupF = groupF;
    }

    /// <summary>
    /// Casts are unchecked by default, so out-of-range ints wrap silently, e.g. 256 becomes 0 and
    /// -1 becomes 255.
    /// </summary>
    public cObisCode(int groupA, int groupB, int groupC, int groupD, int groupE, int groupF = 255)
    {
      _groupA = (byte) groupA;
      _groupB = (byte) groupB;
      _groupC = (byte) groupC;
      _groupD = (byte) groupD;
      _groupE = (byte) groupE;
      _groupF = (byte) groupF;
    }

    /// <param name="groupA">
    ///   Gruppe A
    ///   <see cref="eObisGroupATypes" />
    /// </param>
    /// <param name="groupB">Kanalnummer</param>
    /// <param name="groupF">Mehrfache Historienwerte</param>
    /// <see cref="eObisGroupATypes" />
    public cObisCode(byte groupA, byte groupB, string strObisCtoE, byte groupF = 255)
    {
      _groupA = groupA;
      _groupB = groupB;
      _groupF = groupF;
      // Runs after A, B and F are set; on failure the constructor throws, so no half-built object
      // escapes.
      parseObisStringCtoE(strObisCtoE, ref _groupC, ref _groupD, ref _groupE);
    }

    public cObisCode(eObisGroupATypes groupA, byte groupB, string strObisCtoE, byte groupF = 255)
    {
      _groupA = Convert.ToByte(groupA);
      _groupB = groupB;
      _groupF = groupF;
      parseObisStringCtoE(strObisCtoE, ref _groupC, ref _groupD, ref _groupE);
    }

    public cObisCode(string strObisCode)
    {
      // Not anchored, so the first match anywhere in the string is used; values above 255 make
      // Convert.ToByte throw OverflowException.
      var r = new Regex(@"([0-9]{1,3})\-([0-9]{1,3}):([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\*([0-9]{1,3})");
      var m = r.Match(strObisCode);
      if (m.Success && m.Groups.Count == 7)
      {
        _groupA = Convert.ToByte(m.Groups[1].Value);
        _groupB = Convert.ToByte(m.Groups[2].Value);
        _groupC = Convert.ToByte(m.Groups[3].Value);
        _groupD = Convert.ToByte(m.Groups[4].Value);
        _groupE = Convert.ToByte(m.Groups[5].Value);
        _groupF = Convert.ToByte(m.Groups[6].Value);
        return;
      }

      // Fallback for the 12-character hex form produced by ToHexString; only lowercase digits
      // match, and characters after the first twelve are ignored.
      var r2 = new Regex(@"^[0-9a-f]{12}");
      var m2 = r2.Match(strObisCode);
      if (m2.Success && m2.Captures.Count == 1)
      {
        var hex = m2.Value;
        _groupA = Convert.ToByte(hex.Substring(0, 2), 16);
        _groupB = Convert.ToByte(hex.Substring(2, 2), 16);
        _groupC = Convert.ToByte(hex.Substring(4, 2), 16);
        _groupD = Convert.ToByte(hex.Substring(6, 2), 16);
        _groupE = Convert.ToByte(hex.Substring(8, 2), 16);
        _groupF = Convert.ToByte(hex.Substring(10, 2), 16);
        return;
      }

      // Reached when neither the dotted form nor the hex form matches, including an empty string.
      throw new ArgumentException($"Obiscode fehlerhaft: {strObisCode}");
    }

    #endregion Construktor

    #region Public Methods

    #region private Methods

    /// <summary>
    ///   interne Funktion zur Zerlegung des ObisCodes in C,D,E
    /// </summary>
    /// <param name="strObisCode">
    ///   ObisCode-Teil im Format:
    ///   <c>C.D.E</c>
    /// </param>
    private void parseObisStringCtoE(string strObisCode, ref byte groupC, ref byte groupD, ref byte groupE)
    {
      var teile = strObisCode.Split('.');
      if (teile.Length != 3)
        throw new ArgumentException($"Der String {strObisCode} ist im falschen Format");
      // Each part must be a decimal number from 0 to 255, otherwise Convert.ToByte throws
      // FormatException or OverflowException.
      groupC = Convert.ToByte(teile[0], 10);
      groupD = Convert.ToByte(teile[1], 10);
      groupE = Convert.ToByte(teile[2], 10);
    }

    #endregion private Methods

    #region ToString Implementationen

    /// <summary>
    ///   ToString();
    /// </summary>
    /// <returns>46-1:1.255.255*04</returns>
    public override string ToString()
    {
      // Decimal output, e.g. 1-0:1.8.1*255; the string constructor reads this form back.
      return
        $"{_groupA}-{_groupB}:{_groupC}.{_groupD}.{_groupE}*{_groupF}";
    }

    /// <summary>
    ///   In OBIS-Format als HEX
    /// </summary>
    /// <returns>09014d000216</returns>
    public string ToHexString()
    {
      // Two lowercase hex digits per group, e.g. 1-0:1.8.1*255 gives 0100010801ff, always 12
      // characters.
      return
        $"{_groupA:x02}{_groupB:x02}{_groupC:x02}{_groupD:x02}{_groupE:x02}{_groupF:x02}";
    }

    /// <summary>
    ///   Obis in ein Byte Array umwandeln.
    /// </summary>
    /// <returns>Byte-Array</returns>
    public byte[] ToByteArray()
    {
      return new[] {_groupA, _groupB, _groupC, _groupD, _groupE, _groupF};
    }

    #endregion ToString Implementationen

    #endregion Public Methods

    #region Interfaces

    #region ICloneable

    /// <summary>
    ///   Klonen eines Obis-Codes
    /// </summary>
    /// <returns>Obiscode</returns>
    /// <seealso cref="cObisCode" />
    /// <see cref="ICloneable" />
    public object Clone()
    {
      // A shallow copy is enough because all state is six value-type bytes.
      return MemberwiseClone();
    }

    #endregion ICloneable

    #region IEqualityComparer

    /// <summary>
    ///   Vergleiche c1 mit c2
    /// </summary>
    /// <param name="c1">ObisCode 1</param>
    /// <returns>true wenn identisch</returns>
    public bool IsEqualTo(cObisCode c1)
    {
      // Equality compares the hex strings, so two codes are equal exactly when all six groups
      // match; a null argument is unequal.
      var other = c1?.ToHexString();
      var own = ToHexString();
      return own.Equals(other);
    }

    /// <summary>
    ///   Vergleiche x mit y
    /// </summary>
    /// <param name="x">ObisCode 1</param>
    /// <param name="y">ObisCode 2</param>
    /// <returns>true wenn identisch</returns>
    /// <seealso cref="IEqualityComparer{T}" />
    public bool Equals(cObisCode x, cObisCode y)
    {
      var xHex = x.ToHexString();
      var yHex = y.ToHexString();
      return xHex.Equals(yHex);
    }

    /// <summary>
    ///   Hashwert generieren
    /// </summary>
    /// <returns>Hashwert Integer</returns>
    /// <seealso cref="cObisCode" />
    /// <seealso cref="IEqualityComparer{T}" />
    public int GetHashCode(cObisCode obj)
    {
      // Uses the same hex string as equality, keeping hash and Equals consistent for dictionary
      // keys.
      return obj.ToHexString().GetHashCode();
    }

    /// <summary>
    ///   Vergleiche mit anderem ObisCode
    /// </summary>
    /// <param name="other">Anderer ObisCode</param>
    /// <returns>true wenn gleich</returns>
    /// <seealso cref="cObisCode" />
    /// <see cref="IEquatable{T}" />
    public bool Equals(cObisCode other)
    {
      return IsEqualTo(other);
    }

    /// <summary>
    ///   Equals
    /// </summary>
    /// <param name="obj">Vergleichsobjekt</param>
    /// <returns>true wenn gleich</returns>
    public override bool Equals(object obj)
    {
      // An object of another type is unequal.
      return IsEqualTo(obj as cObisCode);
    }

    /// <summary>
    ///   HashCode bekommen
    /// </summary>
    /// <seealso cref="object.GetHashCode" />
    public override int GetHashCode()
    {
      // Must stay in step with IsEqualTo, since both are based on ToHexString.
      return ToHexString().GetHashCode();
    }

    #endregion IEqualityComparer

    #endregion Interfaces
  }
}
