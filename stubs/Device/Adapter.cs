// Stand-in for the I/O adapter (type 4010 in slot 0) and its modules in slots 1..N: it answers the
// line protocol that stubs/MXIO speaks on the given port, and serves the network page that
// MoxaDevice reads on port 80 of the same address.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class Adapter
    {
        public string Subnet = "255.0.0.0";
        public string Gateway = "127.0.0.1";
        public string MacAddress = "00:00:00:00:00:01";

        // The type code, input word and output word of each slot; slot 0 is the adapter.
        public ushort[] typeCodes;
        public uint[] inputWords;
        public uint[] outputWords;

        string ipAddress;
        int port;
        List<IDisposable> openSockets = new List<IDisposable>();

        public Adapter(string ipAddress, int port, params string[] hexTypeCodes)
        {
            this.ipAddress = ipAddress;
            this.port = port;
            typeCodes = new ushort[hexTypeCodes.Length + 1];
            typeCodes[0] = 0x4010;
            for (var i = 0; i < hexTypeCodes.Length; i++)
            {
                typeCodes[i + 1] = ushort.Parse(hexTypeCodes[i], NumberStyles.HexNumber);
            }
            inputWords = new uint[typeCodes.Length];
            outputWords = new uint[typeCodes.Length];
        }

        // The page first, so that a reconnect that reaches the protocol port finds the page too.
        public void Start()
        {
            Listen(80);
            Listen(port);
        }

        // Closes the listeners and every open connection, as a pulled cable would.
        public void Stop()
        {
            lock (openSockets)
            {
                openSockets.ForEach(s => s.Dispose());
                openSockets.Clear();
            }
        }

        // Start listens on both ports; a test can open one alone.
        public void Listen(int listenPort)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ipAddress), listenPort);
            listener.Start();
            lock (openSockets)
            {
                openSockets.Add(listener);
            }
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (openSockets)
                        {
                            openSockets.Add(client);
                        }
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("GET "))
                    {
                        while (reader.ReadLine() != "")
                        {
                        }
                        string page = "<html><body><table>\r\n"
                            + "<tr><td></td><td>Subnet Mask : " + Subnet + "</td></tr>\r\n"
                            + "<tr><td></td><td>Gateway : " + Gateway + "</td></tr>\r\n"
                            + "<tr><td></td><td>MAC Address : " + MacAddress + "</td></tr>\r\n"
                            + "</table></body></html>\r\n";
                        writer.Write("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n" + page);
                        break;
                    }
                    writer.WriteLine(Answer(line.Split(' ')));
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            client.Close();
        }

        string Answer(string[] words)
        {
            if (words.Length == 1 && words[0] == "SLOTS")
            {
                return (typeCodes.Length - 1).ToString();
            }
            int slot;
            if (words.Length < 2 || !int.TryParse(words[1], out slot) || slot < 0 || slot >= typeCodes.Length)
            {
                return "ERR";
            }
            uint word;
            lock (this)
            {
                if (words.Length == 2 && words[0] == "TYPE")
                {
                    return typeCodes[slot].ToString("X");
                }
                if (slot == 0)
                {
                    return "ERR";
                }
                if (words.Length == 2 && words[0] == "DI")
                {
                    return inputWords[slot].ToString("X");
                }
                if (words.Length == 2 && words[0] == "DO")
                {
                    return outputWords[slot].ToString("X");
                }
                if (words.Length == 3 && words[0] == "DO" && uint.TryParse(words[2], NumberStyles.HexNumber, null, out word))
                {
                    outputWords[slot] = word;
                    return word.ToString("X");
                }
            }
            return "ERR";
        }
    }
}
