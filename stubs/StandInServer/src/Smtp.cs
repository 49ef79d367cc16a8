// Stand-in for the SMTP server the product sends its mail through (not reachable here): a plain
// SMTP receiver on 127.0.0.1 (EHLO/HELO, AUTH PLAIN/LOGIN/XOAUTH2, MAIL, RCPT, DATA, RSET, NOOP, QUIT) that
// keeps each message as <data>/smtp/<n>.eml, its first lines "X-Envelope-To:" (the RCPT addresses,
// comma-separated) and "X-Envelope-From:" (the MAIL address), then the message as received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public static class Smtp
    {
        private const string Service = "smtp";

        /// <summary>Bytes pass through unchanged as Latin-1 characters.</summary>
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        private static string folder;
        private static int count;

        /// <summary>
        /// Starts accepting SMTP on the port, emptying the smtp folder of the data folder first (it
        /// holds the messages received since this start). clients.json "smtp": {"username","password"}
        /// makes AUTH with those (the password being the access token for XOAUTH2) required before
        /// MAIL; without it any credentials (or none) do.
        /// </summary>
        public static void Start(string dataFolder, int port)
        {
            folder = Path.Combine(Path.GetFullPath(dataFolder), Service);
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(folder, "*.eml"))
            {
                File.Delete(file);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>One SMTP session, until QUIT or the client goes.</summary>
        private static void Serve(TcpClient client)
        {
            JObject account = Data.Client(Service);
            bool authenticated = account == null;
            string from = null;
            var recipients = new List<string>();
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Bytes);
                    var writer = new StreamWriter(stream, Bytes) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 127.0.0.1 StandInServer ESMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        string argument = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
                        if (verb == "EHLO")
                        {
                            writer.WriteLine("250-127.0.0.1");
                            writer.WriteLine("250-8BITMIME");
                            writer.WriteLine("250 AUTH PLAIN LOGIN XOAUTH2");
                        }
                        else if (verb == "HELO" || verb == "NOOP")
                        {
                            writer.WriteLine("250 OK");
                        }
                        else if (verb == "AUTH")
                        {
                            // RFC 4954 has a server answer a later AUTH with 503 once one has
                            // succeeded, an unknown mechanism with 504, and a "*" cancel with 501;
                            // here AUTH may be repeated, a failed retry drops an earlier success,
                            // and the other two cases get 535.
                            string[] credentials = ReadCredentials(argument, reader, writer);
                            authenticated = credentials != null && (account == null
                                || (credentials[0] == (string)account["username"] && credentials[1] == (string)account["password"]));
                            writer.WriteLine(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                        }
                        else if (verb == "MAIL" && !authenticated)
                        {
                            writer.WriteLine("530 5.7.0 Authentication required");
                        }
                        else if (verb == "MAIL" && argument.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase))
                        {
                            from = Address(argument.Substring(5));
                            recipients.Clear();
                            writer.WriteLine("250 2.1.0 OK");
                        }
                        else if (verb == "RCPT" && argument.StartsWith("TO:", StringComparison.OrdinalIgnoreCase))
                        {
                            if (from == null)
                            {
                                writer.WriteLine("503 5.5.1 MAIL first");
                                continue;
                            }
                            recipients.Add(Address(argument.Substring(3)));
                            writer.WriteLine("250 2.1.5 OK");
                        }
                        else if (verb == "DATA")
                        {
                            if (recipients.Count == 0)
                            {
                                writer.WriteLine("554 5.5.1 No valid recipients");
                                continue;
                            }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            int number = Save(from, recipients, ReadData(reader));
                            writer.WriteLine("250 2.0.0 OK queued as " + number);
                            from = null;
                            recipients.Clear();
                        }
                        else if (verb == "RSET")
                        {
                            from = null;
                            recipients.Clear();
                            writer.WriteLine("250 2.0.0 OK");
                        }
                        else if (verb == "QUIT")
                        {
                            writer.WriteLine("221 2.0.0 Bye");
                            break;
                        }
                        else
                        {
                            writer.WriteLine("502 5.5.2 Command not recognized");
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// User and password of AUTH PLAIN or AUTH LOGIN (asking for what is missing), or user and
        /// access token of AUTH XOAUTH2; null when they cannot be read.
        /// </summary>
        private static string[] ReadCredentials(string argument, StreamReader reader, StreamWriter writer)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2);
            string mechanism = parts[0].ToUpperInvariant();
            string initial = parts.Length > 1 ? parts[1] : null;
            try
            {
                if (mechanism == "PLAIN")
                {
                    if (initial == null)
                    {
                        writer.WriteLine("334 ");
                        initial = reader.ReadLine();
                    }
                    string[] fields = Decode(initial).Split('\0');
                    return fields.Length == 3 ? new[] { fields[1], fields[2] } : null;
                }
                if (mechanism == "LOGIN")
                {
                    if (initial == null)
                    {
                        writer.WriteLine("334 VXNlcm5hbWU6");
                        initial = reader.ReadLine();
                    }
                    writer.WriteLine("334 UGFzc3dvcmQ6");
                    return new[] { Decode(initial), Decode(reader.ReadLine()) };
                }
                if (mechanism == "XOAUTH2" && initial != null)
                {
                    string[] fields = Decode(initial).Split('\x01');
                    return fields.Length > 1 && fields[0].StartsWith("user=") && fields[1].StartsWith("auth=Bearer ")
                        ? new[] { fields[0].Substring(5), fields[1].Substring(12) } : null;
                }
            }
            catch (FormatException)
            {
            }
            return null;
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((base64 ?? "").Trim()));
        }

        /// <summary>The address of "&lt;a@b&gt; PARAM=..." (or "a@b").</summary>
        private static string Address(string path)
        {
            path = path.Trim();
            int end = path.IndexOf('>');
            return path.StartsWith("<") && end > 0 ? path.Substring(1, end - 1) : path.Split(' ')[0];
        }

        /// <summary>The message lines up to the line ".", dots unstuffed, each ending in CRLF.</summary>
        private static string ReadData(StreamReader reader)
        {
            var message = new StringBuilder();
            string line;
            // When the client disconnects before the closing "." line, the lines read so far are
            // still returned and saved as a message, where RFC 5321 has a server deliver nothing
            // from an unterminated DATA.
            while ((line = reader.ReadLine()) != null && line != ".")
            {
                message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            }
            return message.ToString();
        }

        private static int Save(string from, List<string> recipients, string message)
        {
            int number = Interlocked.Increment(ref count);
            string text = "X-Envelope-To: " + string.Join(", ", recipients) + "\r\nX-Envelope-From: " + from + "\r\n" + message;
            File.WriteAllText(Path.Combine(folder, number + ".eml"), text, Bytes);
            Console.WriteLine("SMTP " + number + ".eml from " + from + " to " + string.Join(", ", recipients));
            return number;
        }
    }
}
