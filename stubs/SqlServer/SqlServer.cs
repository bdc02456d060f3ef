// A stand-in for SQL Server, for tests and tries only: it speaks enough of the TDS protocol for
// System.Data.SqlClient to log in (any login) and carries out only what SystemUpgrade's SqlLibrary
// sends for the New DataBase dialog; any other statement answers an error.
// Start: SqlServer.exe PORT DATADIR (it listens on 127.0.0.1 only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class SqlServer
{
    const string Name = @"\[((?:[^\]]|\]\])+)\]", Files = @"\(\s*NAME = N'(?:[^']|'')*', FILENAME = N'((?:[^']|'')*)'[^)]*\)\s*";
    static readonly Regex Statement = new Regex(@"\G\s*(?:(?<Master>Select Physical_name FROM sys\.master_files\b[^;]*)|CREATE DATABASE " + Name + @" ON\s+PRIMARY\s*" + Files +
        "LOG ON\\s*" + Files + "[^;]*|ALTER DATABASE " + Name + @" SET RECOVERY (\w+))\s*;?\s*", RegexOptions.IgnoreCase);
    // Database name to recovery model; names registered through RegisterWebDB in call order.
    public readonly Dictionary<string, string> Databases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Registered = new List<string>();
    public readonly int Port;
    readonly string Master;

    public SqlServer(int Port, string DataDir)
    {
        Directory.CreateDirectory(DataDir);
        Master = Path.GetFullPath(Path.Combine(DataDir, "master.mdf"));
        File.WriteAllBytes(Master, new byte[0]);
        TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
        Listener.Start();
        this.Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                Stream Client = Listener.AcceptTcpClient().GetStream();
                new Thread(() => Serve(Client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        new SqlServer(int.Parse(args[0]), args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    // Each message, in one packet or more, gets its reply in one.
    void Serve(Stream Client)
    {
        BinaryReader In = new BinaryReader(Client);
        try
        {
            while (true)
            {
                MemoryStream Message = new MemoryStream(), Reply = new MemoryStream();
                byte[] Header;
                do
                {
                    Header = In.ReadBytes(8);
                    byte[] Body = In.ReadBytes((Header[2] << 8 | Header[3]) - 8);
                    Message.Write(Body, 0, Body.Length);
                } while ((Header[1] & 1) == 0);
                Reply.Write(new byte[] { 4, 1, 0, 0, 0, 0, 1, 0 }, 0, 8);
                lock (this)
                {
                    Answer(Header[0], Message.ToArray(), new BinaryWriter(Reply));
                }
                byte[] Packet = Reply.ToArray();
                Packet[2] = (byte)(Packet.Length >> 8);
                Packet[3] = (byte)Packet.Length;
                Client.Write(Packet, 0, Packet.Length);
            }
        }
        catch (Exception)
        {
            // The client has gone.
            Client.Close();
        }
    }

    void Answer(int Type, byte[] Data, BinaryWriter Out)
    {
        if (Type == 0x12)
        {
            // PRELOGIN: VERSION, and ENCRYPTION not supported.
            Out.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
            return;
        }
        if (Type == 0x10)
        {
            // LOGINACK, then the collation that SqlClient needs to send string parameters.
            Out.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 14, 0, 0, 0 });
            Out.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
            Done(Out, 0xFD, 0, 0);
            return;
        }
        int At = BitConverter.ToInt32(Data, 0);
        try
        {
            if (Type == 0x03)
            {
                Call(Data, At, Out);
                return;
            }
            // A batch is parsed whole before any of it runs.
            string Sql = Encoding.Unicode.GetString(Data, At, Data.Length - At);
            List<Match> Statements = new List<Match>();
            for (At = 0; At < Sql.Length; At += Statements[Statements.Count - 1].Length)
            {
                Statements.Add(Statement.Match(Sql, At));
                if (Statements[Statements.Count - 1].Length == 0)
                {
                    throw new ExternalException("Incorrect syntax near '" + Sql.Substring(At).Trim() + "'.", 102);
                }
            }
            foreach (Match Next in Statements)
            {
                int Rows = Carry(Next.Groups, Out);
                Done(Out, 0xFD, (Rows > 0 ? 0x10 : 0) | (Next == Statements[Statements.Count - 1] ? 0 : 1), Rows);
            }
        }
        catch (Exception Error)
        {
            // ERROR: number, state 1, class 16, message, no server or procedure name, line 0.
            Out.Write((byte)0xAA);
            Out.Write((ushort)(14 + 2 * Error.Message.Length));
            Out.Write(Error is ExternalException ? ((ExternalException)Error).ErrorCode : 50000);
            Out.Write(new byte[] { 1, 16 });
            Out.Write((ushort)Error.Message.Length);
            Out.Write(Encoding.Unicode.GetBytes(Error.Message));
            Out.Write(new byte[6]);
            Done(Out, 0xFD, 2, 0);
        }
    }

    // Carries out one statement; gives the number of rows sent.
    int Carry(GroupCollection Part, BinaryWriter Out)
    {
        if (Part["Master"].Success)
        {
            Console.WriteLine("sys.master_files: " + Master);
            // This always sends one row holding master's own file path, whatever the rest of the
            // query asks for; SQL Server returns every matching row of sys.master_files.
            Out.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0xE7, 8, 2, 9, 4, 0xD0, 0, 0x34, 0, 0xD1 });
            Out.Write((ushort)(2 * Master.Length));
            Out.Write(Encoding.Unicode.GetBytes(Master));
            return 1;
        }
        string Database = (Part[1].Value + Part[4].Value).Replace("]]", "]");
        if (Part[4].Success)
        {
            if (!Databases.ContainsKey(Database))
            {
                throw new ExternalException("Database '" + Database + "' does not exist.", 5011);
            }
            // Any word is accepted here as the recovery model, whereas SQL Server takes only FULL,
            // BULK_LOGGED or SIMPLE.
            Databases[Database] = Part[5].Value.ToUpperInvariant();
            Console.WriteLine("ALTER DATABASE " + Database + " SET RECOVERY " + Databases[Database]);
            return 0;
        }
        if (Databases.ContainsKey(Database))
        {
            throw new ExternalException("Database '" + Database + "' already exists. Choose a different database name.", 1801);
        }
        // The data and log files are created empty, whereas SQL Server writes real database files
        // at its initial sizes.
        File.WriteAllBytes(Part[2].Value.Replace("''", "'").Replace('\\', '/'), new byte[0]);
        File.WriteAllBytes(Part[3].Value.Replace("''", "'").Replace('\\', '/'), new byte[0]);
        Databases[Database] = "FULL";
        Console.WriteLine("CREATE DATABASE " + Database + ": " + Part[2].Value + ", " + Part[3].Value);
        return 0;
    }

    // RPC: procedure name, options, then the nvarchar parameter: name, status, type, value.
    void Call(byte[] Data, int At, BinaryWriter Out)
    {
        string Procedure = Encoding.Unicode.GetString(Data, At + 2, 2 * BitConverter.ToUInt16(Data, At));
        At += 4 + 2 * Procedure.Length;
        string Param = Encoding.Unicode.GetString(Data, At + 1, 2 * Data[At]);
        At += 10 + 2 * Data[At];
        if (!(Procedure + " " + Param).Equals("RegisterWebDB @DataBaseName", StringComparison.OrdinalIgnoreCase))
        {
            throw new ExternalException("Could not find stored procedure '" + Procedure + "'.", 2812);
        }
        Registered.Add(Encoding.Unicode.GetString(Data, At + 2, BitConverter.ToUInt16(Data, At)));
        Console.WriteLine("RegisterWebDB @DataBaseName=" + Registered[Registered.Count - 1]);
        Out.Write((byte)0x79);
        Out.Write(0);
        Done(Out, 0xFE, 0, 0);
    }

    static void Done(BinaryWriter Out, byte Token, int Status, long Rows)
    {
        Out.Write(Token);
        Out.Write((short)Status);
        Out.Write((short)0);
        Out.Write(Rows);
    }
}
