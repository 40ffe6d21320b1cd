using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace SqlBackupManager.Tests;

public class SqlBackupTests
{
    private readonly int _port;

    // Each test works in a new folder, the stand-in's data folder, holding Sales and its backup.
    public SqlBackupTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("Data");
        File.WriteAllText("Data/Sales.mdf", "data");
        File.WriteAllText("Data/Sales_log.ldf", "log");
        File.WriteAllText("Sales East", "Data/Sales.mdf\nData/Sales_log.ldf");
        // Port 0 lets the system pick a free port, which Port reads back; the data folder "." is
        // the temporary folder just made current.
        _port = new SqlServerStub.SqlServerStub(0, ".").Port;
        // Every test starts from this backup, whose files hold "data" and "log".
        Run("Sales East", backup => backup.ExportToFile("Sales.bak"));
    }

    private (List<string> Progress, List<Exception> Errors, Exception LastError) Run(string database, Action<SqlBackup> job)
    {
        using (var connection = new SqlConnection($"Data Source=127.0.0.1,{_port};Initial Catalog={database};User ID=sa;Password=any"))
        {
            connection.Open();

            using (var backup = new SqlBackup(new SqlCommand { Connection = connection }))
            {
                var progress = new List<string>();
                backup.ExportProgressChanged += (sender, e) => progress.Add($"export {e.Percent}");
                backup.ImportProgressChanged += (sender, e) => progress.Add($"import {e.Percent}");
                job(backup);
                return (progress, backup.AllExceptions.ToList(), backup.LastError);
            }
        }
    }

    [Fact]
    public void ExportToFileReplacesAnOlderBackup()
    {
        File.WriteAllText("Data/Sales.mdf", "newer");

        var export = Run("Sales East", backup => backup.ExportToFile("Sales.bak"));
        File.WriteAllText("Data/Sales.mdf", "changed");
        Run("Sales East", backup => backup.ImportFromFile("Sales.bak"));

        Assert.Null(export.LastError);
        // Expects percents 1 through 100 once each, then 100 a second time.
        Assert.Equal(Enumerable.Range(1, 100).Append(100).Select(p => $"export {p}"), export.Progress);
        Assert.Equal("newer", File.ReadAllText("Data/Sales.mdf"));
    }

    [Fact]
    public void ImportFromFileRestoresTheBackedUpFiles()
    {
        File.WriteAllText("Data/Sales.mdf", "changed");
        // The restore must recreate the deleted log file as well as overwrite the changed data
        // file.
        File.Delete("Data/Sales_log.ldf");

        var import = Run("Sales East", backup => backup.ImportFromFile("Sales.bak"));

        Assert.Equal(Enumerable.Range(1, 100).Append(100).Select(p => $"import {p}"), import.Progress);
        Assert.Equal("data", File.ReadAllText("Data/Sales.mdf"));
        Assert.Equal("log", File.ReadAllText("Data/Sales_log.ldf"));
    }

    [Fact]
    public void ImportFromFileWithCopyMovesTheFilesToTheDatabaseName()
    {
        var import = Run("Sales Archive", backup => backup.ImportFromFileWithCopy("Sales.bak"));

        Assert.Null(import.LastError);
        Assert.Equal("data", File.ReadAllText("Data/Sales Archive.mdf"));
        Assert.Equal("log", File.ReadAllText("Data/Sales Archive_log.ldf"));
    }

    [Fact]
    public void ServerErrorsAreKeptWithoutTheFinalPercent()
    {
        var export = Run("Missing", backup => backup.ExportToFile("Missing.bak"));
        var import = Run("Sales East", backup => backup.ImportFromFile("Missing.bak"));

        foreach (var run in new[] { export, import })
        {
            Assert.Equal(2, run.Errors.Count);
            Assert.Same(run.Errors[1], run.LastError);
            Assert.DoesNotContain(run.Progress, p => p.EndsWith(" 100"));
        }
    }

    [Fact]
    public void ImportFromFileWithCopyKeepsThrownErrors()
    {
        var missing = Run("Archive", backup => backup.ImportFromFileWithCopy("Missing.bak"));
        // Sales East now lists one file, so the export below writes a one-file backup.
        File.WriteAllText("Sales East", "Data/Sales.mdf");
        Run("Sales East", backup => backup.ExportToFile("Sales.bak"));

        var singleFile = Run("Archive", backup => backup.ImportFromFileWithCopy("Sales.bak"));

        // Each failure is kept as LastError rather than thrown out of Run: the server's error on
        // Missing.bak as a SqlException, and the one-file backup as an
        // ArgumentOutOfRangeException.
        Assert.IsType<SqlException>(missing.LastError);
        Assert.IsType<ArgumentOutOfRangeException>(singleFile.LastError);
    }
}
