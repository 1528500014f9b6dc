/*
 * Keeps an in-memory copy of the GENERAL_PARAMS table, keyed "Group.Subject", together with
 * cashier application aliases, and serves typed reads from it. Refresh loads a fresh set through
 * Dictionary.Create and DbTrx, replaces the shared MParams contents under the writer lock and then
 * sets MEvDataAvailable. Value blocks on that event, so no read returns until one Refresh has
 * succeeded, and it then reads under the reader lock. The typed getters all go through Value and
 * return the caller's default when the stored text is empty or does not parse.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using Bralavia.Architecture.DataAccess.WGDB.Structs;

namespace Bralavia.Architecture.DataAccess.WGDB
{
  public static class GeneralParam
  {
    #region Constants
    /// <summary>
    /// This prefix keeps alias entries from colliding with Group.Subject keys in the same
    /// dictionary.
    /// </summary>
    internal const String AliasPrefix = "$$ALIAS$$";
    #endregion Constants

    #region Members

    /// <summary>
    /// The event is manual-reset, so once a successful Refresh sets it, it stays signalled for
    /// later readers; nothing here resets it.
    /// </summary>
    static readonly ManualResetEvent MEvDataAvailable = new ManualResetEvent(false);
    internal static readonly Dictionary MParams = new Dictionary();
    static readonly ReaderWriterLock MRwLock = new ReaderWriterLock();

    #endregion

    #region Public

    //------------------------------------------------------------------------------
    // PURPOSE: Return the general params values.
    //
    //  PARAMS:
    //      - INPUT:
    //              - GroupKey
    //              - SubjectKey
    //
    //      - OUTPUT:
    //
    // RETURNS: It returns the value of the params
    //

    public static T Get<T>(String groupKey, String subjectKey, T defaultValue)
    {
      try
      {
        Type type;

        type = typeof(T);

        // Dispatches on the exact type. Any other T, or a failed cast, falls through to
        // defaultValue. For bool, a stored "0" gives false and any other integer gives true.
        if (type == typeof(bool)) { return (T)(object)GetBoolean(groupKey, subjectKey, (bool)(object)defaultValue); }
        if (type == typeof(string)) { return (T)(object)GetString(groupKey, subjectKey, (string)(object)defaultValue); }
        if (type == typeof(int)) { return (T)(object)GetInt32(groupKey, subjectKey, (int)(object)defaultValue); }
        if (type == typeof(long)) { return (T)(object)GetInt64(groupKey, subjectKey, (long)(object)defaultValue); }
        if (type == typeof(decimal)) { return (T)(object)GetDecimal(groupKey, subjectKey, (decimal)(object)defaultValue); }
        if (type == typeof(Currency)) { return (T)(object)GetCurrency(groupKey, subjectKey, (Currency)(object)defaultValue); }

      }
      catch { }

      return defaultValue;
    } // Get

    public static Dictionary Create(SqlTransaction trx)
    {
      try
      {
        Dictionary _params;
        StringBuilder _read_general_params;

        _params = new Dictionary();

        _read_general_params = new StringBuilder();
        // ISNULL turns NULL values into empty strings, which the getters then treat as missing and
        // replace with their default.
        _read_general_params.AppendLine(" SELECT GP_GROUP_KEY, GP_SUBJECT_KEY, ISNULL(GP_KEY_VALUE, '') FROM GENERAL_PARAMS ");
        _read_general_params.AppendLine(" ; ");
        _read_general_params.AppendLine(" SELECT APP_NAME, UPPER(APP_MACHINE), ISNULL(APP_ALIAS, UPPER(APP_MACHINE)) FROM APPLICATIONS WHERE APP_NAME = 'CASHIER' ");

        using (SqlCommand _sql_cmd = new SqlCommand(_read_general_params.ToString(), trx.Connection, trx))
        {
          using (SqlDataReader _reader = _sql_cmd.ExecuteReader())
          {
            while (_reader.Read())
            {
              //Key : <GroupKey.SubjectKey>. Ej : Country.Template
              _params.Add(_reader.GetString(0) + "." + _reader.GetString(1), _reader.GetString(2));
            }

            // Moves to the second result set, the cashier applications. A duplicate key in either
            // set makes Add throw, and the catch returns null, so Refresh keeps the old values.
            _reader.NextResult();

            while (_reader.Read())
            {
              //Key : $$ALIAS$$.<AppName>.< Machine. If Defined Alias instead machine >. Ej : $$ALIAS$$.CASHIER.GP1B5M9
              _params.Add(AliasPrefix + "." + _reader.GetString(0) + "." + _reader.GetString(1), _reader.GetString(2));
            }
          }
        }

        return _params;
      }
      catch
      {
        return null;
      }
    } // Create

    /// <summary>
    /// Name for GroupKey and SubjectKey: Exactly that Values matching Column names at General_Params Table
    /// </summary>
    public static String Value(String groupKey, String subjectKey)
    {
      String _value;
      String _key;

      // Waits with no timeout, so a caller that runs before the first successful Refresh blocks
      // here.
      MEvDataAvailable.WaitOne();

      _value = "";
      _key = groupKey + "." + subjectKey;

      try
      {
        MRwLock.AcquireReaderLock(-1);

        // A missing key yields an empty string, never null, so the getters treat it the same as an
        // empty stored value.
        if (!MParams.TryGetValue(_key, out _value))
        {
          _value = "";
        }
      }
      finally
      {
        MRwLock.ReleaseReaderLock();
      }

      return _value;

    } // Value

    public static int GetInt32(String groupKey, String subjectKey, int defaultValue, int minValue, int maxValue)
    {
      int _value;
      String _value_str;

      _value_str = Value(groupKey, subjectKey);

      if (String.IsNullOrEmpty(_value_str))
      {
        return defaultValue;
      }

      if (!int.TryParse(_value_str, out _value))
      {
        return defaultValue;
      }

      // Out-of-range values are clamped rather than rejected: with min 0 and max 100, a stored
      // "150" returns 100, while "abc" returns the default.
      if (_value < minValue)
      {
        _value = minValue;
      }

      if (_value > maxValue)
      {
        _value = maxValue;
      }

      return _value;
    } // GetInt32

    public static int GetInt32(String groupKey, String subjectKey, int defaultValue)
    {
      return GetInt32(groupKey, subjectKey, defaultValue, int.MinValue, int.MaxValue);
    } // GetInt32

    public static Boolean GetBoolean(String groupKey, String subjectKey, Boolean defaultValue)
    {
      return GetInt32(groupKey, subjectKey, (defaultValue ? 1 : 0)) != 0;
    } // GetBoolean

    public static decimal GetDecimal(String groupKey, String subjectKey, decimal defaultValue)
    {
      decimal _value;
      String _value_str;

      _value_str = Value(groupKey, subjectKey);

      if (String.IsNullOrEmpty(_value_str))
      {
        return defaultValue;
      }

      // NumberStyles.Any with the en-US number format parses "1,234.50" as 1234.50, whatever the
      // thread culture is.
      if (!decimal.TryParse(_value_str, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US").NumberFormat, out _value))
      {
        return defaultValue;
      }

      return _value;
    } // GetDecimal

    public static Currency GetCurrency(String groupKey, String subjectKey, Currency defaultValue)
    {
      return (Currency)GetDecimal(groupKey, subjectKey, (decimal)defaultValue);
    } // GetCurrency

    public static String GetString(String groupKey, String subjectKey, String defaultValue)
    {
      String _value;

      _value = Value(groupKey, subjectKey);

      if (String.IsNullOrEmpty(_value))
      {
        _value = defaultValue;
      }

      return _value;
    } // GetString

    public static long GetInt64(String groupKey, String subjectKey, Int64 defaultValue)
    {
      long _value;
      String _value_str;

      _value_str = Value(groupKey, subjectKey);

      if (String.IsNullOrEmpty(_value_str))
      {
        return defaultValue;
      }

      if (!Int64.TryParse(_value_str, out _value))
      {
        return defaultValue;
      }

      return _value;
    } // GetInt64

    //------------------------------------------------------------------------------
    // PURPOSE: Reload the general params from the database and signal them available.
    //
    internal static void Refresh()
    {
      Dictionary _params;

      // A null result from a query or connection failure leaves both the current values and the
      // event unchanged.
      _params = Dictionary.Create();

      if (_params == null)
      {
        return;
      }

      try
      {
        MRwLock.AcquireWriterLock(-1);

        // Clearing and refilling under one writer lock means readers see either the old set or the
        // complete new one.
        MParams.Clear();

        foreach (KeyValuePair<String, String> _param in _params)
        {
          MParams.Add(_param.Key, _param.Value);
        }
      }
      finally
      {
        MRwLock.ReleaseWriterLock();
      }

      MEvDataAvailable.Set();
    } // Refresh

    #endregion

    #region Classes

    public class Dictionary : Dictionary<String, string>
    {
      public static GeneralParam.Dictionary Create()
      {
        try
        {
          using (DbTrx _db_trx = new DbTrx())
          {
            // If DbTrx began no transaction, SqlTransaction is null and the trx.Connection access
            // in GeneralParam.Create throws, which its catch turns into null. The using block then
            // rolls back and closes the connection.
            return GeneralParam.Create(_db_trx.SqlTransaction);
          }
        }
        catch
        {
          return null;
        }
      } // Create
    } // Dictionary

    #endregion
  }
}
