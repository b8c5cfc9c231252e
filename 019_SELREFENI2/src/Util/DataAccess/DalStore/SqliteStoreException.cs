/*
 * Three exception types that carry a description of the SQLite connection alongside the message;
 * SqliteStore throws them. The base type keeps that description in dbConnString, and the two
 * subclasses each hold a second exception from a rollback or a database recreate. Each subclass
 * appends that second exception after a CRLF in both Message and ToString.
 */
using System;
using System.Data.SQLite;

namespace SELREFEN.I2.Util.DataAccess.DalStore
{
	/// <summary>
	///   Wrapper for sql-specific exceptions that tend to describe the problem but dont indcate the underlying sql being attempted that was the culprit/cause.
	///   This will do that.
	/// </summary>
	public class SqliteStoreException : Exception
	{
		public string dbConnString;
		/// <summary>
		/// Stores conn.ToString() rather than reading a connection-string property, so a null conn
		/// fails here with NullReferenceException.
		/// </summary>
		public SqliteStoreException(string msg, SQLiteConnection conn) : base(msg) { dbConnString = conn.ToString();  }

		public SqliteStoreException(string msg, SQLiteConnection conn, Exception ie) : base(msg, ie) { dbConnString = conn.ToString(); }

		/// <summary>
		/// For when only the raw connection string exists, as in OpenAndInitDb before a connection
		/// has opened.
		/// </summary>
		public SqliteStoreException(string msg, string connStr, Exception ie) : base(msg, ie) { dbConnString = connStr; }
	}

	public class SqliteStoreExceptionWithRollbackFailure : SqliteStoreException
	{
		public Exception RollBackException;

		public SqliteStoreExceptionWithRollbackFailure(string msg, SQLiteConnection conn, Exception ie, Exception rollBackException)
			: base(msg, conn, ie) { RollBackException = rollBackException; }

		public SqliteStoreExceptionWithRollbackFailure(string msg, string connStr, Exception ie, Exception rollBackException)
			: base(msg, connStr, ie) { RollBackException = rollBackException; }

		/// <summary>
		/// Dereferences RollBackException, so a null one makes reading Message itself throw.
		/// </summary>
		public override string Message { get { return base.Message + "\r\nRollback Exception: " + RollBackException.Message; } }

		public override string ToString() { return base.ToString() + "\r\nRollback Exception: " + RollBackException; }
	}

	public class SqliteStoreExceptionRecreateDb : SqliteStoreException
	{
		public Exception RecreateException;

		public SqliteStoreExceptionRecreateDb(string msg, SQLiteConnection conn, Exception ie, Exception recreateException)
			: base(msg, conn, ie) { RecreateException = recreateException; }

		public SqliteStoreExceptionRecreateDb(string msg, string connStr, Exception ie, Exception recreateException)
			: base(msg, connStr, ie) { RecreateException = recreateException; }

		/// <summary>
		/// Same pattern as the rollback variant: a null RecreateException makes Message throw.
		/// </summary>
		public override string Message { get { return base.Message + "\r\nRecreate Db Exception: " + RecreateException.Message; } }

		public override string ToString() { return base.ToString() + "\r\nRecreate Db Exception: " + RecreateException; }
	}
}
