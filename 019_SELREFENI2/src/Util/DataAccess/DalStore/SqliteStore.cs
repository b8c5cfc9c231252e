using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using SELREFEN.Util;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.Util.DataAccess.DalStore
{
	/// <summary>
	/// This will store/managing all the Records stored locally in a SQLite database
	/// </summary>
	/// <remarks>The SQlite data file will be located ad <see cref="Config.DataAccessLayerRoot" /></remarks>
	public class SqliteStore : AbstractDalStore
	{
		#region Constants

		private const int CompThreshold = 1000; // IF threshold XML data smaller DON'T bother to compress.
		#endregion

		#region Members

		/// <summary>
		/// Returns the physical file location of the db file
		/// </summary>
		/// <remarks>
		/// It's a rooted path to the LDC_SaveLoc/[DataAccess]/[db file name]
		/// Example: MOTD  == LDC_ContentStoreRoot/DataAccess/MOTD.sqlite
		/// </remarks>
		readonly string dbFile;

		/// <summary>
		/// This is the last physical name + extension + the postfix used when a corrupt db file is renamed during recreate-db attempts.
		/// </summary>
		/// <remarks>
		///   Example "Z:\2.0-dev\data\DataAccess\MOTD.LastCorrupt.sqlite";
		/// </remarks>
		readonly string lastCorruptDbFile;

		/// <summary>
		/// this connection need only be established once.
		/// </summary>
		SQLiteConnection _dbConnection;

		// The following commands perform a lot of data access work sets up prior to hitting the database.
		// However some commands need only consistently perform the same action - e.g. act as a prepared 
		// statement.  They are re-used over time so we should reduce the work of setting them up over
		// and over for this purpose.  Getting the commands ready now.
		readonly SQLiteCommand _delCmd;
		readonly SQLiteParameter _delParmKey;
		readonly SQLiteCommand _getCmd;
		readonly SQLiteParameter _getParmExpiration;
		readonly SQLiteParameter _getParmKey;
		readonly SQLiteCommand _bulkInsCmd;
		readonly SQLiteParameter _bulkInsParmExpiration;
		readonly SQLiteParameter _bulkInsParmKey;
		readonly SQLiteParameter _bulkInsParmComp;
		readonly SQLiteParameter _bulkInsParmXml;
		readonly SQLiteCommand _updCmd;
		readonly SQLiteParameter _updParmExpiration;
		readonly SQLiteParameter _updParmKey;
		readonly SQLiteParameter _updParmComp;
		readonly SQLiteParameter _updParmXml;
		readonly DataRecordDescriptor _descriptor;
		#endregion

		#region Constructor and Others

		/// <summary>
		///   Initializes a new instance of the <see cref="SELREFEN.I2.Util.DataAccess.DalStore.SqliteStore" /> class.
		/// </summary>
		/// <param name = "recordType">Type of the record.</param>
		/// <param name = "desc">The description.</param>
		public SqliteStore(string recordType, DataRecordDescriptor desc)
		{
			dbFile = Path.Combine(Config.DataAccessLayerRoot, recordType);
			lastCorruptDbFile = Path.Combine(Path.GetDirectoryName(dbFile), Path.GetFileNameWithoutExtension(dbFile) +
			                                                                ".CorruptedFile" + Path.GetExtension(dbFile));

			// get things ready by initializing the database connection
			OpenAndInitDb();

			// Get ready the prepared commands
			_getCmd = new SQLiteCommand(
				"SELECT xml,compressed FROM datarecords WHERE key = ? AND (expiration IS NULL OR expiration > ?)", _dbConnection);
			_getParmKey = _getCmd.CreateParameter();
			_getParmKey.ParameterName = "key";
			_getParmExpiration = _getCmd.CreateParameter();
			_getParmExpiration.ParameterName = "expiration";
			_getCmd.Parameters.Add(_getParmKey);
			_getCmd.Parameters.Add(_getParmExpiration);

			_bulkInsCmd = new SQLiteCommand(
				"INSERT INTO datarecords (key, compressed, xml, expiration) VALUES (?, ?, ?, ?)", _dbConnection);
			_bulkInsParmKey = _bulkInsCmd.CreateParameter();
			_bulkInsParmKey.ParameterName = "key";
			_bulkInsParmComp = _bulkInsCmd.CreateParameter();
			_bulkInsParmComp.ParameterName = "compressed";
			_bulkInsParmXml = _bulkInsCmd.CreateParameter();
			_bulkInsParmXml.ParameterName = "xml";
			_bulkInsParmExpiration = _bulkInsCmd.CreateParameter();
			_bulkInsParmExpiration.ParameterName = "expiration";
			_bulkInsCmd.Parameters.Add(_bulkInsParmKey);
			_bulkInsCmd.Parameters.Add(_bulkInsParmComp);
			_bulkInsCmd.Parameters.Add(_bulkInsParmXml);
			_bulkInsCmd.Parameters.Add(_bulkInsParmExpiration);

			_updCmd = new SQLiteCommand(
				"UPDATE datarecords SET Xml = ?, Compressed = ?, Expiration = ? WHERE Key = ?", _dbConnection);
			_updParmXml = _updCmd.CreateParameter();
			_updParmXml.ParameterName = "xml";
			_updParmComp = _updCmd.CreateParameter();
			_updParmComp.ParameterName = "compressed";
			_updParmExpiration = _updCmd.CreateParameter();
			_updParmExpiration.ParameterName = "Expiration";
			_updParmKey = _updCmd.CreateParameter();
			_updParmKey.ParameterName = "Key";
			_updCmd.Parameters.Add(_updParmXml);
			_updCmd.Parameters.Add(_updParmComp);
			_updCmd.Parameters.Add(_updParmExpiration);
			_updCmd.Parameters.Add(_updParmKey);

			_delCmd = new SQLiteCommand("DELETE FROM datarecords WHERE key = ?", _dbConnection);
			_delParmKey = _delCmd.CreateParameter();
			_delCmd.Parameters.Add(_delParmKey);

			_descriptor = desc;
		}

		/// <summary>
		/// Open the database file and create the table if it doesn't exist.  Return connection to it.
		/// </summary>
		protected void OpenAndInitDb()
		{
			string connStr = string.Format(
				"data source={0}; Cache Size=250; page size=32768;Synchronous=Full;",
				dbFile);

			try
			{
				const int maxRetries = 4;
				const int retryWait = 200;

				RetryLoop(rc => {
					_dbConnection = new SQLiteConnection(connStr);
					// Open reads the ambient transaction, which Mono leaves completed on a thread
					// that has closed a WCF channel: no ambient transaction is wanted here.
					using (new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Suppress))
						_dbConnection.Open();
				},
					rc => Log.Debug("SqliteStore.OpenAndInitDb().OnBusy() - Retry # {0}", rc),
					rc => Log.Debug("SqliteStore.OpenAndInitDb().OnRetrySuccess() - Success on retry # {0}", rc), maxRetries, retryWait);

				InitDb();
			}
			catch (SQLiteException e)
			{
				// Only a corrupt or non-database file is rebuilt; any other open failure is
				// wrapped and rethrown with the connection string.
				if (e.ResultCode == SQLiteErrorCode.Corrupt || e.ResultCode == SQLiteErrorCode.NotADb)
				{
					RecreateDatabase("Failed during OpenAndInitDb()", e);
					Log.Warning("SqliteStore.OpenAndInitDb() on '{0}' - Database required recreate during Open. \r\nEx: {1}", _dbConnection.ConnectionString, e);
				}
				else
				{
					throw new SqliteStoreException("Failure creating and opening db connStr", connStr, e);
				}
			}
			catch (Exception e)
			{
				throw new SqliteStoreException("Failure creating and opening db", connStr, e);
			}
		}

		/// <summary>
		/// Dispose method to be implemented by derived classes
		/// </summary>
		protected override void DisposeManaged()
		{
			// Get rid of the prepared commands.
			_bulkInsCmd.Dispose();
			_getCmd.Dispose();
			_delCmd.Dispose();
			_updCmd.Dispose();

			_dbConnection.Close();
			_dbConnection.Dispose();

			_descriptor.Dispose();
		}
		#endregion

		#region Dal handling methods

		/// <summary>
		/// Retrieves the value in the Store that is associated with the specified key
		/// </summary>
		/// <remarks>If key doesnt exist will returns null</remarks>
		/// <param name="key">the key to be used to find the value</param>
		/// <param name="expiration">the date/time when the record is expired</param>
		/// <param name="dicPlaylistValues">the playlist values dictionary to use to expand a potential playlist url</param>
		/// <returns>Returns the Xml for the Record</returns>
		public override string Get(string key, DateTime expiration, bool bAllFieldsRequired, Dictionary<string, string> dicPlaylistValues)
		{
			_getParmKey.Value = key;
			// Expirations are kept as UTC file-time integers, so the comparison here and in Clean
			// is numeric and any writer must use the same encoding.
			_getParmExpiration.Value = expiration.ToFileTimeUtc();

			using (SQLiteDataReader result = ExecuteReader(_getCmd))
			{
				try
				{
					if (result.Read())
					{
						string data = result.GetValue(0).ToString();
						bool isItCompressed = (bool) result.GetValue(1);
						return isItCompressed ? Compression.DeflateUncompress(data) : data;
					}
				}
				catch (SQLiteException se)
				{
					if (se.ResultCode == SQLiteErrorCode.Corrupt)
					{
						RecreateDatabase(GenSqlCommandLogText(_getCmd), se);
					}

					// The exception is rethrown after a rebuild, so the caller still sees this
					// read as failed.
					throw new SqliteStoreException(GenSqlCommandLogText(_getCmd), _dbConnection, se);
				}
			}

			return null;
		}

		/// <summary>
		/// Stores the specifed record in the underlying Store using
		/// a key based on the specified keyName.
		/// </summary>
		/// <param name="record">the record to be stored</param>
		/// <remarks>The Key is extreacted from record/{Typename}/@{keyName}</remarks>
		public override void Store(XmlElement record)
		{
			if (record.Name != _descriptor.DataType)
			{
				throw new DataAccessException("Attempt to store '{0}' as a '{1}' -- NO NO.", record.Name,
				                              _descriptor.DataType);
			}

			string key = DataAccessLayer.GetKey(record, _descriptor);
			DateTime? expirTime = DataAccessLayer.GetExpiration(record, _descriptor);

			// Both commands are prepared and reused, so their expiration must be reset to null
			// here or a record without expiration would keep the previous record's value.
			_bulkInsParmExpiration.Value = null;
			_updParmExpiration.Value = null;

			if (expirTime.HasValue)
			{
				_bulkInsParmExpiration.Value = expirTime.Value.ToFileTimeUtc();
				_updParmExpiration.Value = _bulkInsParmExpiration.Value;
			}

			_bulkInsParmKey.Value = _updParmKey.Value = key;
			_bulkInsParmComp.Value = _updParmComp.Value = false;

			string xml = record.OuterXml;
			// Only the serialized length decides compression, and the flag written with the text
			// tells Get whether to inflate it on the way back.
			if (xml.Length > CompThreshold)
			{
				xml = Compression.DeflateCompress(xml);
				_bulkInsParmComp.Value = _updParmComp.Value = true;
			}

			_bulkInsParmXml.Value = _updParmXml.Value = xml;
			// Upsert by update first: a zero row count means the key is new, so the insert runs
			// with the same parameter values already set for both commands.
			if (RunNonQuery(_updCmd) == 0)
			{
				RunNonQuery(_bulkInsCmd);
			}
		}

		/// <summary>
		/// The Db was having problems with this function so will wrap in a begin/commit block.
		/// </summary>
		/// <param name="records"></param>
		public override void StoreData(IEnumerable<XmlElement> records)
		{
			// All records share one transaction, so a failure in any of them rolls back the whole
			// batch.
			using (SQLiteTransaction trans = _dbConnection.BeginTransaction())
			{
				try
				{
					base.StoreData(records);
					trans.Commit();
				}
				catch (Exception ex)
				{
					TryRollbackAndThrowSqliteStoreException(trans, "SqliteStore.StoreData() Failure", ex);
				}
			}
		}

		/// <summary>
		///   Stores the data.
		/// </summary>
		/// <param name = "fileName">Name of the file.</param>
		public override void StoreData(string fileName)
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand("attach database ? as record_updates", _dbConnection))
				{
					SQLiteParameter fileParm = cmd.CreateParameter();
					fileParm.Value = fileName;
					cmd.Parameters.Add(fileParm);
					RunNonQuery(cmd);
				}
				// The attached file must have the same column order as datarecords, because SELECT
				// * is inserted positionally and existing keys are replaced.
				RunNonQuery("INSERT OR REPLACE INTO datarecords SELECT * from record_updates.datarecords");
			}
			finally
			{
				// Detach runs even if attach failed, so an error from it can replace the original
				// exception.
				RunNonQuery("DETACH DATABASE record_updates");
			}
		}

		/// <summary>
		/// Retrieves all the keys in the store
		/// </summary>
		/// <returns>A list a strings</returns>
		public override List<string> GetAllKeys()
		{
			string query = "SELECT key FROM datarecords";
			using (SQLiteDataReader result = ExecuteReader(query))
			{
				List<String> keys = new List<string>();
				try
				{
					while (result.Read()) keys.Add(result.GetString(0));

					return keys;
				}
				catch (SQLiteException se)
				{
					if (se.ResultCode == SQLiteErrorCode.Corrupt)
					{
						RecreateDatabase(GenSqlCommandLogText(query), se);
					}

					throw new SqliteStoreException(GenSqlCommandLogText(query), _dbConnection, se);
				}
			}
		}

		/// <summary>
		/// Deletes all records 
		/// </summary>
		public override void Truncate()
		{
			RunNonQuery("DELETE FROM datarecords");
		}

		/// <summary>
		/// Not Implemented
		/// </summary>
		public override void Clear()
		{
			// NOT-SUPPORTED/does nothing
		}

		/// <summary>
		/// Cleanup expired records
		/// </summary>
		public override void Clean()
		{
			base.Clean();

			string sqlFmt = "DELETE FROM datarecords where expiration IS NOT NULL AND expiration < {0}";
			string sql = string.Format(sqlFmt, DateTime.Now.ToFileTimeUtc());

			RunNonQuery(sql);
		}

		/// <summary>
		/// Deletes the specified record
		/// </summary>
		/// <param name="key">the key of the record to delete</param>
		public override void Delete(string key)
		{
			_delParmKey.Value = key;
			RunNonQuery(_delCmd);
		}

		/// <summary>
		/// Delete multiple records in one call
		/// </summary>
		/// <param name="keys"></param>
		public override void DeleteKeys(IEnumerable<string> keys)
		{
			using (SQLiteTransaction trans = _dbConnection.BeginTransaction())
			{
				try
				{
					base.DeleteKeys(keys);
					trans.Commit();
				}
				catch (Exception ex)
				{
					TryRollbackAndThrowSqliteStoreException(trans, "SqliteStore.DeleteKeys() Failure", ex);
				}
			}
		}
		#endregion

		#region Helper Methods

		/// <summary>
		/// It's possible the database would be corrupt, but the file was OK
		/// so just check for a table in the return Schema
		/// </summary>
		void InitDb()
		{
			// A file can open without error yet lack the table, so the schema is checked rather
			// than relying on the file's existence.
			DataRow[] schemaRows = _dbConnection.GetSchema("Tables").Select("Table_Name = 'datarecords'");
			if (schemaRows.Length <= 0)
			{
				// Key is the primary key, which is what lets the attached-file merge use INSERT OR
				// REPLACE.
				RunNonQuery("CREATE TABLE datarecords (key varchar(50) primary key not null, compressed bool not null, expiration datetime, xml text not null)");
			}
		}

		/// <summary>
		/// Creates a SQLiteCommand using the Query sent in and returns the SQLiteReader
		/// </summary>
		/// <param name="query">the Query to be sent</param>
		/// <returns>the SQLiteReader with the results</returns>
		SQLiteDataReader ExecuteReader(string query)
		{
			// The reader outlives this using block; the caller owns and must dispose it.
			using (SQLiteCommand cmd = new SQLiteCommand(query, _dbConnection))
			{
				return ExecuteReader(cmd);
			}
		}

		/// <summary>
		/// executes the SQLite command
		/// </summary>
		/// <param name="cmd">the SQLite command to execute</param>
		/// <returns>the SQLiteReader</returns>
		SQLiteDataReader ExecuteReader(SQLiteCommand cmd)
		{
			const int maxRetries = 5;
			const int retryWait = 1000;
			SQLiteDataReader rdr = null;

			try
			{
				RetryLoop(rc => rdr = cmd.ExecuteReader(),
					rc => Log.Debug("SqliteStore.ExecuteReader().OnBusy() - Retry # {0}", rc),
					rc => Log.Debug("SqliteStore.ExecuteReader().OnRetrySuccess() - Success on retry # {0}", rc), maxRetries, retryWait);
				return rdr;
			}
			catch (SQLiteException se)
			{
				if (se.ResultCode == SQLiteErrorCode.Corrupt)
				{
					RecreateDatabase(GenSqlCommandLogText(cmd), se);
				}

				throw new SqliteStoreException(GenSqlCommandLogText(cmd), _dbConnection, se);			
			}
			catch (Exception e)
			{
				throw new SqliteStoreException(GenSqlCommandLogText(cmd), _dbConnection, e);
			}
		}

		/// <summary>
		/// Excuting the query
		/// </summary>
		/// <param name="command">the query to executed</param>
		int RunNonQuery(string command)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(command, _dbConnection))
			{
				return RunNonQuery(cmd);
			}
		}

		int RunNonQuery(SQLiteCommand cmd)
		{
			const int maxRetries = 5;
			const int retryWait = 1000;
			int result = 0;

			try
			{
				RetryLoop(rc => result = cmd.ExecuteNonQuery(),
					rc => Log.Debug("SqliteStore.RunNonQuery().OnBusy() - Retry # {0}", rc),
					rc => Log.Debug("SqliteStore.RunNonQuery().OnRetrySuccess() - Success on retry # {0}", rc), maxRetries, retryWait);
				return result;
			}
			catch (SQLiteException se)
			{
				if (se.ResultCode == SQLiteErrorCode.Corrupt)
				{
					RecreateDatabase(GenSqlCommandLogText(cmd), se);
				}

				throw new SqliteStoreException(GenSqlCommandLogText(cmd), _dbConnection, se);
			}
			catch (Exception e)
			{
				throw new SqliteStoreException(GenSqlCommandLogText(cmd), _dbConnection, e);
			}
		}

		/// <summary>
		/// Attempts to retry the given Action a given number of times with given wait between retries.
		/// </summary>
		/// <param name="sqlWork">
		/// Sql work - expected to handle SqliteExceptions with NONE of the Busy/Locked values.
		/// The param int will indicate how many retries were necessary or 0 for no retry.
		/// </param>
		/// <param name="onBusyNotification">callback to notify something become 'busy' and a retry will be attempted</param>
		/// <param name="onRetrySuccessNotification">if there were retries, and a retry was done successfully, will notify callback.</param>
		/// <param name="maxRetries">Max number of retries for any call before failure</param>
		/// <param name="retryIdleTime">The time to wait (in ms) between retries.</param>
		void RetryLoop(Action<int> sqlWork, Action<int> onBusyNotification, Action<int> onRetrySuccessNotification,
		                            int maxRetries = 5, int retryIdleTime = 1000)
		{
			if (sqlWork == null) throw new ArgumentNullException("sqlWork");

			bool bDone = false;
			int retries = 0;
			Random rnd = new Random();
			do
			{
				try
				{
					sqlWork(retries);
					bDone = true;
				}
				catch (SQLiteException sqlEx)
				{
					// Only Busy, Locked, or CantOpen while the file exists are retried; every
					// other SQLite error goes straight back to the caller.
					if ((sqlEx.ResultCode != SQLiteErrorCode.Busy) && (sqlEx.ResultCode != SQLiteErrorCode.Locked) &&
					    !(sqlEx.ResultCode == SQLiteErrorCode.CantOpen && File.Exists(dbFile))) throw;

					// Try until max count is reached...
					if (retries++ > maxRetries)
					{
						throw new SqliteStoreException(
							string.Format("Exceeded Retry limit, {0}, while executing sql command",
							              maxRetries), _dbConnection);
					}

					// Notify multiple/outstanding/non-designated Busy notifications w/o impacting the ongoing process/retry.
					if (null != onBusyNotification)
					{
						// A failing notification callback is swallowed so that logging can never
						// abort the retry.
						try { onBusyNotification(retries); } catch { }
					}

					// Wait some time then retry action again...
					Thread.Sleep(rnd.Next(100, retryIdleTime));
				}
			} while (!bDone); // Will prob end when the retries exceeds max allowed or an exception is thrown...

			// if this is retrying/after-first-attempt and it succeeded, notify notification/callback.
			if (0 < retries && null != onRetrySuccessNotification)
			{
				try { onRetrySuccessNotification(retries); } catch { }
			}
		}

		string GenSqlCommandLogText(string sql)
		{
			return string.Format("SQLCommand: {0}", sql);
		}

		string GenSqlCommandLogText(SQLiteCommand cmd)
		{
			return GenSqlCommandLogText(cmd, null);
		}

		string GenSqlCommandLogText(SQLiteCommand cmd, string appendText)
		{
			StringBuilder strbldr = new StringBuilder();

			strbldr.AppendFormat("SQLCommand: {0} / '{1}'", cmd.CommandType, cmd.CommandText).AppendLine();
			if (cmd.Parameters.Count > 0)
			{
				strbldr.AppendLine("With Parameters...");
				foreach (SQLiteParameter p in cmd.Parameters)
				{
					if (p.Value == null)
					{
						strbldr.AppendFormat("{0} = null", p.ParameterName).AppendLine();
					}
					else
					{
						strbldr.AppendFormat("{0} = {1}", p.ParameterName, LimitLen(p.Value.ToString(), 100)).AppendLine();
					}
				}
			}

			if (!string.IsNullOrEmpty(appendText)) strbldr.AppendLine(appendText);

			return strbldr.ToString();
		}

		string LimitLen(string s, int maxLen)
		{
			// A value of exactly maxLen characters also gets "..." added even though nothing was
			// cut.
			if (!string.IsNullOrEmpty(s) && s.Length >= maxLen) return s.Substring(0, Math.Min(s.Length, maxLen)) + "...";
			return s;
		}

		/// <summary>
		/// Weap off and recreate the database file...
		/// - Try to close it if it's open
		/// - If some derivative file (.lastCorrupt.sqlite) already exists, delete it.
		/// - Move the live one to some leading / derivative file name (lastCorrupt.sqlite)
		/// - Reopen a new Db file with definition/layout.
		/// </summary>
		/// <remarks>
		/// NOTE: This is a bit risky / may not be the best solution since it:
		///		- Deletes some derivative of the original file containing previous, possibly corrupt, Db info to make room for the new derivative.
		///		- Moves the only 'known/last good' Db file (of currently corrupt Db file).
		/// </remarks>
		/// <param name="exMsg">Reason the recreate-db is happening.</param>
		/// <param name="originalEx">The orig exception the lead to the recreate-db.</param>
		/// <exception cref="SqliteStoreExceptionRecreateDb">
		/// Any exception encountered during re-create is captured and wrapped along with the orig exception in this exception.
		/// </exception>
		void RecreateDatabase(string exMsg, Exception originalEx)
		{
			try
			{
				_dbConnection.Close();

				int idx = 1;
				// when we move the existing corrupt db, to keep it for analysis, avoid any naming conflicts.
				string[] existingCorruptedFiles = Directory.GetFiles(Path.GetDirectoryName(lastCorruptDbFile), Path.GetFileName(lastCorruptDbFile) + "*");
				if (existingCorruptedFiles.Length > 0) // Found some already, but which/what the max/last index?
				{
					// The group captures the digits after the CorruptedFile suffix, so
					// "MOTD.CorruptedFile3.sqlite" style names do not match and the index falls
					// back to 1.
					Regex r = new Regex("^.*\\.CorruptedFile([\\d])*$");
					Match m = r.Match(existingCorruptedFiles[0]);
					if (!m.Success || !Int32.TryParse(m.Groups[1].Value, out idx))	idx = 1;
					else idx++;

					// Only the first match found is removed, so at most one older corrupt copy is
					// dropped per rebuild.
					File.Delete(existingCorruptedFiles[0]);
				}

				// The corrupt file is moved aside before reopening, so Open creates an empty file
				// and InitDb adds the table to it.
				File.Move(dbFile, lastCorruptDbFile + idx.ToString());
				_dbConnection.Open();
				InitDb();
			}
			catch (Exception ex)
			{
				throw new SqliteStoreExceptionRecreateDb(exMsg, _dbConnection, originalEx, ex);
			}
		}

		void TryRollbackAndThrowSqliteStoreException(SQLiteTransaction trans, string msg, Exception ex)
		{
			try
			{
				// Rollback success still ends in a throw, and that throw is caught below, so
				// callers always receive the rollback-failure exception type.
				trans.Rollback();
				throw new SqliteStoreException("DB Rollback due to: " + msg, _dbConnection, ex);
			}
			catch (Exception ex2)
			{
				throw new SqliteStoreExceptionWithRollbackFailure(msg, _dbConnection, ex, ex2);
			}
		}
		#endregion
	}
}
