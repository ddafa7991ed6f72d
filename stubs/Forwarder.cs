// Stand-in for what SQL Anywhere answers and MariaDB lacks: listens on 127.0.0.1 at SQL Anywhere's port,
// hands every byte on to MariaDB and back, and in the client's statements (COM_QUERY, COM_STMT_PREPARE)
// puts the publisher's name in place of CURRENT PUBLISHER. Usage: Forwarder.exe port mariadb-port publisher
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Forwarder
{
    static readonly Encoding Bytes = Encoding.GetEncoding("iso-8859-1");

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient(), server = new TcpClient("127.0.0.1", int.Parse(args[1]));
            client.NoDelay = server.NoDelay = true;
            new Thread(() => Copy(server.GetStream(), client.GetStream(), null)).Start();
            new Thread(() => Copy(client.GetStream(), server.GetStream(), "'" + args[2] + "'")).Start();
        }
    }

    static void Copy(Stream from, Stream to, string publisher)
    {
        try
        {
            if (publisher == null)
                from.CopyTo(to);
            else
            {
                var head = new byte[4];
                while (Read(from, head))
                {
                    var body = new byte[head[0] | head[1] << 8 | head[2] << 16];
                    Read(from, body);
                    string text = body.Length > 0 && (body[0] == 3 || body[0] == 0x16) ? Bytes.GetString(body) : "";
                    if (text.Contains("CURRENT PUBLISHER"))
                    {
                        body = Bytes.GetBytes(text.Replace("CURRENT PUBLISHER", publisher));
                        head[0] = (byte)body.Length; head[1] = (byte)(body.Length >> 8); head[2] = (byte)(body.Length >> 16);
                    }
                    to.Write(head, 0, 4);
                    to.Write(body, 0, body.Length);
                }
            }
        }
        catch (Exception) { }
        from.Close();
        to.Close();
    }

    static bool Read(Stream from, byte[] buffer)
    {
        for (int n = 0, got; n < buffer.Length; n += got)
            if ((got = from.Read(buffer, n, buffer.Length - n)) == 0)
                return false;
        return true;
    }
}
