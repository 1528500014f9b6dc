/*
 * Tests that run against the shared Site fixture, so each sees the database the library opened
 * there and the threads it started. They read the effect of library calls back through Site's
 * Scalar, Row and Execute helpers, and use WaitFor or SetParam where a library thread must act
 * first. State a test changes, such as the language, the session time-out or the last action of
 * user 1, is put back in finally blocks, because every class in the collection shares the one
 * fixture.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;
using Bralavia.Architecture.DataAccess.WGDB;
using Bralavia.Architecture.DataAccess.WGDB.Enums;
using Bralavia.Architecture.DataAccess.WGDB.Structs;
using Bralavia.Core.DataAccess.WGDB;
using Xunit;

namespace WELVOLIA.Common.Tests
{
  /// <summary>
  /// The Site collection gives this class the same fixture instance as the other classes in it, and
  /// xUnit does not run them in parallel.
  /// </summary>
  [Collection("Site")]
  public class JobTests
  {
    [Fact]
    public void ConnectsAsTheConfiguredUserWithItsDecryptedPassword()
    {
      Assert.True(Wgdb.Initialized);

      using (SqlConnection _sql_conn = Wgdb.Connection())
      {
        Assert.Equal(ConnectionState.Open, _sql_conn.State);
        // The login is the configured WGROOT with the database id appended as _001, matching the
        // WGDB_001 database.
        Assert.Equal("WGROOT_001", new SqlConnectionStringBuilder(_sql_conn.ConnectionString).UserID);
        Assert.Equal("WGDB_001", _sql_conn.Database);
      }
    }

    [Fact]
    public void DbTrxCommitsAndRollsBackWhatWasNotCommitted()
    {
      String _insert = "INSERT INTO GUI_USERS (GU_USER_ID, GU_EXIT_CODE) VALUES (50, 0)";

      using (DbTrx _db_trx = new DbTrx())
      {
        // The insert reports one row, but with no Commit the dispose rolls it back, which the
        // count of 0 below checks.
        Assert.Equal(1, _db_trx.ExecuteNonQuery(new SqlCommand(_insert)));
      }
      Assert.Equal(0, (int)Site.Scalar("SELECT COUNT(*) FROM GUI_USERS WHERE GU_USER_ID = 50"));

      using (DbTrx _db_trx = new DbTrx())
      {
        _db_trx.ExecuteNonQuery(new SqlCommand(_insert));
        Assert.True(_db_trx.Commit());
        Assert.False(_db_trx.Commit());
      }
      Assert.Equal(1, (int)Site.Scalar("SELECT COUNT(*) FROM GUI_USERS WHERE GU_USER_ID = 50"));
    }

    [Fact]
    public void RegistersTheApplicationOnceAndKeepsItsLastAccess()
    {
      String _where = " FROM APPLICATIONS WHERE APP_NAME = 'BralaviaASGUI' AND APP_MACHINE = '" + Environment.MachineName + "'";

      // A library thread writes the application row, so the test polls for up to 15 seconds until
      // this machine has exactly one row.
      Assert.True(Site.WaitFor(() => (int)Site.Scalar("SELECT COUNT(*)" + _where) == 1));
      Assert.Equal("02.001", Site.Scalar("SELECT APP_VERSION" + _where));

      DateTime _first = (DateTime)Site.Scalar("SELECT APP_LAST_ACCESS" + _where);
      Assert.True(Site.WaitFor(() => (DateTime)Site.Scalar("SELECT APP_LAST_ACCESS" + _where) > _first));
      Assert.Equal(1, (int)Site.Scalar("SELECT COUNT(*)" + _where));
    }

    [Fact]
    public void ServerTimeCarriesTheServersOffset()
    {
      TimeSpan _offset = Wgdb.Now - DateTime.UtcNow;

      // The server runs 5:30 ahead of UTC, so Wgdb.Now leads UtcNow by about 330 minutes; the
      // range allows a minute either way.
      Assert.InRange(_offset.TotalMinutes, 329, 331);
    }

    [Fact]
    public void ReadsGeneralParametersTyped()
    {
      // These rows are read with no wait of their own; they rely on the reload that SetParam on
      // the following line waits for.
      Site.Execute("INSERT INTO GENERAL_PARAMS VALUES ('Test', 'Decimal', '2.75'), ('Test', 'Int64', '9000000000'), ('Test', 'Off', '0')");
      Site.Execute("INSERT INTO APPLICATIONS (APP_NAME, APP_MACHINE, APP_ALIAS) VALUES ('CASHIER', 'cash-01', 'Front desk')");
      Site.SetParam("Test", "Int", "42");

      Assert.Equal(42, GeneralParam.Get("Test", "Int", 0));
      Assert.Equal("Bralavia Centro", GeneralParam.Get("Site", "Name", ""));
      Assert.Equal(2.75m, GeneralParam.GetDecimal("Test", "Decimal", 0m));
      Assert.Equal(2.75m, (decimal)GeneralParam.Get("Test", "Decimal", default(Currency)));
      Assert.Equal(9000000000L, GeneralParam.Get("Test", "Int64", 0L));
      Assert.False(GeneralParam.Get("Test", "Off", true));
      Assert.Equal("17", Misc.ReadGeneralParams("Site", "Identifier"));
      // Aliases are keyed by $$ALIAS$$, the application name and the machine name, joined by dots,
      // with the machine in upper case.
      Assert.Equal("Front desk", GeneralParam.Dictionary.Create()["$$ALIAS$$.CASHIER.CASH-01"]);
    }

    [Fact]
    public void GeneralParameterBoundsAndDefaults()
    {
      Site.SetParam("Test", "Bounded", "42");
      Site.SetParam("Test", "Text", "abc");

      // 42 is below the minimum of 50, so the result is raised to 50; in the next call the maximum
      // of 40 lowers it to 40.
      Assert.Equal(50, GeneralParam.GetInt32("Test", "Bounded", 0, 50, 100));
      Assert.Equal(40, GeneralParam.GetInt32("Test", "Bounded", 0, 10, 40));
      Assert.Equal(7, GeneralParam.GetInt32("Test", "Text", 7));
      Assert.Equal(1.5m, GeneralParam.GetDecimal("Test", "Text", 1.5m));
      Assert.Equal("none", GeneralParam.GetString("Test", "Missing", "none"));
      Assert.Equal(3L, GeneralParam.GetInt64("Test", "Missing", 3L));
    }

    [Fact]
    public void ServesLocalisedStrings()
    {
      Assert.Equal("User session", Resource.String("STR_USER_SESSION"));
      Assert.Equal("String 'NO_SUCH_STRING' not found.", Resource.String("NO_SUCH_STRING"));
      Assert.Equal("String '5 of x' not found.", Resource.String("@p0 of @p1", 5, "x"));

      Site.SetParam("Cashier", "Language", "fr");
      try
      {
        // LanguageId is checked before Init, and the compare culture only after Init; the string
        // still comes back in English under fr.
        Assert.Equal(12, Resource.LanguageId);
        Resource.Init();
        Assert.Equal("fr", Resource.GetCompareInfo().Name);
        Assert.Equal("User session", Resource.String("STR_USER_SESSION"));
      }
      finally
      {
        Site.SetParam("Cashier", "Language", "en-US");
        Resource.Init();
      }
    }

    [Fact]
    public void SavesUserActivityWithTheLoginDataOfItsForm()
    {
      String _row = "SELECT GU_LAST_ACTION, GU_LOGON_COMPUTER, GU_LOGGED_IN, GU_GUI_LAST_LOGIN FROM GUI_USERS WHERE GU_USER_ID = 1";

      Users.SetLastAction(1, "Login", "BralaviaGUI");
      Users.SaveUserActivity();
      Object[] _login = Site.Row(_row);
      Assert.Equal("Login - BralaviaGUI", _login[0]);
      Assert.Equal(Environment.MachineName.ToUpper(), _login[1]);
      Assert.NotEqual(DBNull.Value, _login[2]);
      Assert.Contains("<IsLogged>true</IsLogged>", (String)_login[3]);

      Users.SetLastAction(1, "Logout", "Accounts");
      Users.SaveUserActivity();
      Object[] _logout = Site.Row(_row);
      Assert.Equal("Logout - Accounts", _logout[0]);
      Assert.Equal(DBNull.Value, _logout[2]);
      // Logout clears the login time but leaves the login XML written at login as it was.
      Assert.Equal(_login[3], _logout[3]);
    }

    [Fact]
    public void LogsOutAUserIdlePastTheSessionTimeOut()
    {
      String _title = null;
      Users.AutoLogoutEventHandler _handler = delegate(string title, string message) { _title = title; };
      Users.AutoLogout += _handler;
      try
      {
        Users.SetLastAction(1, "Login", "CASHIER");
        Users.CheckCurrentSession("CASHIER");
        Assert.Null(_title);

        // Below 5 minutes the time-out is 5 minutes: 3 idle minutes are not enough
        Site.SetParam("User", "SessionTimeOut.Cashier", "1");
        SetIdle(3);
        Users.CheckCurrentSession("CASHIER");
        Assert.Null(_title);

        // The application thread checks the session of BralaviaASGUI by itself
        SetIdle(30);
        Assert.True(Site.WaitFor(() => _title != null));
        Assert.Equal(Resource.String("STR_USER_SESSION"), _title);
      }
      finally
      {
        // The handler is detached and user 1 logged out with a 15-minute time-out again, so later
        // tests start from that state.
        Users.AutoLogout -= _handler;
        Users.SetLastAction(1, "Logout", "CASHIER");
        Site.SetParam("User", "SessionTimeOut.Cashier", "15");
      }
    }

    [Fact]
    public void RefusesALicenceThatIsAbsentOrUnsigned()
    {
      DateTime _not_valid_after;

      Site.Execute("DELETE FROM LICENCES");
      Assert.Equal(LicenseStatus.Invalid, Misc.CheckLicense(new Misc.LicenseParameters(), out _not_valid_after));

      // This licence carries no signature, so even when only the validity date is checked it is
      // refused.
      Site.Execute("INSERT INTO LICENCES VALUES (GETDATE(), '<Licence><SiteLicense SiteId=\"17\" LicenseNotValidAfter=\"2099-12-31\" /></Licence>')");
      Assert.Equal(LicenseStatus.Invalid, Misc.CheckLicense(new Misc.LicenseParameters { CheckOnlyValidDate = true }, out _not_valid_after));
    }

    /// <summary>
    /// Reads the private static MActionData object by reflection and, while holding its lock, sets
    /// its MLastActivity to Wgdb.Now minus the given minutes, so the session check sees user 1 as
    /// idle for that long.
    /// </summary>
    private static void SetIdle(int minutes)
    {
      Object _action_data = typeof(Users).GetField("MActionData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

      lock (_action_data)
      {
        _action_data.GetType().GetField("MLastActivity", BindingFlags.NonPublic | BindingFlags.Instance)
          .SetValue(_action_data, Wgdb.Now.AddMinutes(-minutes));
      }
    }
  }
}
