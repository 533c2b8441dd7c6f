// Stand-in for the vendor's MXIO .NET library, which no package registry serves: only the members
// MoxaDevice calls. It talks the line protocol of stubs/Device over TCP, one request at a time per
// handle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MOXA_CSharp_MXIO
{
    public class MXIO_CS
    {
        // Each open connection under its handle, with the connect timeout that its reads use.
        static Dictionary<int, (TcpClient client, int timeout)> connections = new Dictionary<int, (TcpClient client, int timeout)>();
        static int lastHandle;

        public static int MXEIO_Init()
        {
            return (int)MOXA_ERR_CODE.MX_OK;
        }

        public static int MXEIO_Connect(byte[] ipAddress, ushort port, uint timeout, int[] hConnection)
        {
            TcpClient client = new TcpClient();
            try
            {
                if (client.ConnectAsync(Encoding.UTF8.GetString(ipAddress), port).Wait((int)timeout))
                {
                    lock (connections)
                    {
                        hConnection[0] = ++lastHandle;
                        connections[lastHandle] = (client, (int)timeout);
                    }
                    return (int)MOXA_ERR_CODE.MX_OK;
                }
            }
            catch (AggregateException)
            {
            }
            client.Close();
            return (int)MOXA_ERR_CODE.CONNECT_FAIL;
        }

        public static int MXEIO_Disconnect(int hConnection)
        {
            lock (connections)
            {
                if (!connections.TryGetValue(hConnection, out var link))
                {
                    return (int)MOXA_ERR_CODE.HANDLE_UNKNOWN;
                }
                connections.Remove(hConnection);
                link.client.Close();
            }
            return (int)MOXA_ERR_CODE.MX_OK;
        }

        // status[0] is 0 when the device answers within the timeout, else 1.
        public static int MXEIO_CheckConnection(int hConnection, uint timeout, byte[] status)
        {
            int ret = Query(hConnection, "SLOTS", out _, (int)timeout);
            if (ret == (int)MOXA_ERR_CODE.HANDLE_UNKNOWN)
            {
                return ret;
            }
            status[0] = (byte)(ret == (int)MOXA_ERR_CODE.MX_OK ? 0 : 1);
            return (int)MOXA_ERR_CODE.MX_OK;
        }

        public static int Adp4K_ReadSlotAmount(int hConnection, ushort[] slotAmount)
        {
            int ret = Query(hConnection, "SLOTS", out uint slots, 0, NumberStyles.Integer);
            slotAmount[0] = (ushort)slots;
            return ret;
        }

        public static int MXIO_GetModuleType(int hConnection, byte slot, ushort[] moduleType)
        {
            int ret = Query(hConnection, "TYPE " + slot, out uint type);
            moduleType[0] = (ushort)type;
            return ret;
        }

        // value[0] gets the bits start .. start + count - 1 of the slot's word, shifted down to bit 0.
        public static int DI_Reads(int hConnection, byte slot, int start, int count, uint[] value)
        {
            int ret = Query(hConnection, "DI " + slot, out uint word);
            value[0] = (word >> start) & Mask(count);
            return ret;
        }

        public static int DO_Reads(int hConnection, byte slot, int start, int count, uint[] value)
        {
            int ret = Query(hConnection, "DO " + slot, out uint word);
            value[0] = (word >> start) & Mask(count);
            return ret;
        }

        // Replaces the bits start .. start + count - 1 of the slot's output word with value.
        public static int DO_Writes(int hConnection, byte slot, int start, int count, uint value)
        {
            int ret = Query(hConnection, "DO " + slot, out uint word);
            if (ret != (int)MOXA_ERR_CODE.MX_OK)
            {
                return ret;
            }
            uint mask = Mask(count) << start;
            word = (word & ~mask) | ((value << start) & mask);
            return Query(hConnection, String.Format("DO {0} {1:X}", slot, word), out word);
        }

        static uint Mask(int count)
        {
            return (uint)((1UL << count) - 1);
        }

        // Sends one request line and parses the reply line into value. A reply that does not come
        // within the timeout (0: the connect timeout) closes the connection, as the link is lost.
        static int Query(int hConnection, string request, out uint value, int timeout = 0, NumberStyles style = NumberStyles.HexNumber)
        {
            value = 0;
            (TcpClient client, int timeout) link;
            lock (connections)
            {
                if (!connections.TryGetValue(hConnection, out link))
                {
                    return (int)MOXA_ERR_CODE.HANDLE_UNKNOWN;
                }
            }

            StringBuilder reply = new StringBuilder();
            lock (link.client)
            {
                try
                {
                    link.client.ReceiveTimeout = timeout > 0 ? timeout : link.timeout;
                    NetworkStream stream = link.client.GetStream();
                    byte[] bytes = Encoding.ASCII.GetBytes(request + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
                    {
                        if (b < 0)
                        {
                            throw new IOException("connection closed");
                        }
                        reply.Append((char)b);
                    }
                }
                catch (Exception)
                {
                    link.client.Close();
                    return (int)MOXA_ERR_CODE.NO_REPLY;
                }
            }
            return uint.TryParse(reply.ToString(), style, null, out value) ? (int)MOXA_ERR_CODE.MX_OK : (int)MOXA_ERR_CODE.DEVICE_REFUSED;
        }
    }
}
