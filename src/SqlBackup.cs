/*
 * Runs SQL Server backup and restore statements through one caller-supplied SqlCommand and turns
 * the server's progress messages into percent events. Each public operation sets the export/import
 * mode flag, clears LastError, attaches Connection_InfoMessage to the command's connection and
 * runs its statement with STATS = 1. It raises a final 100 percent event only when no error was
 * recorded. The handler sends numeric progress lines to the export or import event according to
 * the mode flag, and stores severe messages as exceptions. Every operation ends by closing the
 * connection and detaching the handler, and failures are kept in LastError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SqlBackupManager
{
    public class SqlBackup : IDisposable
    {
        /// <summary>
        /// Shared by all operations. Its connection and that connection's database decide what is
        /// backed up or restored.
        /// </summary>
        private SqlCommand _cmd;
        public delegate void ExportProgressChange(object sender, ExportProgressArgs e);
        public event ExportProgressChange ExportProgressChanged;

        public delegate void ImportProgressChange(object sender, ImportProgressArgs e);
        public event ImportProgressChange ImportProgressChanged;

        /// <summary>
        /// Collects every server message with severity above 10 across calls. Unlike LastError, it
        /// is not cleared when an operation starts.
        /// </summary>
        public List<Exception> AllExceptions;
        /// <summary>
        /// Reset to null at the start of each operation. It is set either by the message handler or
        /// by a caught exception, so callers check it instead of catching.
        /// </summary>
        public Exception LastError;

        /// <summary>
        /// Set by the last operation started. Connection_InfoMessage reads it to choose which
        /// progress event to raise.
        /// </summary>
        private bool _exporting;

        public SqlBackup(SqlCommand cmd)
        {
            _cmd = cmd;
            AllExceptions = new List<Exception>();
        }

        public void ExportToFile(string filePath)
        {
            _exporting = true;
            LastError = null;

            try
            {
                // Deleting an existing file first makes the backup start a new file rather than
                // append to the old one.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                using (_cmd)
                {
                    // With this set, server errors of lower severity arrive through InfoMessage
                    // instead of being thrown as SqlException. That is why LastError is checked
                    // after ExecuteNonQuery.
                    _cmd.Connection.FireInfoMessageEventOnUserErrors = true;
                    _cmd.Connection.InfoMessage += Connection_InfoMessage;

                    _cmd.CommandText = @"BACKUP DATABASE @database " +
                        @"TO DISK = @filePath WITH COPY_ONLY, STATS = 1;";
                    _cmd.Parameters.Clear();
                    _cmd.Parameters.AddWithValue("@filePath", filePath);
                    _cmd.Parameters.AddWithValue("@database", _cmd.Connection.Database);

                    _cmd.ExecuteNonQuery();

                    // A severe message recorded by the handler leaves LastError set, so the
                    // closing 100 percent is sent only on a clean run.
                    if (LastError == null)
                    {
                        OnExportProgressChanged(new ExportProgressArgs() { Percent = 100 });
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            finally
            {
                // Runs on success and failure alike. Detaching the handler keeps later calls from
                // receiving duplicate notifications.
                _cmd.Connection.Close();
                _cmd.Connection.InfoMessage -= Connection_InfoMessage;
                _cmd.Connection.FireInfoMessageEventOnUserErrors = false;
            }
        }

        /// <summary>
        /// Handles each message batch the server sends while a statement runs. Messages above
        /// severity 10 are treated as errors. Lower ones are progress lines whose first word is
        /// parsed as the percent, so "42 percent processed." gives 42.
        /// </summary>
        private void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError err in e.Errors)
            {
                if (err.Class > 10)
                {
                    LastError = new Exception(err.Message);

                    AllExceptions.Add(LastError);
                }
                else
                {
                    try
                    {
                        if (_exporting)
                        {
                            // Messages whose first word is not a number, such as the completion
                            // summary, fail Convert.ToInt32 and are dropped by the empty catch.
                            OnExportProgressChanged(new ExportProgressArgs() { Percent = Convert.ToInt32(err.Message.Split(' ')[0]) });
                        }
                        else
                        {
                            OnImportProgressChanged(new ImportProgressArgs() { Percent = Convert.ToInt32(err.Message.Split(' ')[0]) });
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        public void ImportFromFile(string filePath)
        {
            _exporting = false;
            LastError = null;

            try
            {
                using (_cmd)
                {
                    _cmd.Connection.FireInfoMessageEventOnUserErrors = true;
                    _cmd.Connection.InfoMessage += Connection_InfoMessage;

                    // Switching to master first keeps this connection out of the database being
                    // replaced, because RESTORE cannot overwrite a database that is in use.
                    _cmd.CommandText = "USE master; RESTORE DATABASE @database " +
                        @"FROM DISK = @filePath WITH STATS = 1;";
                    _cmd.Parameters.Clear();
                    _cmd.Parameters.AddWithValue("@filePath", filePath);
                    _cmd.Parameters.AddWithValue("@database", _cmd.Connection.Database);

                    _cmd.ExecuteNonQuery();

                    if (LastError == null)
                    {
                        OnImportProgressChanged(new ImportProgressArgs() { Percent = 100 });
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            finally
            {
                _cmd.Connection.Close();
                _cmd.Connection.InfoMessage -= Connection_InfoMessage;
                _cmd.Connection.FireInfoMessageEventOnUserErrors = false;
            }
        }

        /// <summary>
        /// Restores under the same database name but relocates the files. It reads the backup's
        /// file list, then moves the first file to &lt;db&gt;.mdf and the second to
        /// &lt;db&gt;_log.ldf, each placed in the directory of its original physical path.
        /// </summary>
        public void ImportFromFileWithCopy(string filePath)
        {
            _exporting = false;
            LastError = null;

            try
            {
                using (_cmd)
                {

                    _cmd.CommandText = @"RESTORE FILELISTONLY FROM DISK = @filePath;";
                    _cmd.Parameters.Clear();
                    _cmd.Parameters.AddWithValue("@filePath", filePath);
                    var fileList = new List<string>();
                    var folderList = new List<string>();

                    // RESTORE FILELISTONLY returns one row per file in the backup. Column 0 is the
                    // logical name and column 1 is the physical path recorded at backup time.
                    using (var reader = _cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            fileList.Add(reader[0].ToString());
                            folderList.Add(Path.GetDirectoryName(reader[1].ToString()));
                        }
                    }

                    // Attached only after the file list is read, so progress handling covers just
                    // the restore.
                    _cmd.Connection.FireInfoMessageEventOnUserErrors = true;
                    _cmd.Connection.InfoMessage += Connection_InfoMessage;

                    _cmd.CommandText = "USE master; RESTORE DATABASE @database " +
                        @"FROM DISK = @filePath WITH";

                    // The code uses fileList entries 0 and 1, so the backup must list at least two
                    // files, with data first and log second. With fewer files, the index access
                    // throws and the exception ends up in LastError.
                    _cmd.CommandText += " MOVE @dataFile to @dataTarget,";
                    _cmd.CommandText += " MOVE @logFile to @logTarget,";
                    _cmd.CommandText += " STATS = 1;";
                    _cmd.Parameters.AddWithValue("@dataFile", fileList[0]);
                    // Example: for a connection on database Sales whose data file was
                    // D:\Data\old.mdf, the target becomes D:\Data\Sales.mdf.
                    _cmd.Parameters.AddWithValue("@dataTarget", Path.Combine(folderList[0], $"{_cmd.Connection.Database}.mdf"));
                    _cmd.Parameters.AddWithValue("@logFile", fileList[1]);
                    _cmd.Parameters.AddWithValue("@logTarget", Path.Combine(folderList[1], $"{_cmd.Connection.Database}_log.ldf"));
                    // @filePath from the file-list query is still in Parameters, so only the new
                    // parameters are added here.
                    _cmd.Parameters.AddWithValue("@database", _cmd.Connection.Database);

                    _cmd.ExecuteNonQuery();

                    if (LastError == null)
                    {
                        OnImportProgressChanged(new ImportProgressArgs() { Percent = 100 });
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = ex;
            }
            finally
            {
                _cmd.Connection.Close();
                _cmd.Connection.InfoMessage -= Connection_InfoMessage;
                _cmd.Connection.FireInfoMessageEventOnUserErrors = false;
            }
        }

        protected virtual void OnExportProgressChanged(ExportProgressArgs e)
        {
            ExportProgressChanged?.Invoke(this, e);
        }

        protected virtual void OnImportProgressChanged(ImportProgressArgs e)
        {
            ImportProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Cancels any running command, drops the reference and empties the exception list. Each
        /// step swallows its own exceptions, so Dispose itself does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cmd.Cancel();
                _cmd = null;
            }
            catch
            {

            }

            try
            {
                AllExceptions.Clear();
                AllExceptions = null;
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// Progress payload for restores. Percent comes from the server's STATS messages, or is 100 at
    /// completion.
    /// </summary>
    public class ImportProgressArgs
    {
        public int Percent { get; set; }
        
    }

    /// <summary>
    /// Progress payload for backups, filled the same way as the import payload.
    /// </summary>
    public class ExportProgressArgs
    {
        public int Percent { get; set; }
        
    }
}
