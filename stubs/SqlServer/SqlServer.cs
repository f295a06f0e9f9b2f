// Stand-in for SQL Server: speaks only the TDS that InstallDb's SqlConnection uses under Mono
// (see shared/tds.md). RESTORE DATABASE copies the backup file to Data/<name>.mdf in the working
// folder. Usage: mono SqlServer.exe <port> <login> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class SqlServer
{
    static string login, password;

    static void Main(string[] args)
    {
        login = args[1];
        password = args[2];
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            BinaryReader reader = new BinaryReader(stream);
            MemoryStream message = new MemoryStream();
            byte[] header;
            while ((header = reader.ReadBytes(8)).Length == 8)
            {
                byte[] payload = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 1) == 0)
                {
                    continue;
                }
                MemoryStream answer = new MemoryStream();
                BinaryWriter w = new BinaryWriter(answer);
                if (header[0] == 0x12)
                {
                    // VERSION at offset 11, ENCRYPTION (not supported) at offset 17.
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                }
                else if (header[0] == 0x10)
                {
                    Login(message.ToArray(), w);
                }
                else
                {
                    Batch(message.ToArray(), w);
                }
                message.SetLength(0);
                int length = (int)answer.Length + 8;
                stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                answer.WriteTo(stream);
            }
        }
    }

    static void Login(byte[] m, BinaryWriter w)
    {
        string user = Field(m, 40, 0), pwd = Field(m, 44, 0xA5);
        if (user != login || pwd != password)
        {
            Error(w, 18456, 14, "Login failed for user '" + user + "'.");
            return;
        }
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0, 0, 4 });
            Name(t, "SqlServer");
            t.Write(new byte[] { 15, 0, 7, 0xD0 });
        });
        Done(w, 0);
    }

    // A LOGIN7 text field; each password byte is nibble-swapped and XORed with 0xA5.
    static string Field(byte[] m, int at, int mask)
    {
        byte[] text = new byte[BitConverter.ToUInt16(m, at + 2) * 2];
        for (int i = 0; i < text.Length; i++)
        {
            int b = m[BitConverter.ToUInt16(m, at) + i] ^ mask;
            text[i] = (byte)(mask == 0 ? b : b << 4 | b >> 4);
        }
        return Encoding.Unicode.GetString(text);
    }

    static void Batch(byte[] m, BinaryWriter w)
    {
        int headers = BitConverter.ToInt32(m, 0);
        string sql = Encoding.Unicode.GetString(m, headers, m.Length - headers);
        // This stub answers only a use statement or a RESTORE DATABASE ... FROM DISK batch and
        // returns error 40000 for anything else, unlike SQL Server, which runs any T-SQL batch.
        Match restore = Regex.Match(sql, @"^RESTORE DATABASE \[(.+?)\] FROM\s+DISK = N'((?:[^']|'')*)'");
        if (Regex.IsMatch(sql, @"^use \[.+\]$"))
        {
            // A use batch gets only a DONE token here, with no check that the database exists and
            // no database-change ENVCHANGE token, both of which SQL Server gives.
            Done(w, 0);
        }
        else if (!restore.Success)
        {
            Error(w, 40000, 16, "Statement not supported by the stand-in: " + sql);
        }
        else
        {
            string name = restore.Groups[1].Value, path = restore.Groups[2].Value.Replace("''", "'").Replace('\\', '/');
            if (!File.Exists(path))
            {
                Error(w, 3201, 16, "Cannot open backup device '" + path + "'. Operating system error 2(The system cannot find the file specified.).");
                return;
            }
            Directory.CreateDirectory("Data");
            // The backup file is copied byte for byte and anything after the quoted path is
            // ignored, unlike SQL Server, which reads the backup format and writes the database's
            // own data and log files.
            File.Copy(path, Path.Combine("Data", name + ".mdf"), true);
            Done(w, 0);
        }
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            Name(t, "SqlServer");
            Name(t, "");
            t.Write(1);
        });
        Done(w, 2);
    }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        MemoryStream data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(token);
        w.Write((ushort)data.Length);
        data.WriteTo(w.BaseStream);
    }

    static void Name(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }

    static void Done(BinaryWriter w, ushort status)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(0L);
    }
}
