/*
 * Command-line tool that opens a SQL Server connection from the first argument and runs the
 * SqlBackup job named by the second on the backup file given in the third. It prints each export
 * or import progress percent and every collected error, then returns 0 on success, 1 when the job
 * left a LastError and 2 for bad arguments.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SqlBackupManager
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var jobs = new Dictionary<string, Action<SqlBackup, string>>
            {
                ["export"] = (backup, filePath) => backup.ExportToFile(filePath),
                ["import"] = (backup, filePath) => backup.ImportFromFile(filePath),
                ["import-copy"] = (backup, filePath) => backup.ImportFromFileWithCopy(filePath),
            };

            // Fewer than three arguments, or a job name not in the table, print the usage and
            // return 2; any arguments after the third are ignored.
            if (args.Length < 3 || !jobs.TryGetValue(args[1], out var job))
            {
                Console.WriteLine("usage: Example \"<connection string>\" export|import|import-copy <backup file>");
                return 2;
            }

            using (var connection = new SqlConnection(args[0]))
            {
                connection.Open();

                using (var backup = new SqlBackup(new SqlCommand { Connection = connection }))
                {
                    backup.ExportProgressChanged += (sender, e) => Console.WriteLine(e.Percent);
                    backup.ImportProgressChanged += (sender, e) => Console.WriteLine(e.Percent);

                    job(backup, args[2]);

                    // Collected errors are printed even when the job succeeds; only LastError
                    // decides whether the return value is 1.
                    foreach (var error in backup.AllExceptions)
                    {
                        Console.WriteLine(error.Message);
                    }

                    if (backup.LastError != null)
                    {
                        Console.WriteLine($"failed: {backup.LastError.Message}");
                        return 1;
                    }

                    Console.WriteLine("done");
                    return 0;
                }
            }
        }
    }
}
