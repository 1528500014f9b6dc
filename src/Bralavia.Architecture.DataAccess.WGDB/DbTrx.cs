/*
 * Wraps one connection from Wgdb.Connection() and a transaction begun on it at construction:
 * callers run commands through ExecuteNonQuery, then call Commit, and Dispose rolls back anything
 * not committed and closes the connection. If the connection is null or not open, SqlTransaction
 * stays null and Commit returns false. Committing or rolling back an SqlTransaction sets its
 * Connection to null, and Commit, Rollback and Dispose use that to tell when a transaction is
 * already finished.
 */
using System;
using System.Data.SqlClient;
using Bralavia.Architecture.DataAccess.WGDB.Log;
using Bralavia.Core.DataAccess.WGDB;

namespace Bralavia.Architecture.DataAccess.WGDB
{
    public class DbTrx : IDisposable
    {
        private SqlConnection _mSqlConn;
        public SqlTransaction SqlTransaction { get; private set; }

        public DbTrx()
        {
            SqlTransaction = null;

            try
            {
              _mSqlConn = Wgdb.Connection();

              if (_mSqlConn == null)
                return;

              if (_mSqlConn.State != System.Data.ConnectionState.Open)
                return;

              SqlTransaction = _mSqlConn.BeginTransaction();
            }
            catch
            {
              // A failure while getting the connection or beginning the transaction releases
              // whatever was already acquired.
              Dispose();
            }
        }

        public int ExecuteNonQuery(SqlCommand sqlCmd)
        {
            try
            {
                sqlCmd.Connection = _mSqlConn;
                sqlCmd.Transaction = SqlTransaction;

                return sqlCmd.ExecuteNonQuery();
            }
            finally
            {
                // Detaching afterwards lets the caller reuse or dispose the command without it
                // still pointing at this connection and transaction.
                sqlCmd.Connection = null;
                sqlCmd.Transaction = null;
            }
        }

        public bool Commit()
        {
            if (SqlTransaction == null)
            {
                return false;
            }

            if (SqlTransaction.Connection != null)
            {
                SqlTransaction.Commit();
                return true;
            }

            Log.Log.Error("DB_TRX has been already commited!");

            return false;
        } // Commit

        public void Rollback()
        {
            if (SqlTransaction != null)
            {
                if (SqlTransaction.Connection == null)
                {
                    return;
                }

                SqlTransaction.Rollback();
            }
        } // Rollback

        public void Dispose()
        {
            if (SqlTransaction != null)
            {
                // Rollback returns early once the transaction is committed, so a committed
                // transaction is kept when the object is disposed.
                Rollback();
                SqlTransaction.Dispose();
                SqlTransaction = null;
            }

            if (_mSqlConn == null)
                return;

            _mSqlConn.Close();

            _mSqlConn.Dispose();
            _mSqlConn = null;
        } // Dispose
    } // DbTrx
}
