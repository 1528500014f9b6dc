/*
 * Holds process-wide connection settings for one client database and keeps them current with two
 * background threads. Init loads the version and login tables through a fixed public login.
 * ConnectAs then builds the pooled connection string for the chosen account from those tables; for
 * WGROOT it first brings the schema to the expected build. It starts one thread that probes the
 * server, tracks its clock offset and reports link changes. A second thread records this instance
 * in APPLICATIONS and drives the session check for BralaviaASGUI.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Bralavia.Architecture.DataAccess.WGDB;
using Log = Bralavia.Architecture.DataAccess.WGDB.Log.Log;

namespace Bralavia.Core.DataAccess.WGDB
{
  public static class Wgdb
  {
    private static int _mClientId;
    /// <summary>
    /// Build that ValidateDbVersion upgrades lower builds toward, one step at a time; a higher
    /// build is refused.
    /// </summary>
    private static int _expectedDbVersion = 100;
    private static string _appName = "UNKNOWN";
    private static string _appVersion = "00.000";
    private static string _loginName = "<None>";
    /// <summary>
    /// Counts successful passes of the application-version thread between session checks.
    /// </summary>
    private static int _mTimesToUpdate;
    private static int _foundDbVersion;
    private static bool _dbInitialized;

    private static string _mConnectionString;
    private static String _mDataSource = String.Empty;
    private static String _dbCatalog = String.Empty;

    private static string _mServer1;
    private static string _mServer2;
    /// <summary>
    /// Local clock minus server clock, set on each successful probe; zero until then, so Now equals
    /// local time before the first probe.
    /// </summary>
    private static TimeSpan _mTimespan;
    /// <summary>
    /// Filled by Init with table 0 from DB_VERSION and table 1 from DB_USERS; BuildConnectionString
    /// reads account passwords from table 1.
    /// </summary>
    private static DataSet _ds = new DataSet();
    private static ReaderWriterLock _dbLock;
    /// <summary>
    /// Starts as Connecting, a value the connection thread never assigns, so its first pass always
    /// raises OnStatusChanged.
    /// </summary>
    private static ConnectionState _mConnState = ConnectionState.Connecting;
    private const int MaxDisconnectedTicks = 60000; // 1 minute without an open connection
    /// <summary>
    /// Starts at type initialization, so the one-minute limit also counts from startup until the
    /// first open probe.
    /// </summary>
    private static int _lastConnectedTick = Environment.TickCount;

    public delegate void StatusChangedHandler();

    /// <summary>
    /// Raised on the connection thread, not the UI thread; exceptions thrown by handlers are
    /// swallowed.
    /// </summary>
    public static event StatusChangedHandler OnStatusChanged;

    public static Boolean Initialized
    {
      get { return _dbInitialized; }
    }

    // Server time: local time corrected by the offset seen by the connection thread
    public static DateTime Now
    {
      // With a local clock of 10:00:05 and a server at 10:00:00, the offset is 5 s and this
      // returns server-aligned time.
      get { return DateTime.Now.Subtract(_mTimespan); }
    }

    public static Boolean DisconnectedForLongTime()
    {
      return Misc.GetElapsedTicks(_lastConnectedTick) > MaxDisconnectedTicks;
    }

    /// <summary>
    /// Appends the client id as eight digits to a fixed text, then adds each byte's index to that
    /// byte, wrapping within a byte; Iv does the same with the digits alone, giving 8 bytes.
    /// </summary>
    private static byte[] Key(int clientId)
    {
      int i;
      String keyStr = "<SECRET>" + clientId.ToString("00000000");
      byte[] key = System.Text.Encoding.UTF8.GetBytes(keyStr);
      for (i = 0; i < key.Length; i++)
        key[i] = (byte)(key[i] + i);

      return key;
    }
    private static byte[] Iv(int clientId)
    {
      int i;
      String ivStr = clientId.ToString("00000000");
      byte[] iv = System.Text.Encoding.UTF8.GetBytes(ivStr);
      for (i = 0; i < iv.Length; i++)
        iv[i] = (byte)(iv[i] + i);

      return iv;
    }
    /// <summary>
    /// Reads at most 40 decrypted bytes. The first byte is the text length and the text follows it,
    /// so a first byte of 8 decodes bytes 1..8 as UTF-8.
    /// </summary>
    private static String DecryptUserPassword(int clientId, byte[] cryptedPassword)
    {
      byte[] key = Key(clientId);
      byte[] iv = Iv(clientId);
      TripleDES triple_des = new TripleDESCryptoServiceProvider();

      MemoryStream memory_decrypt_stream = new MemoryStream(cryptedPassword, 0, cryptedPassword.Length, false);
      CryptoStream crypt_decrypt_stream = new CryptoStream(memory_decrypt_stream, triple_des.CreateDecryptor(key, iv), CryptoStreamMode.Read);

      byte[] decrypted_password = new byte[40];

      crypt_decrypt_stream.Read(decrypted_password, 0, decrypted_password.Length);
      crypt_decrypt_stream.Close();
      memory_decrypt_stream.Close();

      return System.Text.Encoding.UTF8.GetString(decrypted_password, 1, decrypted_password[0]);
    }

    private static string BuildConnectionString(String userBaseName)
    {
      // Both tables from Init must be present; otherwise the process waits 5 seconds and exits.
      if (_ds.Tables.Count != 2)
      {
        Thread.Sleep(5000);
        Environment.Exit(0);
        return "";
      }

      // The client id becomes three digits, e.g. "WGROOT" with client 7 gives "WGROOT_007", and
      // the catalog becomes "WGDB_007".
      String userName = userBaseName + "_" + _mClientId.ToString("000");

      // Quotes are doubled so the name stays a literal inside the DataTable.Select filter.
      DataRow[] user_view = _ds.Tables[1].Select("du_username = '" + userName.Replace("'", "''") + "'");

      if (user_view == null || user_view.Length == 0)
      {
        Log.Message("Table Users, User Not Found: " + userName);
        Thread.Sleep(5000);
        Environment.Exit(0);
        return "";
      }

      byte[] du_password = (Byte[])user_view[0]["du_password"];


      // Server 2 is the failover partner; unlike Init's unpooled login, this string pools 10 to
      // 500 connections.
      SqlConnectionStringBuilder _sql_conn_str = new SqlConnectionStringBuilder();

      _sql_conn_str.ConnectTimeout = 30;
      _sql_conn_str.DataSource = _mServer1;
      _sql_conn_str.FailoverPartner = _mServer2;
      _sql_conn_str.InitialCatalog = "WGDB_" + _mClientId.ToString("000");
      _sql_conn_str.IntegratedSecurity = false;
      _sql_conn_str.UserID = userName;
      _sql_conn_str.Password = DecryptUserPassword(_mClientId, du_password);
      _sql_conn_str.Pooling = true;
      _sql_conn_str.AsynchronousProcessing = true;
      _sql_conn_str.MaxPoolSize = 500;
      _sql_conn_str.MinPoolSize = 10;

      return _sql_conn_str.ConnectionString;
    }


    /// <summary>
    /// Both threads read these on every pass: the name picks the cashier clock sync and the
    /// BralaviaASGUI session check, and both values go into APPLICATIONS.
    /// </summary>
    public static void SetApplication(String appName, String appVersion)
    {
      _appName = appName;
      _appVersion = appVersion;
    }

    /// <summary>
    /// Requires Init first, because the string comes from its tables. For WGROOT the schema is
    /// validated and upgraded first, and failure exits after 5 seconds. _mConnectionString is set
    /// before the threads start because both call Connection() at once.
    /// </summary>
    public static void ConnectAs(String userBaseName)
    {
      if (userBaseName == "WGROOT" && !ValidateDbVersion())
      {
        Log.Error("Database version could not be validated. Application will stop");
        Log.Error("Stopping ...");
        Log.Error("");

        Thread.Sleep(5000);
        Environment.Exit(0);

        return;
      }

      _mConnectionString = BuildConnectionString(userBaseName);

      var connectionThread = new Thread(ConnectionThread);
      connectionThread.Start();

      var t = new Thread(ApplicationVersionThread);
      t.Start();
    }

    /// <summary>
    /// Two attempts: a failed Open is swallowed and that string's pool is cleared. After the second
    /// failure the unopened connection is returned, so callers must check State, as both threads
    /// do. The final fallback runs only when both attempts threw.
    /// </summary>
    public static SqlConnection Connection()
    {
      //Doble call to try and get another opened connection
      for (int i = 0; i < 2; i++)
      {
        try
        {
          SqlConnection sqlConnection = new SqlConnection(_mConnectionString);

          //May raise invalidState exeption
          try
          {
            sqlConnection.Open();
          }
          catch
          {
            //Ignored
          }

          if (sqlConnection.State == ConnectionState.Open)
          {
            return sqlConnection;
          }

          Log.Message("*");
          Log.Message("* Connection State: " + sqlConnection.State.ToString() + " -> Connection Pool cleared.");
          Log.Message("*");

          SqlConnection.ClearPool(sqlConnection);

          if (i >= 1)
          {
            Log.Error("Unable to return an open connection.");
            return sqlConnection;
          }

          sqlConnection.Close();
        }
        catch (Exception ex)
        {
          Log.Exception(ex);
        }
      }

      Log.Error("Unable to return an open connection after " + 2.ToString() + " tries.");
      return new SqlConnection(_mConnectionString);
    }

    /// <summary>
    /// Resets client state and loads DB_VERSION (newest first) and DB_USERS in one batch.
    /// Initialized becomes true only if the fill succeeded with the connection still open; an
    /// exception leaves it false and is logged.
    /// </summary>
    public static void Init(int clientId, string dbServer1, string dbServer2)
    {
      _mClientId = clientId;
      _mServer1 = dbServer1;
      _mServer2 = dbServer2;
      _dbInitialized = false;

      _ds = new DataSet();
      _dbLock = new ReaderWriterLock();

      var sqlConnStr = new SqlConnectionStringBuilder
      {
        ConnectTimeout = 30,
        DataSource = _mServer1,
        FailoverPartner = _mServer2,
        InitialCatalog = "WGDB_" + clientId.ToString("000"),
        IntegratedSecurity = false,
        Pooling = false,
        AsynchronousProcessing = true
      };
      _dbCatalog = sqlConnStr.InitialCatalog;
      sqlConnStr.UserID = "WGPUBLIC_" + clientId.ToString("000");
      sqlConnStr.Password = "<PASSWORD>_" + clientId.ToString("000");

      // Get the Version AND the Users (need for LogIn)
      String sqlStr = "";
      sqlStr += "SELECT * FROM DB_VERSION ORDER BY db_updated DESC";
      sqlStr += "; SELECT * FROM DB_USERS";

      try
      {
        var sqlConn = new SqlConnection(sqlConnStr.ConnectionString);
        sqlConn.Open();
        var sqlDa = new SqlDataAdapter(sqlStr, sqlConn);
        sqlDa.Fill(_ds);
        if (sqlConn.State == ConnectionState.Open)
          _dbInitialized = true;
        sqlConn.Close();
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
      }
    }

    #region private methods

    #region private threads
    /// <summary>
    /// Runs forever, swallowing every exception so the thread survives. It passes first at once,
    /// then after 1 s while no connection opens and 3 s after a success. For BralaviaASGUI the
    /// counter goes 0, 1, 2; the check then runs and the counter resets and increments to 1, so
    /// checks fall on the third successful pass and every second one after.
    /// </summary>
    private static void ApplicationVersionThread()
    {
      int sleep = 0;

      while (true)
      {
        Thread.Sleep(sleep);
        sleep = 1000;

        try
        {
          using (SqlConnection sqlConnection = Connection())
          {
            // Becomes the connection was not Open yet, if not, try again
            if (sqlConnection.State != ConnectionState.Open)
            {
              continue;
            }

            UpdateApplicationVersionRecord(sqlConnection);

            sleep = 3000;

            if (_appName == "BralaviaASGUI")
            {
              if (_mTimesToUpdate > 1)
              {
                Users.CheckCurrentSession(_appName);
                _mTimesToUpdate = 0;
              }
              _mTimesToUpdate++;
            }
          }
        }
        catch
        {
          //Unhandled exceptions must be caught in this method because it is a thread!
        }
      }
    }

    /// <summary>
    /// Probes with SELECT GETDATE(); a probe counts as Open only if the query succeeded, otherwise
    /// the state is Closed. Each success stores the clock offset, data source and catalog, and the
    /// tick read by DisconnectedForLongTime, then calls GeneralParam.Refresh. The wait between
    /// passes is 1 s while closed and 3 s while open.
    /// </summary>
    private static void ConnectionThread()
    {
      String _last_data_source = ""; // Also used in event
      String _last_db_catalog = ""; // Only used in event
      int sleep = 0;
      int lastSyncTime;

      // Starting 15 minutes back makes the first successful probe due for a clock sync at once.
      lastSyncTime = Environment.TickCount - 900000; // Sync DateTime every 15 minutes

      Log.Message("DATABASE ==> INITIAL STATUS: CONNECTING ...");

      while (true)
      {
        Thread.Sleep(sleep);  // Sleep first, since first time we call this it is just before the initial connection has been asked.
        sleep = 1000;         // 1 second after failure to connect

        // Get connection state
        ConnectionState newState;

        newState = ConnectionState.Connecting;

        try
        {
          using (SqlConnection sqlConnection = Connection())
          {
            using (SqlCommand sqlCmd = sqlConnection.CreateCommand())
            {
              sqlCmd.CommandText = "SELECT GETDATE()";
              try
              {
                var dt = (DateTime)sqlCmd.ExecuteScalar();
                _mTimespan = DateTime.Now.Subtract(dt);

                newState = sqlConnection.State;
                _last_data_source = sqlConnection.DataSource;
                _last_db_catalog = sqlConnection.Database;

                // Only CASHIER sets the Windows local clock to the server's time, at most every 15
                // minutes; failures here do not change the connection state.
                if (Misc.GetElapsedTicks(lastSyncTime) >= 900000) // Sync DateTime every 15 minutes
                {
                  lastSyncTime = Environment.TickCount;
                  try
                  {
                    if (_appName == "CASHIER")
                    {
                      var systemTime = Win32SystemTime.Create(dt);
                      if (!Win32SystemTime.SetLocalTime(ref systemTime))
                      {
                        Log.Error("Win32SystemTime.SetLocalTime failed!");
                      }
                    }
                  }
                  catch
                  {
                    //Ignored
                  }
                }
              }
              catch
              {
                //Ignored
              }
            }
            sqlConnection.Close();
          }

        }
        catch
        {
          //Ignored
        }

        // Never Connecting!
        if (newState != ConnectionState.Open)
          newState = ConnectionState.Closed;
        else
        {
          _lastConnectedTick = Environment.TickCount;
          GeneralParam.Refresh();
        }

        // Event when different data source or connection state
        if (newState != _mConnState ||
            _last_data_source != _mDataSource)
        {
          // A new data source means first connect or failover; the FAIL OVER line appears only
          // when an earlier source was known.
          if (_mDataSource != _last_data_source)
          {
            if (_mDataSource != "")
            {
              Log.Message("*");
              Log.Message("* FAIL OVER: " + _mDataSource);
            }

            Log.Message("*");

            Log.Message("* Connected to DataSource: " + _last_data_source + " (" + _last_db_catalog + ")");

            Log.Message("*");
          }

          _mDataSource = _last_data_source;
          _mConnState = newState;

          Log.Message("DATABASE ==> CHANGE STATUS: " + _mConnState.ToString().ToUpper());
          Log.Message("");

          if (OnStatusChanged != null)
          {
            try
            {
              OnStatusChanged.Invoke();
            }
            catch
            {

            }
          }
        }

        // Once the database is connected, change the sleep to 3 seconds
        if (_mConnState == ConnectionState.Open)
          sleep = 3000;
      }
    }
    #endregion private threads

    #region DB Version

    #region private methods DB Version

    /// <summary>
    /// Opens a WGROOT connection and loops in one transaction. An equal build commits and returns
    /// true; a higher one rolls back and returns false; a lower one bumps the stored build and runs
    /// that step. Since bumps and steps share the transaction, a failed step undoes all earlier
    /// ones. Found 99 against expected 100: the build is set to 100, Update(99,100) returns false,
    /// and everything rolls back.
    /// </summary>
    private static Boolean ValidateDbVersion()
    {
      var sqlConnection = new SqlConnection(BuildConnectionString("WGROOT"));
      SqlTransaction trx = null;

      try
      {
        sqlConnection.Open();

        if (sqlConnection.State != ConnectionState.Open)
        {
          Log.Error("Unable to open connection for user: WGROOT");
          return false;
        }

        trx = sqlConnection.BeginTransaction();

        var first = true;

        // Cycle to Update DB (if needed)
        while (true)
        {
          var cmd = new SqlCommand("SELECT DB_COMMON_BUILD_ID FROM DB_VERSION", trx.Connection, trx);
          var foundDbVersion = (int)cmd.ExecuteScalar();
          _foundDbVersion = foundDbVersion;

          if (foundDbVersion == _expectedDbVersion)
          {
            trx.Commit();

            return true;
          }

          if (foundDbVersion > _expectedDbVersion)
          {
            Log.Error("DB Version Found/Expected mismatch: " + foundDbVersion.ToString() + "/" + _expectedDbVersion.ToString());

            trx.Rollback();

            return false;
          }

          if (first)
          {
            first = false;
            Log.Message("DB Version Found/Expected: " + foundDbVersion.ToString() + "/" + _expectedDbVersion.ToString());
            Log.Message("Updating ...");
          }

          String sqlStr = "";
          sqlStr += " UPDATE   DB_VERSION ";
          sqlStr += "    SET   DB_COMMON_BUILD_ID = @p1 + 1 ";
          sqlStr += "        , DB_UPDATED         = GETDATE () ";
          sqlStr += "  WHERE   DB_COMMON_BUILD_ID = @p1 ";

          cmd = new SqlCommand(sqlStr, trx.Connection, trx);
          // Matching on the old build means the bump hits exactly one row only while the build is
          // still the one just read; only then does the step run.
          cmd.Parameters.Add("@p1", SqlDbType.Int, 4, "DB_COMMON_BUILD_ID").Value = foundDbVersion;
          if (cmd.ExecuteNonQuery() == 1)
          {
            Log.Message("Updating DB to version: " + (foundDbVersion + 1).ToString());
            if (!Update(foundDbVersion, foundDbVersion + 1, trx))
            {
              break;
            }
          }
        }

        trx.Rollback();
        return false;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
      finally
      {
        // After Commit or Rollback a SqlTransaction's Connection is null, so this rolls back only
        // when an exception left the transaction open.
        if (trx != null && trx.Connection != null)
        {
          trx.Rollback();
        }
        sqlConnection.Close();
      }
    }

    /// <summary>
    /// Accepts single steps only. Steps exist from build 1 and build 100; any other source build
    /// returns false and stops the upgrade loop.
    /// </summary>
    private static Boolean Update(int oldDbVersion, int newDbVersion, SqlTransaction sqlTrx)
    {
      try
      {
        if (oldDbVersion != newDbVersion - 1)
        {
          return false;
        }

        switch (oldDbVersion)
        {
          case 1:
            return Update_0001_to_0002(sqlTrx);

          case 100:
            return Update_0100_to_0101(sqlTrx);

          default:
            return false;
        }
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    /// <summary>
    /// ExecuteNonQuery sums rows over the batch, so anything other than the four inserts fails the
    /// step.
    /// </summary>
    private static Boolean Update_0001_to_0002(SqlTransaction sqlTrx)
    {
      var _sb_sql = new StringBuilder();

      // Plays 
      _sb_sql.AppendLine("INSERT INTO GENERAL_PARAMS ( GP_GROUP_KEY, GP_SUBJECT_KEY, GP_KEY_VALUE ) VALUES ( 'Play', 'MinimumPlayers',        '2' );     ");
      _sb_sql.AppendLine("INSERT INTO GENERAL_PARAMS ( GP_GROUP_KEY, GP_SUBJECT_KEY, GP_KEY_VALUE ) VALUES ( 'Play', 'WaitForMinimumPlayers', '1000' );  ");
      _sb_sql.AppendLine("INSERT INTO GENERAL_PARAMS ( GP_GROUP_KEY, GP_SUBJECT_KEY, GP_KEY_VALUE ) VALUES ( 'Play', 'ActivityTimeout',       '10000' ); ");
      _sb_sql.AppendLine("INSERT INTO GENERAL_PARAMS ( GP_GROUP_KEY, GP_SUBJECT_KEY, GP_KEY_VALUE ) VALUES ( 'Play', 'ActivityDueToCardIn',   '0' );     ");

      var cmd = new SqlCommand(_sb_sql.ToString(), sqlTrx.Connection, sqlTrx);
      try
      {
        if (cmd.ExecuteNonQuery() == 4)
        {
          return true;
        }
        return false;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    /// <summary>
    /// The ALTER counts no rows, so the expected total is the single insert.
    /// </summary>
    private static Boolean Update_0100_to_0101(SqlTransaction sqlTrx)
    {
      var _sb_sql = new StringBuilder();

      _sb_sql.AppendLine("ALTER TABLE dbo.c2_jackpot_parameters ADD\t");
      _sb_sql.AppendLine("\tc2jp_block_mode int NOT NULL CONSTRAINT DF_c2_jackpot_parameters_c2jp_block_mode DEFAULT ((0)),\t");
      _sb_sql.AppendLine("\tc2jp_block_interval int NOT NULL CONSTRAINT DF_c2_jackpot_parameters_c2jp_block_interval DEFAULT ((300)),\t");
      _sb_sql.AppendLine("\tc2jp_animation_interval int NOT NULL CONSTRAINT DF_c2_jackpot_parameters_c2jp_animation_interval DEFAULT ((15)),\t");
      _sb_sql.AppendLine("\tc2jp_recent_interval int NOT NULL CONSTRAINT DF_c2_jackpot_parameters_c2jp_recent_interval DEFAULT ((3600)),\t");
      _sb_sql.AppendLine("\tc2jp_promo_message1 varchar(MAX) NULL,\t");
      _sb_sql.AppendLine("\tc2jp_promo_message2 varchar(MAX) NULL,\t");
      _sb_sql.AppendLine("\tc2jp_promo_message3 varchar(MAX) NULL,\t");
      _sb_sql.AppendLine("\tc2jp_block_min_amount money NOT NULL CONSTRAINT DF_c2_jackpot_parameters_c2jp_block_min_amount DEFAULT ((0))\t;");

      _sb_sql.AppendLine(" INSERT INTO [dbo].[general_params] ([gp_group_key], [gp_subject_key], [gp_key_value] ) VALUES ('Class II','Severity','0') ;");

      var cmd = new SqlCommand(_sb_sql.ToString(), sqlTrx.Connection, sqlTrx);
      try
      {
        if (cmd.ExecuteNonQuery() == 1)
        {
          return true;
        }
        return false;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }
    #endregion private methods DB Version
    #endregion DB Version

    #region Applications - update values

    /// <summary>
    /// Keeps one APPLICATIONS row per application name and machine name: it updates first and
    /// inserts when the update hits other than one row, with the alias set to the machine name.
    /// SqlExceptions numbered -2 are dropped silently, other SQL errors become warnings, and
    /// anything else is logged as an exception.
    /// </summary>
    private static void UpdateApplicationVersionRecord(SqlConnection conn)
    {
      try
      {
        String _os_user_name;
        String _ip;

        _os_user_name = Environment.UserName;
        if (_os_user_name == "")
          _os_user_name = "Unknown";

        _ip = DnsUtility.GetFirstIp().ToString();

        String _sql_update;
        String _sql_insert;

        _sql_update = "UPDATE   APPLICATIONS " +
                                 "   SET   APP_IP_ADDRESS  = @pIPAdress " +
                                 "       , APP_OS_USERNAME = @pOSUserName " +
                                 "       , APP_LOGIN_NAME  = @pLoginName " +
                                 "       , APP_VERSION     = @pVersion " +
                                 "       , APP_LAST_ACCESS = GETDATE () " +
                                 " WHERE   APP_ID = ( SELECT   APP_ID " +
                                 "                      FROM   APPLICATIONS " +
                                 "                     WHERE   APP_NAME        = @pApplication " +
                                 "                       AND   APP_MACHINE     = @pMachine " +
                                 "                  ) ";

        _sql_insert = "INSERT INTO APPLICATIONS " +
                     "        ( APP_IP_ADDRESS " +
                     "        , APP_OS_USERNAME " +
                     "        , APP_LOGIN_NAME " +
                     "        , APP_VERSION " +
                     "        , APP_LAST_ACCESS " +
                     "        , APP_NAME " +
                     "        , APP_MACHINE " +
                     "        , APP_ALIAS " +
                     "        ) " +
                     " VALUES ( @pIPAdress " +
                     "        , @pOSUserName " +
                     "        , @pLoginName " +
                     "        , @pVersion " +
                     "        , GETDATE () " +
                     "        , @pApplication " +
                     "        , @pMachine " +
                     "        , @pAlias " +
                     "        ) ";

        using (var updateCommand = new SqlCommand(_sql_update, conn))
        {
          updateCommand.Parameters.Add("@pApplication", SqlDbType.NVarChar, 50).Value = _appName;
          updateCommand.Parameters.Add("@pVersion", SqlDbType.NVarChar, 50).Value = _appVersion;
          updateCommand.Parameters.Add("@pIPAdress", SqlDbType.NVarChar, 50).Value = _ip;
          updateCommand.Parameters.Add("@pOSUserName", SqlDbType.NVarChar, 50).Value = _os_user_name;
          updateCommand.Parameters.Add("@pLoginName", SqlDbType.NVarChar, 50).Value = _loginName;
          updateCommand.Parameters.Add("@pMachine", SqlDbType.NVarChar, 50).Value = Environment.MachineName;
          updateCommand.Parameters.Add("@pAlias", SqlDbType.NVarChar, 50).Value = Environment.MachineName;

          if (updateCommand.ExecuteNonQuery() != 1)
          {
            using (var insertCommand = new SqlCommand(_sql_insert, conn))
            {
              insertCommand.Parameters.Add("@pApplication", SqlDbType.NVarChar, 50).Value = _appName;
              insertCommand.Parameters.Add("@pVersion", SqlDbType.NVarChar, 50).Value = _appVersion;
              insertCommand.Parameters.Add("@pIPAdress", SqlDbType.NVarChar, 50).Value = _ip;
              insertCommand.Parameters.Add("@pOSUserName", SqlDbType.NVarChar, 50).Value = _os_user_name;
              insertCommand.Parameters.Add("@pLoginName", SqlDbType.NVarChar, 50).Value = _loginName;
              insertCommand.Parameters.Add("@pMachine", SqlDbType.NVarChar, 50).Value = Environment.MachineName;
              insertCommand.Parameters.Add("@pAlias", SqlDbType.NVarChar, 50).Value = Environment.MachineName;

              insertCommand.ExecuteNonQuery();
            }
          }
        }
      }
      catch (SqlException ex)
      {
        if (ex.Number != -2)
        {
          Log.Warning(" *** Sql Exception: Number: " + ex.Number + ". " + ex.Message + " *** Details: \r\n" + ex.StackTrace + "\r\n");
        }
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
      }
    }
    #endregion Applications - update values
    #endregion private methods
  }
}
