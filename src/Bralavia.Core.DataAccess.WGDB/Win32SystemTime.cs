/*
 * Converts a DateTime field by field into the sequential SYSTEMTIME layout and passes it by
 * reference to kernel32's SetLocalTime to set the host clock.
 */
using System;
using System.Runtime.InteropServices;

namespace Bralavia.Core.DataAccess.WGDB
{
  //
  // Windows' SYSTEMTIME, to set the local clock through kernel32 (Windows host only)
  //
  [StructLayout(LayoutKind.Sequential)]
  internal struct Win32SystemTime
  {
    public ushort Year;
    public ushort Month;
    public ushort DayOfWeek;
    public ushort Day;
    public ushort Hour;
    public ushort Minute;
    public ushort Second;
    public ushort Milliseconds;

    public static Win32SystemTime Create(DateTime dateTime)
    {
      Win32SystemTime _system_time;

      _system_time.Year = (ushort)dateTime.Year;
      _system_time.Month = (ushort)dateTime.Month;
      // The cast numbers Sunday as 0 through Saturday as 6.
      _system_time.DayOfWeek = (ushort)dateTime.DayOfWeek;
      _system_time.Day = (ushort)dateTime.Day;
      _system_time.Hour = (ushort)dateTime.Hour;
      _system_time.Minute = (ushort)dateTime.Minute;
      _system_time.Second = (ushort)dateTime.Second;
      _system_time.Milliseconds = (ushort)dateTime.Millisecond;

      return _system_time;
    } // Create

    /// <summary>
    /// SetLastError keeps the Win32 error, so a false return can be explained through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetLocalTime(ref Win32SystemTime systemTime);
  } // Win32SystemTime
}
