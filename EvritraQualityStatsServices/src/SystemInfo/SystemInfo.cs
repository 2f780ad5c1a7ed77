using System;
using System.Management;
using System.Text;
using System.Globalization;

namespace Evritra.QualityStats.Services.SystemInfo
{
  /// <summary>
  /// Gets the system information for the local computer.
  /// </summary>
  internal sealed class SystemInfo
  {
    private const byte NULL = 0x0;
    private byte[] raw;

    /// <summary>
    /// Model Number of the local computer.
    /// </summary>
    internal string modelNumber { get; private set; }

    /// <summary>
    /// Serial Number of the local computer.
    /// </summary>
    internal string serialNumber { get; private set; }

    /// <summary>
    /// Brand Name of the local computer.
    /// </summary>
    internal string brand { get; private set; }

    /// <summary>
    /// Family Name of the local computer.
    /// </summary>
    internal string family { get; private set; }

    /// <summary>
    /// Sub Brand of the local computer.
    /// </summary>
    internal string subbrand { get; private set; }

    /// <summary>
    /// The OS of the local computer.
    /// </summary>
    internal string os { get; private set; }

    /// <summary>
    /// The locale of the local computer.
    /// </summary>
    internal string locale { get; private set; }

    /// <summary>
    /// The country of the local computer.
    /// </summary>
    internal string country { get; private set; }

    /// <summary>
    /// Initializes a new instance of the SystemInfo class.
    /// </summary>
    /// <param name="SaveInRegistry">boolean operation to register brand, family and subbrand.</param>
    internal SystemInfo(bool SaveInRegistry = false)
    {
      raw = null;
      modelNumber = null;
      serialNumber = null;
      brand = null;
      subbrand = null;
      family = null;
      // Country and language come from the .NET current region and culture, not from CountryInfo,
      // and are set before any firmware read so they are filled even if parsing fails.
      country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
      locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

      try
      {
        /* This is a read of the dmi via exported system firmware table*/
        raw = SafeNativeMethods.ReadSMBiosTable();

        // The WMI query is used only when the firmware table read gives nothing.
        if ( null == raw || 0 >= raw.Length )
        {
          /* reading via wmi in win8 */
          GetSMBiosTableFromWMI();
        }

        ParseSMBiosTable();
        // When no subbrand is known, the first word of the family name is used, so "ThinkPad X1"
        // gives "ThinkPad".
        if ( null == subbrand && null != family )
        {
          /* assigining subbrand to the first portion of family when subbrand is null */
          subbrand = family.Split( new char[]{ ' ' } )[0];
        }

        // A brand that is already set is kept; otherwise it is inferred from substrings of
        // subbrand, and anything unmatched becomes "Other".
        if ( null != subbrand && null == brand )
        {
          if ( subbrand.Contains( "Think" ) )
          {
            brand = "Think";
          }
          else if( subbrand.Contains( "Idea" ) )
          {
            // A subbrand containing "Idea" also maps to "Think" here.
            brand = "Think";
          }
          else if ( subbrand.Contains( "Evritra" ) )
          {
            brand = "Evritra";
          }
          else if ( subbrand.Contains( "NEC" ) )
          {
            brand = "NEC";
          }
          else if ( subbrand.Contains( "Medion" ) )
          {
            brand = "Medion";
          }
          else
          {
            brand = "Other";
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Parse Type 0 SMBios structure to get enclosureType and brand Type
    /// </summary>
    /// <param name="curLen">current structure head pointer</param>
    /// <param name="enclosureType">enclosure type in type 0 structure</param>
    /// <param name="brandType">brand type in type 0 structure</param>
    void ParseType0SMBiosStructure( int curLen, out byte enclosureType, out byte brandType )
    {
      enclosureType = 0;
      brandType = 0;

      try
      {
        /* enclosure bits 4 bitwise and 0x7 */
        enclosureType = (byte)( raw[curLen + 0x10] & 0x07 );
        /* brand bits 4 bitwise and 0xF8 shifted right by 3*/
        brandType = (byte)( ( raw[curLen + 0x10] & 0xF8 ) >> 3 );
      }
      catch
      {
      }
    }

    /// <summary>
    /// Parse Type 1 SMBios structure to get modelNumber, serialNumber and family.
    /// </summary>
    /// <param name="curLen">current structure head pointer</param>
    /// <param name="serial_type1">serialnumber if brand type not config for ideapad</param>
    void ParseType1SMBiosStructure(int curLen, out string serial_type1)
    {
        if (null == modelNumber)
      {
        // Bytes 5, 6 and 7 hold 1-based string indexes into the string area that follows the
        // formatted part of the structure; a zero index gives null.
        modelNumber = GetString(raw[curLen + 5], curLen);
      }
      serial_type1 = GetString( raw[curLen + 7], curLen );
        if ( family == null )
        {
            family = GetString( raw[curLen + 6], curLen );
            if ( string.IsNullOrEmpty( family ) )
            {
                // If the string at index byte 6 is empty, the string at index byte 26 is tried
                // instead.
                family = GetString( raw[curLen + 26], curLen );
            }
        }
    }

    /// <summary>
    /// Parses the System Management BIOS Table 
    /// </summary>
    private void ParseSMBiosTable()
    {
      byte enclosure = 0;
      byte brandType = 0;
      string serial_type1 = null;
      string serial_type2 = null;

      if ( null == raw || 0 == raw.Length )
      {
        return;
      }

      /* mandatory SMBIOS Struture types :
         Type 0	— BIOS
         Type 1	— System
         Type 2 — BaseBoard
         Type 3	– Enclosure
      */
      int count = 0;
      // Each step moves past the formatted part and its double-NUL-terminated string area; a
      // malformed table can read past the end, and the exception is caught by the constructor.
      for ( int curLen = 0 ; curLen < raw.Length ; curLen += GetLengthOfStructure( curLen ) )
      {
        if ( raw[curLen] == 0 )
        {
          /* Type 0 structure */
          ParseType0SMBiosStructure( curLen, out enclosure, out brandType );
          count++;
          // Parsing stops after three of the type 0, 1 and 2 structures have been seen, counted
          // together, so a repeated type takes up a slot.
          if ( count >= 3 )
          {
            break;
          }
        }
        else if ( 1 == raw[curLen] )
        {
          ParseType1SMBiosStructure( curLen, out serial_type1 );
          count++;
          if ( count >= 3 )
          {
            break;
          }
        }
        else if ( 2 == raw[curLen] )
        {
          /* Type 2 structure */
          serial_type2 = GetString( raw[curLen + 7], curLen );

          count++;
          if ( count >= 3 )
          {
            break;
          }
        }
      }
      if ( null == serialNumber )
      {
        // The type 2 (base board) serial is used only when the type 0 byte decodes as brand 3 with
        // enclosure 2; otherwise the type 1 serial is used.
        if( IsIdeaPad( brandType, enclosure ) )
        {
          serialNumber = serial_type2;
          return;
        }
        serialNumber = serial_type1;
      }

    }

    /// <summary>
    /// Check whether the machine is ideapad by brand type and enclosure.
    /// </summary>
    /// <param name="_brandType">brand type in type 0 structure</param>
    /// <param name="_enclosureType">encolusre in type 0 structure</param>
    /// <returns>true if whether the machine is idepad, false otherwise</returns>
    private bool IsIdeaPad( byte _brandType, byte _enclosureType )
    {
        return 3 == _brandType && 2 == _enclosureType;
    }

    /// <summary>
    /// Computes a specific structure type 2 to 127 length including the string.
    /// </summary>
    /// <param name="p">current structure head pointer</param>
    /// <returns>type structure total length</returns>
    private int GetLengthOfStructure(int p)
    {
      // Byte 1 holds the formatted length; the scan then looks for the two NULs that end the
      // string set, so a structure with no strings, "00 00", adds 2.
      int len = raw[p + 1];
      while ( NULL != raw[p + len] || NULL != raw[p + len + 1] )
      {
        len++;
      }
      return ( len + 2 );
    }

    /// <summary>
    /// Gets the string (index) by traversing the SMBios table.
    /// </summary>
    /// <param name="strNum">The string index.</param>
    /// <param name="p">Current type structure head pointer.</param>
    /// <returns>The string contained in the string table.</returns>
    private string GetString(int strNum, int p)
    {
      int currentStringIndex = 1;
      p += raw[p + 1];
      // Index 0 or an empty string set means "no string", returned as null.
      if ( strNum == 0 || NULL == raw[p] )
        return null;
      /* traverse through the list of null terminated strings */
      while ( currentStringIndex != strNum )
      {
        while ( NULL != raw[p] )
        {
          p++;
        }
        // Steps over the terminating NUL to the start of the next string.
        p++;
        currentStringIndex++;
      }
      int strLen = 0;
      while ( NULL != raw[p + strLen] )
      {
        strLen++;
      }
      if ( 0 != strLen )
        return Encoding.ASCII.GetString( raw, p, strLen );
      else
        return null;
    }

    /// <summary>
    /// Gets the Desktop Management BIOS table from the WMI.
    /// </summary>
    /// <returns>boolean flag indicating whether the structure was found.</returns>
    private bool GetSMBiosTableFromWMI()
    {
      bool isFound = false;
      // The first row of MSSMBios_RawSMBiosTables is taken; its SMBiosData is used in place of the
      // firmware table as returned by ReadSMBiosTable.
      ManagementObjectSearcher searcher = new ManagementObjectSearcher( @"root\WMI", "SELECT SMBiosData FROM MSSMBios_RawSMBiosTables" );
      ManagementObjectCollection result = searcher.Get();
      try
      {
        if ( result != null )
        {
          foreach ( ManagementObject collection in result )
          {
            raw = (byte[])collection["SMBiosData"];
            break;
          }
        }
        if ( null != raw && 0 < raw.Length )
        {
          isFound = true;
        }
      }
      catch
      {
      }
      finally
      {
        // The collection is disposed; the searcher itself is not.
        if ( null != result )
          result.Dispose();
      }
      return isFound;
    }
  }

}
