/*
 * Starts one Python script for the whole test collection that serves SQL Server on a fixed port,
 * with three databases, each built from the schema and its own seed. It then connects the library
 * to that server and waits until a connection opens. The static helpers run SQL through
 * Wgdb.Connection, and WaitFor and SetParam let tests wait on work done by library threads.
 * Dispose kills the process and deletes its data folder.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Bralavia.Architecture.DataAccess.WGDB;
using Bralavia.Core.DataAccess.WGDB;
using Xunit;

namespace WELVOLIA.Common.Tests
{
  //
  // The site the tests run against: the SQL Server stand-in on the schema and seeds, with the
  // library connected to it as the example connects (application BralaviaASGUI, user WGROOT).
  // The stand-in runs in a zone 5:30 ahead of UTC, so that the server time differs from ours.
  //
  public sealed class Site : IDisposable
  {
    public const int Port = 14332;
    public static readonly String Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// A new GUID-named folder for each run keeps data from earlier runs out.
    /// </summary>
    private readonly String _mData = Path.Combine(Path.GetTempPath(), "wgdb-" + Guid.NewGuid().ToString("N"));
    private readonly Process _mStandIn;

    public Site()
    {
      String _schema = Path.Combine(Root, "src", "Database", "Schema.sql");
      ProcessStartInfo _info = new ProcessStartInfo("python3", String.Join(" ",
        Path.Combine(Root, "stubs", "sqlserver.py"), "--port", Port, "--data", _mData,
        "--login WGPUBLIC_001=\"<PASSWORD>_001\" --login WGPUBLIC_002=\"<PASSWORD>_002\" --login WGPUBLIC_003=\"<PASSWORD>_003\"",
        "--login WGROOT_001=RootPass001 --login WGROOT_002=RootPass002 --login WGROOT_003=RootPass003",
        "--script WGDB_001=" + _schema, "--script WGDB_001=" + Path.Combine(Root, "example", "Seed.sql"),
        "--script WGDB_002=" + _schema, "--script WGDB_002=" + Path.Combine(Root, "tests", "Seed.002.sql"),
        "--script WGDB_003=" + _schema, "--script WGDB_003=" + Path.Combine(Root, "tests", "Seed.003.sql")));
      _info.UseShellExecute = false;
      _info.RedirectStandardOutput = true;
      _info.EnvironmentVariables["TZ"] = "STANDIN-05:30";
      _mStandIn = Process.Start(_info);

      // Reading the first line blocks until the script prints; null means its output closed before
      // that.
      if (_mStandIn.StandardOutput.ReadLine() == null)
      {
        throw new InvalidOperationException("The SQL Server stand-in did not start.");
      }

      ManualResetEvent _opened = new ManualResetEvent(false);
      // The application name and the status handler are set before InitDB, so a status change
      // raised while it runs still reaches the handler.
      Wgdb.SetApplication("BralaviaASGUI", "02.001");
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
      new WGDBModuleContext().InitDB();

      // Waits up to 60 seconds for an open connection; Resource.Init runs only after that.
      if (!_opened.WaitOne(60000))
      {
        throw new InvalidOperationException("The database did not open.");
      }
      Resource.Init();
    }

    public void Dispose()
    {
      _mStandIn.Kill();
      _mStandIn.WaitForExit();
      Directory.Delete(_mData, true);
    }

    public static Object Scalar(String sql)
    {
      using (SqlConnection _sql_conn = Wgdb.Connection())
      using (SqlCommand _sql_cmd = new SqlCommand(sql, _sql_conn))
      {
        return _sql_cmd.ExecuteScalar();
      }
    }

    public static Object[] Row(String sql)
    {
      using (SqlConnection _sql_conn = Wgdb.Connection())
      using (SqlDataReader _reader = new SqlCommand(sql, _sql_conn).ExecuteReader())
      {
        Object[] _values = new Object[_reader.FieldCount];

        // Fails the calling test if there is no row, and otherwise returns the values of the first
        // row only.
        Assert.True(_reader.Read());
        _reader.GetValues(_values);

        return _values;
      }
    }

    public static int Execute(String sql)
    {
      using (SqlConnection _sql_conn = Wgdb.Connection())
      using (SqlCommand _sql_cmd = new SqlCommand(sql, _sql_conn))
      {
        return _sql_cmd.ExecuteNonQuery();
      }
    }

    // Waits for a condition that the library's threads make true, for 15 seconds at most
    public static bool WaitFor(Func<bool> condition)
    {
      // 150 tries with 100 ms sleeps between them give the 15-second limit.
      for (int _try = 0; _try < 150; _try++)
      {
        if (condition())
        {
          return true;
        }
        Thread.Sleep(100);
      }
      return false;
    }

    // General parameters are reloaded by the connection thread: write one and wait for it
    public static void SetParam(String group, String subject, String value)
    {
      // Deleting first leaves one row per group and subject, and the wait ends once
      // GeneralParam.Value returns the new text.
      Execute("DELETE FROM GENERAL_PARAMS WHERE GP_GROUP_KEY = '" + group + "' AND GP_SUBJECT_KEY = '" + subject + "'");
      Execute("INSERT INTO GENERAL_PARAMS VALUES ('" + group + "', '" + subject + "', '" + value + "')");
      Assert.True(WaitFor(() => GeneralParam.Value(group, subject) == value));
    }

    private static String FindRoot(String folder)
    {
      // Climbs one folder at a time from the test binaries; if no ancestor holds the script,
      // folder ends as null and Path.Combine throws.
      while (!File.Exists(Path.Combine(folder, "stubs", "sqlserver.py")))
      {
        folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
      }
      return folder;
    }
  }

  /// <summary>
  /// Binds the Site fixture to the collection name, so one instance serves every class marked
  /// Collection("Site").
  /// </summary>
  [CollectionDefinition("Site")]
  public class SiteCollection : ICollectionFixture<Site>
  {
  }
}
