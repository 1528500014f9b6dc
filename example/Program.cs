/*
 * Exercises the WGDB library once from a console entry point. It names the application, hooks the
 * status and auto-logout events, and starts the database module. It then waits for the status
 * handler to see an open connection before it reads the server time, resources, general
 * parameters, user activity, the application registration and the licence.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Bralavia.Architecture.DataAccess.WGDB;
using Bralavia.Core.DataAccess.WGDB;

namespace Example
{
  //
  // A caller of the library: connects from its SiteConfig, then uses each part once and ends.
  //
  public static class Program
  {
    public static void Main()
    {
      // Set by the status handler once a connection reports Open; Main blocks on it before any
      // query runs.
      ManualResetEvent _opened = new ManualResetEvent(false);
      DateTime _not_valid_after;

      Wgdb.SetApplication("CASHIER", "01.002");
      // Subscribed before InitDB, so a status change raised while the module starts still reaches
      // this handler.
      Wgdb.OnStatusChanged += delegate
      {
        using (SqlConnection _sql_conn = Wgdb.Connection())
        {
          if (_sql_conn.State == ConnectionState.Open)
          {
            _opened.Set();
          }
        }
      };
      Users.AutoLogout += delegate(string title, string message)
      {
        Console.WriteLine("Auto logout: " + title + message.Replace("\n", " "));
      };

      new WGDBModuleContext().InitDB();

      // Waits at most 60000 ms; if no signal arrives, the process ends with exit code 1.
      if (!_opened.WaitOne(60000))
      {
        Console.WriteLine("The database did not open.");
        Environment.Exit(1);
      }

      Console.WriteLine("Server time: " + Wgdb.Now.ToString("yyyy-MM-dd HH:mm:ss"));

      Resource.Init();
      Console.WriteLine("Language id: " + Resource.LanguageId + ", session title: " + Resource.String("STR_USER_SESSION"));
      Console.WriteLine("Site name: " + GeneralParam.GetString("Site", "Name", "?"));
      Console.WriteLine("Max terminals (1..100): " + GeneralParam.GetInt32("Site", "MaxTerminals", 0, 1, 100));
      Console.WriteLine("Minimum bet: " + GeneralParam.GetDecimal("Cashier", "MinimumBet", 0m));
      Console.WriteLine("Allow anonymous: " + GeneralParam.Get("Cashier", "AllowAnonymous", false));

      Users.SetLastAction(1, "Login", "CASHIER");
      Users.SaveUserActivity();
      Users.CheckCurrentSession("CASHIER");
      Console.WriteLine("GUI_USERS: " + Query("SELECT GU_LAST_ACTION, GU_LOGON_COMPUTER, GU_CASHIER_LAST_LOGIN FROM GUI_USERS WHERE GU_USER_ID = 1"));

      // The application thread registers this application within a few seconds
      String _application = "";
      // Polls up to 50 times at 200 ms each, about 10 seconds in all, and stops once Query returns
      // any text.
      for (int _try = 0; _try < 50 && _application == ""; _try++)
      {
        Thread.Sleep(200);
        _application = Query("SELECT APP_NAME, APP_VERSION, APP_MACHINE, APP_LAST_ACCESS FROM APPLICATIONS");
      }
      Console.WriteLine("APPLICATIONS: " + _application);

      Console.WriteLine("Licence: " + Misc.CheckLicense(new Misc.LicenseParameters(), out _not_valid_after));

      // Environment.Exit ends the process even if library threads are still running.
      Environment.Exit(0);
    }

    private static String Query(String sql)
    {
      // ExecuteReader needs an open connection, so this relies on Wgdb.Connection() returning one
      // already opened.
      using (SqlConnection _sql_conn = Wgdb.Connection())
      using (SqlCommand _sql_cmd = new SqlCommand(sql, _sql_conn))
      using (SqlDataReader _reader = _sql_cmd.ExecuteReader())
      {
        String _row = "";

        while (_reader.Read())
        {
          for (int _idx = 0; _idx < _reader.FieldCount; _idx++)
          {
            // Columns are joined with " | ", but consecutive rows are appended with no separator,
            // so a result with no rows stays "".
            _row += (_idx > 0 ? " | " : "") + _reader.GetValue(_idx);
          }
        }

        return _row;
      }
    }
  }
}
