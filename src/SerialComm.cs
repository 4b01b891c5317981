/*
 * Thin wrapper over one SerialPort that opens the link with 8 data bits, no parity and no
 * handshake, and offers text and binary send and receive. Connect must succeed first. Some calls
 * check IsOpen and return false or null when the port is closed, while the raw read, byte send,
 * receive and query methods use the port directly. Replies are gathered in one of two ways: by
 * polling in short sleeps, with the time slept counted against ReadTimeout, or byte by byte until an
 * ETX marker arrives. SendToRelay wraps text between the same STX and ETX bytes that ReceiveETX
 * looks for.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using BkLogger;

namespace QuameRo
{
    class SerialComm
    {
        protected SerialPort serialPort = new SerialPort();
        /// <summary>
        /// Copy of the timeout passed to Connect, which also sets the port's read and write
        /// timeouts.
        /// </summary>
        private int Timeout = 1000; // default : 1sec

        public int BytesToRead()
        {
            return serialPort.BytesToRead;
        }

        public bool Connect(string commPort, int baudrate, ref string error, string newline = "\r\n", int timeout = 1000)
        {
            // Reopening an already open port closes it first and waits 100 ms before the settings
            // are changed.
            if (serialPort.IsOpen)
            {
                serialPort.Close();
                System.Threading.Thread.Sleep(100);
            }

            Timeout = timeout;

            serialPort.PortName = commPort;
            serialPort.BaudRate = baudrate;
            serialPort.DataBits = 8;
            serialPort.Parity = System.IO.Ports.Parity.None;
            serialPort.Handshake = System.IO.Ports.Handshake.None;

            // The same value applies to reads and writes; blocking calls such as ReadLine throw
            // TimeoutException once it expires.
            serialPort.ReadTimeout = timeout;
            serialPort.WriteTimeout = timeout;

            // NewLine is the terminator that ReadLine waits for and strips; the default is CR LF.
            serialPort.NewLine = newline;

            try
            {
                serialPort.Open();
            }
            catch (System.Exception e)
            {
                // On failure the exception message is returned through error and logged, and the
                // method returns false.
                error = e.Message;
                Logger.Instance.Error(error);
                return false;
            }

            return serialPort.IsOpen;
        }

        public bool IsOpen()
        {
            return serialPort.IsOpen;
        }

        public void Close()
        {
            serialPort.Close();
        }

        public void DiscardInBuffer()
        {
            if (serialPort.IsOpen)
            {
                serialPort.DiscardInBuffer();
            }
        }

        public void DiscardOutBuffer()
        {
            if (serialPort.IsOpen)
            {
                serialPort.DiscardOutBuffer();
            }
        }

        /// <summary>
        /// Writes the text in the port's encoding. Returns false when the port is closed or the
        /// write throws, logging the exception at Debug level.
        /// </summary>
        public bool Send(string cmd)
        {
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Write(cmd);
                    Logger.Instance.Debug("[SEND] " + cmd);
                }
                catch (System.Exception e)
                {
                    Logger.Instance.Debug("[SERIAL SEND ERROR] " + e.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one byte as an int, blocking for up to ReadTimeout.
        /// </summary>
        public int Read()
        {
            return serialPort.ReadByte();
        }

        public string ReadExisting()
        {
            if (serialPort.IsOpen == false)
                return null;

            return serialPort.ReadExisting();
        }

        public string ReadLine()
        {
            if (serialPort.IsOpen == false)
                return null;

            return serialPort.ReadLine();
        }

        /// <summary>
        /// Sends cmd, waits 300 ms, then polls ReadExisting every 50 ms, gathering the reply, until
        /// the trimmed reply ends with Exp; recv then holds the whole reply and the result is true.
        /// After about ReadTimeout ms of polling without a match the result is false.
        /// </summary>
        public bool SerialQuery(string cmd, string Exp, ref string recv)
        {
            int nTimeout = 0;
            string reply = "";

            recv = "";
            serialPort.Write(cmd);
            Thread.Sleep(300);
            Logger.Instance.Debug(cmd);

            while (true)
            {
                if (nTimeout > serialPort.ReadTimeout)
                    break;

                Thread.Sleep(50);
                try
                {
                    reply += serialPort.ReadExisting();
                    recv = reply.TrimEnd(); // trim \r \n
                    if( recv != "" && recv.EndsWith(Exp) )
                        break;
                }
                catch (TimeoutException)
                {
                    recv = "timeout!";
                    return false;
                }
                catch (System.Exception e)
                {
                    recv = e.Message;
                    return false;
                }

                nTimeout += 50;
            }
            Logger.Instance.Debug(" >> " + recv);

            return recv != "" && recv.EndsWith(Exp);
        }

        /// <summary>
        /// Reads NewLine-terminated lines and joins them, without their terminators, until an empty
        /// line arrives, then returns true. A timeout before that point replaces recv with "timeout!".
        /// </summary>
        public bool SerialQueryTest(string cmd, ref string recv)
        {
            recv = "";
            string resp = "";

            serialPort.Write(cmd);
            Logger.Instance.Debug(cmd);

            while (true)
            {
                try
                {
                    resp = serialPort.ReadLine();
                    if (resp == "")
                        break;

                    recv += resp;
                }
                catch (TimeoutException)
                {
                    recv = "timeout!";
                    return false;
                }
                catch (System.Exception e)
                {
                    recv = e.Message;
                    return false;
                }
            }
            Logger.Instance.Debug(" >> " + recv);

            return true;
        }

        public void Send(byte[] buffer, int toSendLength)
        {
            serialPort.Write(buffer, 0, toSendLength);
        }

        /// <summary>
        /// Reads one byte at a time into a local buffer of numBytes bytes, recording where the
        /// latest STX (0x02) was seen, until ETX (0x03) arrives, then copies the frame, from STX to
        /// ETX, into recv. It returns the frame's length, -1 on timeout or -2 on any other error.
        /// For example, incoming bytes 55 02 41 03 stop with idx 3, fill recv with 02 41 03 and
        /// return 3.
        /// </summary>
        public int ReceiveETX(byte[] recv, int numBytes, ref string error)
        {
            byte[] buffer = new byte[numBytes];
            int idx = 0, stx = 0;

            while (true)
            {
                try
                {
                    serialPort.Read(buffer, idx, 1);
                    if (buffer[idx] == 0x02)
                    {
                        stx = idx;
                    }
                    else if (buffer[idx] == 0x03)
                    {
                        Array.Copy(buffer, stx, recv, 0, idx - stx + 1);
                        break;
                    }

                    idx++;
                }
                catch (TimeoutException)
                {
                    error = "timeout!";
                    Logger.Instance.Info(error);
                    return -1;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    Logger.Instance.Info(error);
                    return -2;
                }

                // Sleep(0) yields the rest of the time slice between single-byte reads.
                Thread.Sleep(0);
            }

            return idx - stx + 1;
        }

        /// <summary>
        /// Polls BytesToRead every 10 ms and reads whatever is waiting, up to the bytes still
        /// wanted, until numBytes bytes have been read. For example, with numBytes 10, a first pass
        /// finding 6 bytes reads 6 and leaves 4; a next pass finding 8 bytes reads only 4. It
        /// returns numBytes on success, -1 on timeout, or the count so far when another error stops
        /// the loop.
        /// </summary>
        public int Receive(byte[] buffer, int numBytes)
        {
            int nTimeout = 0;
            int readBytes = 0;
            int remainBytes = numBytes;
            int read = 0;
            int idx = 0;   // index of readed bytes

            while (readBytes < numBytes)
            {
                if (nTimeout > serialPort.ReadTimeout)
                {
                    // When the time waited exceeds ReadTimeout ms, any bytes already copied stay in
                    // buffer, but -1 is returned.
                    readBytes = -1;
                    break;
                }

                Thread.Sleep(10);
                try
                {
                    read = serialPort.BytesToRead;
                    if (read > 0)
                    {
                        // Capping the read at remainBytes keeps buffer from being written past
                        // numBytes and leaves the extra bytes in the port for the next read.
                        if (read > remainBytes) { read = remainBytes; }
                        read = serialPort.Read(buffer, idx, read);
                        idx += read;
                    }
                }
                catch (TimeoutException)
                {
                    Logger.Instance.Info("serialcomm Receive timeout!");
                    return -1;
                }
                catch (System.Exception e)
                {
                    Logger.Instance.Info(e.Message);
                    break;
                }

                if (read > 0)
                {
                    readBytes += read;
                    remainBytes -= read;
                }

                nTimeout += 10;
            }

            return readBytes;
        }

        /// <summary>
        /// Sends STX, then the text encoded in the system default ANSI code page, then ETX, pausing
        /// 1 ms between the three writes.
        /// </summary>
        public void SendToRelay(string toSend)
        {
            byte[] stx = { 0x02 };
            byte[] etx = { 0x03 };

            serialPort.Write(stx, 0, stx.Length);
            Thread.Sleep(1);
            byte[] b = Encoding.Default.GetBytes(toSend);
            serialPort.Write(b, 0, b.Length);
            Thread.Sleep(1);
            serialPort.Write(etx, 0, etx.Length);

            Logger.Instance.Debug(" >> " + toSend);
        }
    }
}
