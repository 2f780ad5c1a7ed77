/*
 * Reads the raw SMBIOS firmware table into a managed array. ReadSMBiosTable calls
 * GetSystemFirmwareTable twice: first with no buffer to learn the size, then into unmanaged memory
 * of that size. It returns the bytes after the 8-byte header, or null on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.QualityStats.Services.SystemInfo
{
  /// <summary>
  /// Contains type library/extern method signatures required for the SystemInfo class.
  /// </summary>
  internal static class SafeNativeMethods
  {
    internal const int WM_CLOSE = 0x10;
    /// <summary>
    /// Packs the four characters into one uint, with the first character in the top byte, to form
    /// the firmware table provider signature.
    /// </summary>
    internal const uint RSMB = ( 'R' << 24 ) | ( 'S' << 16 ) | ( 'M' << 8 ) | ( 'B' << 0 );

    [DllImport( "user32.dll" )]
    internal static extern IntPtr SendMessage( IntPtr hWnd, Int32 Msg, IntPtr wParam, IntPtr lParam );

    [DllImport( "user32.dll" )]
    internal static extern IntPtr FindWindow( String lpClassName, String lpWindowName );

    [DllImport( "secur32.dll", CharSet = CharSet.Auto )]
    internal static extern int GetUserNameEx( int nameFormat, StringBuilder userName, ref uint userNameSize );

    [DllImport( "kernel32.dll" )]
    internal static extern uint GetSystemFirmwareTable( [In] uint signature, [In] uint tableID, [Out] IntPtr buffer, [In] uint bufferSize );

    /// <returns>returns an SMBIOS structure table on success or null on failure.</returns>
    internal static byte[] ReadSMBiosTable()
    {
      byte[] result = null;
      IntPtr buf = IntPtr.Zero;
      try
      {
        uint len = SafeNativeMethods.GetSystemFirmwareTable( RSMB, 0, IntPtr.Zero, 0 );
        if ( 0 < len )
        {
          buf = Marshal.AllocHGlobal( (int)len );
          uint gotlen = SafeNativeMethods.GetSystemFirmwareTable( RSMB, 0, buf, len );
          // Any length other than the size reported by the first call leaves result null.
          if ( 0 < gotlen && len == gotlen )
          {
            // Drops the 8-byte header, so a 100-byte table yields 92 bytes.
            result = new byte[len - 8];
            /* skipping SMBIOS table structre header*/
            Marshal.Copy( new IntPtr( buf.ToInt64() + 8 ), result, 0, (int)len - 8 );
          }
          Marshal.FreeHGlobal( buf );
          // Zeroing buf keeps the finally block from freeing it a second time.
          buf = IntPtr.Zero;
        }
      }
      catch
      {
        result = null;
      }
      finally
      {
        try
        {
          if ( IntPtr.Zero != buf )
          {
            Marshal.FreeHGlobal( buf );
            buf = IntPtr.Zero;
          }
        }
        catch
        { }
      }
      return ( result );
    }
  }
}
