/// <summary>
///   Class to get the country in which the Operating System is running, or
///   to get the user defined country.
/// </summary>
using System;
using System.Text;
using System.Runtime.InteropServices;
using Evritra.Tools.Logging;

namespace Evritra.QualityStats.Services.SystemInfo
{
  /// <summary>
  /// CountryInfo - Returns a two letter country id of the country the pc is located in or the current user has set.
  /// </summary>
  internal static class CountryInfo
  {
    #region Win32 API Constant Dectlarations
    /// <summary>
    /// Only GEOCLASS_NATION and GEO_ISO2 are used by the shown code; the other values are Win32
    /// GEOTYPE codes kept alongside them.
    /// </summary>
    const int GEOCLASS_NATION = 16;
    const int GEO_NATION = 0x0001;
    const int GEO_LATITUDE = 0x0002;
    const int GEO_LONGITUDE = 0x0003;
    const int GEO_ISO2 = 0x0004;
    const int GEO_ISO3 = 0x0005;
    const int GEO_RFC1766 = 0x0006;
    const int GEO_LCID = 0x0007;
    const int GEO_FRIENDLYNAME = 0x0008;
    const int GEO_OFFICIALNAME = 0x0009;
    const int GEO_TIMEZONES = 0x000A;
    const int GEO_OFFICIALLANGUAGES = 0x000B;
    #endregion

    #region Win32 API DLL Function calls

    #region Default Geo Id Calls

    /// <summary>
    /// Gets the Users Current Geo ID location.
    /// </summary>
    /// <param name="geoId">Geo Id to use.  Pass zero for default.</param>
    /// <returns>locale code ex. 0409 = United States</returns>
    [ DllImport( "kernel32.dll", EntryPoint = "GetUserGeoID" ) ]
    static extern Int32 GetUserGeoID( Int32 geoId );
    #endregion

    #region Get Geo Information

    /// <summary>
    /// Gets a 2 or 3 character country id for the country the user currently as setup.
    /// </summary>
    /// <param name="geoid">GEO Id.</param>
    /// <param name="GeoType">What information to return.</param>
    /// <param name="lpGeoData">Holder of the data.</param>
    /// <param name="cchData">Size of the buffer.</param>
    /// <param name="langid">Language to use when returning the data.</param>
    [ DllImport( "kernel32.dll", EntryPoint = "GetGeoInfo" ) ]
    static extern Int32 GetGeoInfo( Int32 geoid, Int32 GeoType, StringBuilder lpGeoData, Int32 cchData, Int32 langid );
    #endregion

    #region Get User Locale

    /// <summary>
    /// Gets the users current default locale id (LCID).
    /// </summary>
    /// <returns>locale code ex. 0409 = United States</returns>
    [ DllImport( "kernel32.dll", EntryPoint = "GetUserDefaultLCID" ) ]
    static extern Int32 GetUserDefaultLCID();
    #endregion



    #endregion

    /// <summary>
    /// Returns the Two Letter Country Id of the country the user has setup to use.
    /// </summary>
    /// <returns>Returns the Users set two letter country or blank if an error occurs.</returns>
    public static string GetUsersTwoLetterCountryCode()
    {
      // The capacity of 10 doubles as the buffer size passed to GetGeoInfo, enough for a
      // two-letter code and its terminator.
      StringBuilder _sb = new StringBuilder( 10 );
      try
      {
        // The constant passed here is GEOCLASS_NATION, so the geo id returned is the user's
        // nation.
        int _geoId = GetUserGeoID( GEOCLASS_NATION );
        int _locale = GetUserDefaultLCID();
        // The return value is ignored; on failure the builder stays empty and the method returns
        // an empty string, not null.
        GetGeoInfo( _geoId, GEO_ISO2, _sb, _sb.Capacity, _locale );
      }
      catch ( Exception _ex )
      {
        // Return a blank string here.
        Logger.Log(Logger.LogSeverity.Information, "Exception occurred in DownloadSubscriptionFile: {0}", _ex.Message);
      }
      // Any exception is logged and swallowed, so callers always get a string, possibly empty.
      return _sb.ToString();
    }
  }
}
