using System;
using System.Diagnostics;

namespace Bralavia.Architecture.DataAccess.WGDB.Log
{
  //
  // Log of the data-access layer, written through System.Diagnostics.Trace
  //
  public static class Log
  {
    public static void Message(String message)
    {
      Trace.TraceInformation(message);
    } // Message

    public static void Warning(String message)
    {
      Trace.TraceWarning(message);
    } // Warning

    public static void Error(String message)
    {
      Trace.TraceError(message);
    } // Error

    public static void Exception(Exception ex)
    {
      Trace.TraceError(ex.ToString());
    } // Exception
  } // Log
}
