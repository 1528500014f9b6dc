/*
 * Tracks the signed-in user's latest action in one shared in-memory record, writes it to that
 * user's GUI_USERS row, and decides when a session has expired. SetLastAction updates the record
 * and bumps a generation counter. The parameterless SaveUserActivity copies the record under its
 * lock and, only when that counter differs from the last saved one, runs the UPDATE and marks the
 * copied generation saved. CheckCurrentSession, which Wgdb's background thread calls for
 * BralaviaASGUI, checks the database link and idle time, raises AutoLogout when the session is
 * over, then saves activity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using Log = Bralavia.Architecture.DataAccess.WGDB.Log.Log;
using XmlSerializationHelper = Bralavia.Architecture.DataAccess.WGDB.Helpers.XmlSerializationHelper;
using Bralavia.Architecture.DataAccess.WGDB;

namespace Bralavia.Core.DataAccess.WGDB
{
  public class Users
  {
    /// <summary>
    /// Shared by every caller and guarded by lock on this instance; its own methods lock the same
    /// object again, which Monitor allows on the same thread.
    /// </summary>
    private static readonly UserActionData MActionData = new UserActionData();
    private static readonly Dictionary<string, string> MNls = new Dictionary<string, string>(); 

    #region Events

    public delegate void AutoLogoutEventHandler(string title, string message);
    public static event AutoLogoutEventHandler AutoLogout;

    #endregion

    #region Constants

    public enum ExitCode
    {
      Abrupt = -1
    }

    #endregion

    #region Dependencies                                    

    /// <summary>
    /// Writes one snapshot in its own transaction and returns true only when exactly one row was
    /// updated and the commit succeeded. On any exception it logs and returns false, which leaves
    /// the record marked changed so the next call retries.
    /// </summary>
    private static bool SaveUserActivity(UserActionData uad)
    {
      try
      {
        // Login XML columns are written only for Login, Logout or Timeout on the BralaviaGUI or
        // CASHIER forms; "Login" on "CASHIER" fills GU_CASHIER_LAST_LOGIN and leaves
        // GU_GUI_LAST_LOGIN untouched.
        Boolean saveUserLoggedData = uad.MLastActionForm == "BralaviaGUI" &&
          (uad.MLastAction == "Login" ||
           uad.MLastAction == "Logout" ||
           uad.MLastAction == "Timeout");
        Boolean saveCashierLoggedData = uad.MLastActionForm == "CASHIER" &&
          (uad.MLastAction == "Login" ||
           uad.MLastAction == "Logout" ||
           uad.MLastAction == "Timeout");

        using (var sqlTrx = new DbTrx())
        {
          var sb = new StringBuilder();
          sb.AppendLine("UPDATE   GUI_USERS");
          sb.AppendLine("   SET   GU_LOGGED_IN          = @pLastLoggedIn");
          sb.AppendLine("       , GU_LOGON_COMPUTER     = @pLogonComputer");
          sb.AppendLine("       , GU_LAST_ACTIVITY      = @pLastActivity");
          sb.AppendLine("       , GU_LAST_ACTION        = @pLastAction");
          sb.AppendLine("       , GU_EXIT_CODE          = @pExitCode");
          if (saveUserLoggedData)
            sb.AppendLine("       , GU_GUI_LAST_LOGIN     = @pGUILogin");
          if (saveCashierLoggedData)
            sb.AppendLine("       , GU_CASHIER_LAST_LOGIN = @pCashierLogin");
          sb.AppendLine(" WHERE   GU_USER_ID            = @pUserId");

          var sqlCmd = new SqlCommand(sb.ToString());
          // The login time is kept only while logged in; after Logout or Timeout the column
          // becomes NULL.
          sqlCmd.Parameters.Add("@pLastLoggedIn", SqlDbType.DateTime).Value = uad.MUserLogged
                                         ? (object)uad.MLoggedIn
                                         : DBNull.Value;
          SqlParameter pLogonComputerParameter = sqlCmd.Parameters.Add("@pLogonComputer", SqlDbType.NVarChar, 50);
          pLogonComputerParameter.Value = String.IsNullOrEmpty(uad.MLogonComputer)
                                            ? DBNull.Value
                                            : (object)uad.MLogonComputer.ToUpper();

          // MinValue means no action was ever recorded, so both columns become NULL; otherwise the
          // text joins action and form, e.g. "Logout - BralaviaGUI".
          if (uad.MLastActivity != DateTime.MinValue)
          {
            sqlCmd.Parameters.Add("@pLastAction", SqlDbType.NVarChar, 50).Value = uad.MLastAction + " - " + uad.MLastActionForm;
            sqlCmd.Parameters.Add("@pLastActivity", SqlDbType.DateTime).Value = uad.MLastActivity;
          }
          else
          {
            sqlCmd.Parameters.Add("@pLastAction", SqlDbType.NVarChar, 50).Value = DBNull.Value;
            sqlCmd.Parameters.Add("@pLastActivity", SqlDbType.DateTime).Value = DBNull.Value;
          }
          sqlCmd.Parameters.Add("@pExitCode", SqlDbType.Int).Value = uad.MExitCode;

          sqlCmd.Parameters.Add("@pUserId", SqlDbType.Int).Value = uad.MCurrentUserId;

          var userLoggedData = new UserLoggedData
          {
            LastActivity = uad.MLastActivity,
            LogonComputer = uad.MLogonComputer.ToUpper(),
            ExitCode = uad.MExitCode,
            IsLogged = uad.MUserLogged,
          };

          if (saveUserLoggedData)
            sqlCmd.Parameters.Add("@pGUILogin", SqlDbType.Xml).Value = new SqlXml(XmlReader.Create(new StringReader(XmlSerializationHelper.Serialize(userLoggedData))));

          if (saveCashierLoggedData)
            sqlCmd.Parameters.Add("@pCashierLogin", SqlDbType.Xml).Value = new SqlXml(XmlReader.Create(new StringReader(XmlSerializationHelper.Serialize(userLoggedData))));

          // The snapshot's generation is the one marked saved, so a SetLastAction made during this
          // write keeps Changed() true and is written on the next call.
          if (sqlTrx.ExecuteNonQuery(sqlCmd) == 1 && sqlTrx.Commit())
          {
            lock (MActionData)
            {
              MActionData.SetSaved(uad.MGenerationId);
            }
            return true;                  
          }  
        }

      }
      catch (Exception ex)
      {
        Log.Exception(ex);
      }
      return false;
    }
    /// <summary>
    /// If an AutoLogout subscriber throws, the exception is logged and the process exits with code
    /// 0; otherwise activity is saved whether or not the session expired.
    /// </summary>
    public static void CheckCurrentSession(string application)
    {
      string title, msg;
      if (UserSessionExpired(application, out msg, out title))
      {
        try
        {
          OnAutoLogout(title, msg);
        }
        catch (Exception ex)
        {
          Log.Message("Exception OnAutoLogout. Exit anyway!");
          Log.Exception(ex);
          Environment.Exit(0);
        }
      }
      SaveUserActivity();
    }

    public static void OnAutoLogout(string title, string message)
    {
      if (AutoLogout != null)
        AutoLogout(title, message);
    }

    /// <summary>
    /// True when the database has been unreachable past Wgdb's limit or a logged-in user is idle
    /// too long; title and message are filled only then, the message starting with a line break.
    /// </summary>
    private static bool UserSessionExpired(string application, out string message, out string title)
    {

      message = "";
      title = "";

      bool expired = Wgdb.DisconnectedForLongTime();

      if (!expired)
      {
        Boolean logged;
        DateTime lastActivity;
        lock (MActionData)
        {
          logged = MActionData.MUserLogged;
          lastActivity = MActionData.MLastActivity;
        }

        // With nobody logged in, only the database check can expire the session.
        if (logged)
          expired = IsExpired(application, lastActivity, 60);
      }

      if (expired)
      {
        title = GetNls("STR_USER_SESSION");
        message += "\n" + GetNls("STR_ACTION_RESTART");
      }

      return expired;
    }

    #region private methods

    /// <summary>
    /// Three GUI names use the GUI timeout; any other name, BralaviaASGUI included, uses the
    /// cashier one. A missing or non-numeric value gives 20 minutes, and the value is clamped to
    /// 5..60. Moving the last action back by elapse seconds makes expiry come early: with 20
    /// minutes and elapse 60, an action at 10:00:00 expires once Wgdb.Now passes 10:19:00.
    /// </summary>
    private static bool IsExpired(string application, DateTime lastAction, short elapse)
    {
      int sessionTimeout;
      String paramName = "SessionTimeOut.Cashier";
      
      if (application == "BralaviaGUI" || application == "BralaviaMultiSiteGUI" || application == "BralaviaDrawGUI")
        paramName = "SessionTimeOut.GUI";
      
      if (!Int32.TryParse(Misc.ReadGeneralParams("User", paramName), out sessionTimeout))
        sessionTimeout = 20;

      sessionTimeout = Math.Max(sessionTimeout, 5);
      sessionTimeout = Math.Min(sessionTimeout, 60);

      var sessionTimeoutDT = new TimeSpan(0, sessionTimeout, 0);

      if (Wgdb.Now.Subtract(lastAction.Subtract(new TimeSpan(0, 0, elapse))) > sessionTimeoutDT)
        return true;

      return false;
    }

    #endregion private methods

    /// <summary>
    /// Time comes from Wgdb.Now (server-aligned). Login sets the logged flag and the login time,
    /// Logout and Timeout clear the flag, and other actions keep it. The generation increment marks
    /// the record unsaved.
    /// </summary>
    public static void SetLastAction(Int32 userId, String action, String form)
    {
      lock (MActionData)
      {
        MActionData.MCurrentUserId = userId;
        MActionData.MLogonComputer = Environment.MachineName;
        MActionData.MLastAction = action;
        MActionData.MLastActionForm = form;
        MActionData.MLastActivity = Wgdb.Now;

        if (action == "Login")
        {
          MActionData.MUserLogged = true;
          MActionData.MLoggedIn = MActionData.MLastActivity;
        }
        else if (action == "Logout" || action == "Timeout")
        {
          MActionData.MUserLogged = false;
        }

        MActionData.MGenerationId++;
      }
    }

    /// <summary>
    /// Copies under the lock and writes outside it, so SetLastAction is not blocked during the
    /// database round trip.
    /// </summary>
    public static void SaveUserActivity()
    {
      UserActionData uad;
      lock (MActionData)
      {
        if(!MActionData.Changed())
          return;
        uad = MActionData.Copy();
      }
      SaveUserActivity(uad);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// While MNls is empty every key goes to Resource.String; once it has entries, a missing key
    /// throws KeyNotFoundException.
    /// </summary>
    private static string GetNls(String key)
    {
      return (MNls.Count == 0) ? Resource.String(key) : MNls[key];
    }
    #endregion
  }

  #region Nested classes

  /// <summary>
  /// The record is dirty whenever MGenerationId differs from MSavedGenerationId; a fresh instance
  /// has both at 0 and is clean.
  /// </summary>
  class UserActionData
  {
    internal int MCurrentUserId = -1;
    internal string MLogonComputer = "";
    internal DateTime MLoggedIn = DateTime.MinValue;
    internal Users.ExitCode MExitCode = Users.ExitCode.Abrupt;
    internal DateTime MLastActivity = DateTime.MinValue;
    internal String MLastAction = "";
    internal String MLastActionForm = "";
    internal long MGenerationId;
    internal long MSavedGenerationId;
    internal bool MUserLogged;

    internal void SetSaved (long savedId)
    {
      lock(this)
      {
        MSavedGenerationId = savedId;
      }
    }

    internal bool Changed ()
    {
      lock (this)
      {
        return MSavedGenerationId != MGenerationId;
      }
    }

    /// <summary>
    /// All fields are value types or immutable strings, so this shallow copy is unaffected by later
    /// changes to the original.
    /// </summary>
    internal UserActionData Copy()
    {
      lock (this)
      {
        return (UserActionData) MemberwiseClone();
      }
    }
  }

    public class UserLoggedData
    {
        /// <summary>
        /// Gets or sets the logon computer.
        /// </summary>
        /// <value>
        /// The logon computer.
        /// </value>
        public String LogonComputer { get; set; }

        /// <summary>
        /// Gets or sets the last activity.
        /// </summary>
        /// <value>
        /// The last activity.
        /// </value>
        public DateTime LastActivity { get; set; }

        /// <summary>
        /// Gets or sets the exit code.
        /// </summary>
        /// <value>
        /// The exit code.
        /// </value>
        public Users.ExitCode ExitCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is logged.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is logged; otherwise, <c>false</c>.
        /// </value>
        public bool IsLogged { get; set; }
    }

  #endregion
}
