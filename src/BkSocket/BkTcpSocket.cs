/*
 * TCP link to the tester's SCPI server. A command goes out as one line ended by '\n'; a reply
 * comes back as one line, returned without its '\n' (and a '\r' before it). Bytes that arrive
 * after a reply's terminator are kept for the next ReceiveString call.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BkSocket
{
    public class BkTcpSocket
    {
        private TcpClient client;
        private readonly List<byte> pending = new List<byte>();

        /// <summary>
        /// Opens a fresh connection; timeout is in milliseconds. False on refusal or timeout.
        /// </summary>
        public bool Connect(string addr, int port, int timeout)
        {
            Close();
            client = new TcpClient();
            try
            {
                Task task = client.ConnectAsync(addr, port);
                if (task.Wait(timeout) && client.Connected)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            Close();
            return false;
        }

        public bool IsConnected()
        {
            return client != null && client.Connected;
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
            pending.Clear();
        }

        /// <summary>
        /// Sends cmd and '\n'. Returns the bytes sent, or -1 with the reason in error.
        /// </summary>
        public int SendString(string cmd, ref string error)
        {
            if (!IsConnected())
            {
                error = "not connected.";
                return -1;
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(cmd + "\n");
                return client.Client.Send(data);
            }
            catch (Exception e)
            {
                error = e.Message;
                return -1;
            }
        }

        /// <summary>
        /// Returns the next reply line, waiting about one second per try. With no reply it
        /// returns "" and the reason in error; on success error is "".
        /// </summary>
        public string ReceiveString(ref string error, int numberOfRetry)
        {
            if (!IsConnected())
            {
                error = "not connected.";
                return "";
            }
            byte[] buffer = new byte[4096];
            for (int i = 0; i < numberOfRetry; i++)
            {
                int end = pending.IndexOf((byte)'\n');
                while (end < 0)
                {
                    try
                    {
                        if (!client.Client.Poll(1000000, SelectMode.SelectRead))
                        {
                            break;
                        }
                        int read = client.Client.Receive(buffer);
                        if (read == 0)
                        {
                            error = "connection closed.";
                            return "";
                        }
                        pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    }
                    catch (Exception e)
                    {
                        error = e.Message;
                        return "";
                    }
                    end = pending.IndexOf((byte)'\n');
                }
                if (end >= 0)
                {
                    string line = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
                    pending.RemoveRange(0, end + 1);
                    error = "";
                    return line.TrimEnd('\r');
                }
            }
            error = "no response.";
            return "";
        }
    }
}
