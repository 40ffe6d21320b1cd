// A stand-in for SQL Server: it speaks TDS 7.4 on 127.0.0.1 and serves only the statements that
// SqlBackup sends. Database D is the file D in its data folder, listing the paths of D's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub;

public class SqlServerStub
{
    private readonly TcpListener _listener;
    private readonly string _dataFolder;
    private readonly Stream _stream;
    private readonly BinaryWriter _writer = new BinaryWriter(new MemoryStream());

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SqlServerStub(int port, string dataFolder)
    {
        _dataFolder = dataFolder;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var stream = _listener.AcceptTcpClient().GetStream();
                new Thread(() => new SqlServerStub(stream, dataFolder).Serve()) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // A session on one connection.
    private SqlServerStub(Stream stream, string dataFolder)
    {
        _stream = stream;
        _dataFolder = dataFolder;
    }

    public static void Main(string[] args)
    {
        new SqlServerStub(int.Parse(args[0]), args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve()
    {
        var reader = new BinaryReader(_stream);
        var message = new MemoryStream();
        using (_stream)
        {
            try
            {
                for (byte[] header; (header = reader.ReadBytes(8)).Length == 8; )
                {
                    message.Write(reader.ReadBytes((header[2] << 8 | header[3]) - 8));
                    if ((header[1] & 1) == 1)
                    {
                        Answer(header[0], message.ToArray());
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Only prelogin, login and RPC messages get tokens here; a message of any other type, such as
    /// a SQL batch, gets a reply with no tokens at all, where SQL Server would run it.
    /// </summary>
    private void Answer(byte type, byte[] message)
    {
        if (type == 0x12)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
            _writer.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 2, 0, 0 });
        }
        else if (type == 0x10)
        {
            // ENVCHANGE database and collation, LOGINACK and DONE.
            var database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            // The login is accepted whatever its user name and password, unlike SQL Server, which
            // checks them; only the database name is read from it.
            _writer.Write(new byte[] { 0xE3, (byte)(3 + database.Length * 2), 0, 1 });
            WriteName(database);
            _writer.Write(new byte[] { 0, 0xE3, 8, 0, 7, 5, 9, 4, 208, 0, 52, 0, 0xAD, 18, 0, 1, 0x74, 0, 0, 4 });
            WriteName("Stub");
            _writer.Write(new byte[] { 1, 0, 0, 0, 0xFD });
            _writer.Write(new byte[12]);
        }
        else if (type == 0x03)
        {
            Execute(new BinaryReader(new MemoryStream(message)));
            _writer.Write((byte)0xFE);
            _writer.Write(new byte[12]);
        }
        Send(1);
    }

    private void Send(int status)
    {
        var reply = (MemoryStream)_writer.BaseStream;
        _stream.Write(new byte[] { 4, (byte)status, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 });
        reply.WriteTo(_stream);
        reply.SetLength(0);
    }

    private void Execute(BinaryReader reader)
    {
        // Skip ALL_HEADERS, then the 0xFFFF, the id of sp_executesql and the option flags.
        reader.ReadBytes(reader.ReadInt32() + 2);
        string statement = null;
        var parameters = new Dictionary<string, string>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            // Skip the status and the NVARCHAR type, its max length and collation: values of
            // SqlBackup's are short enough never to come as PLP chunks.
            reader.ReadBytes(9);
            parameters[name] = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16()));
            statement = statement ?? parameters[name];
        }

        // The verb, the database, the backup file's parameter, MOVE's pairs and STATS.
        var words = Regex.Match(statement, @"^(?:USE master; )?(BACKUP DATABASE|RESTORE DATABASE|RESTORE FILELIST)(?:ONLY)? (?:(@\w+) )?(?:TO|FROM) DISK = (@\w+)(?: WITH (?:COPY_ONLY, )?(?:MOVE (@\w+) to (@\w+), )*STATS = (\d+))?;$");
        if (!words.Success)
        {
            // Any statement outside these few forms gets error 50000 here, where SQL Server would
            // run it.
            WriteMessage(50000, 16, "The SQL Server stand-in does not serve this statement.");
            return;
        }
        var verb = words.Groups[1].Value;
        var database = parameters.GetValueOrDefault(words.Groups[2].Value, "");
        var catalog = Path.Combine(_dataFolder, database);
        var path = parameters[words.Groups[3].Value];
        try
        {
            if (verb == "BACKUP DATABASE")
            {
                if (!File.Exists(catalog))
                {
                    WriteMessage(911, 16, $"Database '{database}' does not exist.");
                    WriteMessage(3013, 16, $"{verb} is terminating abnormally.");
                    return;
                }
                var set = new BinaryWriter(new MemoryStream());
                var files = File.ReadAllLines(catalog);
                set.Write(files.Length);
                foreach (var file in files)
                {
                    var bytes = File.ReadAllBytes(file);
                    set.Write(file);
                    set.Write(bytes.Length);
                    set.Write(bytes);
                }
                WriteWithStats(verb, new[] { (path, ((MemoryStream)set.BaseStream).ToArray()) }, FileMode.Append, words.Groups[6].Value);
                return;
            }

            // The backup file's first set: its file count, then each file's name and bytes.
            var setReader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
            var backup = Enumerable.Range(0, setReader.ReadInt32()).Select(i => (Path: setReader.ReadString(), Bytes: setReader.ReadBytes(setReader.ReadInt32()))).ToList();
            if (verb == "RESTORE FILELIST")
            {
                // The file list has only two columns, where SQL Server's RESTORE FILELISTONLY
                // returns many more, such as Type and Size.
                _writer.Write(new byte[] { 0x81, 2, 0 });
                foreach (var column in new[] { "LogicalName", "PhysicalName" })
                {
                    // User type, flags (nullable), then NVARCHAR(4000) and its collation.
                    _writer.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 208, 0, 52 });
                    WriteName(column);
                }
                foreach (var file in backup)
                {
                    _writer.Write((byte)0xD1);
                    // The logical name is the file's name without its extension, not the logical
                    // name stored in the backup, as SQL Server would report.
                    WriteText(Path.GetFileNameWithoutExtension(file.Path), 2);
                    WriteText(file.Path, 2);
                }
                return;
            }
            var moves = words.Groups[4].Captures.Zip(words.Groups[5].Captures)
                .ToDictionary(move => parameters[move.First.Value], move => parameters[move.Second.Value]);
            var targets = backup.Select(file => (Path: moves.GetValueOrDefault(Path.GetFileNameWithoutExtension(file.Path), file.Path), file.Bytes)).ToList();
            WriteWithStats(verb, targets, FileMode.Create, words.Groups[6].Value);
            File.WriteAllLines(catalog, targets.Select(target => target.Path));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            WriteMessage(3201, 16, $"Cannot open backup device '{path}'. {ex.Message}");
            WriteMessage(3013, 16, $"{verb} is terminating abnormally.");
        }
    }

    // Writes the files, sending "s percent processed." once the first s percent of all their bytes
    // are written, for s = stats, 2 * stats, ... 100.
    private void WriteWithStats(string verb, IEnumerable<(string Path, byte[] Bytes)> files, FileMode mode, string stats)
    {
        var step = int.Parse(stats);
        var total = files.Sum(file => (long)file.Bytes.Length);
        var written = 0L;
        var next = step;
        void Announce()
        {
            for (; next <= 100 && written * 100 >= total * next; next += step)
            {
                WriteMessage(3211, 10, $"{next} percent processed.");
                Send(0);
            }
        }
        foreach (var file in files)
        {
            using (var stream = new FileStream(file.Path, mode))
            {
                foreach (var b in file.Bytes)
                {
                    stream.WriteByte(b);
                    written++;
                    Announce();
                }
            }
        }
        Announce();
        WriteMessage(3014, 0, $"{verb} successfully processed {total} bytes.");
    }

    private void WriteText(string text, int size)
    {
        _writer.Write((ushort)(text.Length * size));
        _writer.Write(Encoding.Unicode.GetBytes(text));
    }

    private void WriteName(string name)
    {
        _writer.Write((byte)name.Length);
        _writer.Write(Encoding.Unicode.GetBytes(name));
    }

    private void WriteMessage(int number, byte severity, string message)
    {
        _writer.Write((byte)(severity > 10 ? 0xAA : 0xAB));
        _writer.Write((ushort)(message.Length * 2 + 22));
        _writer.Write(number);
        _writer.Write(new byte[] { 1, severity });
        WriteText(message, 1);
        WriteName("Stub");
        _writer.Write(new byte[5]);
    }
}
