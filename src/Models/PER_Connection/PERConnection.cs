/*
 * Talks to a device over one serial port with a framed byte protocol: a command byte, a two-byte
 * big-endian length, the payload and, in some frames, an additive checksum byte. Connect finds the
 * port by reopening the current or saved COM name, or by scanning every port until one answers the
 * PER_FW handshake, and saves that port in settings. Reads and writes are two steps, an init frame
 * naming address and size and then a data frame, and each is confirmed by asking the device for a
 * CRC and comparing it with Utils.CRC32 over the local MemoryStream. RequestWrite erases whole
 * 1024-byte sectors first. One SerialPort and one Stopwatch are shared by every call, so requests
 * must run one at a time after a successful Connect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace PERSP.Models.PER_Connection
{
    public class PERConnection : IPERConnection
    {
        /// <summary>
        /// Upper bound in bytes for erase ranges; checkMemoryInOfMemoryRange rejects any address
        /// plus size past it.
        /// </summary>
        const int romSize = 1024 * 8;

        /// <summary>
        /// Unanchored, so a saved name matches if it contains COM followed by one to three digits
        /// starting with 1 to 9, such as COM3 or COM12; COM0 does not match.
        /// </summary>
        static readonly Regex regex = new Regex("(COM[1-9][0-9]?[0-9]?)");

        /// <summary>
        /// Created in the constructor and reconfigured in place by setPort, so every request goes
        /// through this one port object.
        /// </summary>
        SerialPort PEPort;

        /// <summary>
        /// Set only by Connect; IsConnected ignores it and reads the port's open state instead.
        /// </summary>
        bool isConnected;

        /// <summary>
        /// Shared timer for every timed wait below; each wait restarts it, so two waits can't run
        /// at the same time.
        /// </summary>
        Stopwatch stw;

        /// <summary>
        /// Frame is 20 00 05, address high and low, size high and low, then the checksum of the
        /// first seven bytes; only the low 16 bits of address and size are sent. The 12-byte reply
        /// must start with 2A and end with the checksum of bytes 0 to 10, and bytes 7 to 10 carry
        /// the CRC big-endian. Up to three attempts; null when all fail.
        /// </summary>
        public uint? RequestCRC(int requestAddress, int requestSize)
        {
            byte[] request = new byte[8];
            byte[] response = new byte[12];
            byte count = 3;
            request[0] = 0x20;
            request[1] = 0x00;
            request[2] = 0x05;
            request[3] = (byte)((requestAddress >> 8) & 0xFF);
            request[4] = (byte)(requestAddress & 0xFF);
            request[5] = (byte)((requestSize >> 8) & 0xFF);
            request[6] = (byte)(requestSize & 0xFF);
            // Example: address 0x0400 and size 0x0100 give 20 00 05 04 00 01 00, whose byte sum
            // 0x2A becomes the checksum.
            request[7] = checkSumCalculate(request, 0, 7);
            // send and receive throw TimeoutException rather than returning false, so a timeout
            // leaves this loop at once; only a reply with bad content uses up a retry.
            while (count-- != 0)
            {
                if (send(request, 0, 8) && receive(response, 0, 12))
                {
                    // Example: reply bytes 7 to 10 of 12 34 56 78 give the CRC 0x12345678.
                    if(checkResponseCRCCommand(response) && checkSumCalculate(response,0,11) == response[11])
                        return ((uint)response[7] << 24) | ((uint)response[8] << 16) | ((uint)response[9] << 8) | response[10];
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts any reply whose first byte is 2A; the rest is left to the caller's checksum
        /// test.
        /// </summary>
        static bool checkResponseCRCCommand(byte[] receiveBuffer)
        {
            if (receiveBuffer[0] == 0x2A)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The port starts unconfigured; setPort fills in its name and line settings during
        /// Connect.
        /// </summary>
        public PERConnection()
        {
            stw = new Stopwatch();
            PEPort = new SerialPort();
        }

        /// <summary>
        /// Returns true once a port answers the handshake. Tries, in order, the current port when a
        /// previous Connect succeeded, the COM name stored in settings, then each port the system
        /// lists. Any exception closes the port and yields false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                // After an earlier success, the already-configured port is retried first; if that
                // fails it has been closed and the saved name is tried next.
                if (isConnected && connectAndCheckPER())
                {
                    isConnected = true;
                    return true;
                }

                var portName = Properties.Settings.Default.COMName;

                if (regex.IsMatch(portName) && connectAndCheckPER(portName))
                {
                    isConnected = true;
                    return true;
                }
                else
                {
                    // Each failed candidate is closed by connectAndCheckPER before the next one,
                    // which matters because SerialPort refuses a new PortName while open.
                    string[] ports = SerialPort.GetPortNames();
                    foreach (string p in ports)
                    {
                        if (connectAndCheckPER(p))
                        {
                            isConnected = true;
                            // Saving here makes the next Connect try this port before scanning.
                            Properties.Settings.Default.COMName = p;
                            Properties.Settings.Default.Save();
                            return true;
                        }
                    }
                }

                isConnected = false;
                return false;
            }
            catch
            {
                DisConnect();
                return false;
            }
        }

        /// <summary>
        /// Reopens the current port without a handshake, polling for up to 5000 ms until its name
        /// is listed again and Open succeeds. Errors from Open are swallowed so the loop keeps
        /// trying; the result is whether the port ended up open.
        /// </summary>
        public bool Connect2()
        {
            try
            {
                stw.Restart();
                while (!PEPort.IsOpen && stw.ElapsedMilliseconds < 5000)
                {
                    try
                    {
                        if (SerialPort.GetPortNames().Contains(PEPort.PortName))
                            PEPort.Open();
                    }
                    catch (Exception)
                    {
                    }
                }
                return PEPort.IsOpen;
            }
            finally
            {
                stw.Stop();
            }
        }

        /// <summary>
        /// Points the shared port at portName with the fixed line settings before opening and
        /// checking it.
        /// </summary>
        bool connectAndCheckPER(string portName)
        {
            setPort(portName);
            return connectAndCheckPER();
        }

        /// <summary>
        /// Opens the port and runs the handshake; on a failed handshake or any exception the port
        /// is closed again so the next candidate can be configured.
        /// </summary>
        bool connectAndCheckPER()
        {
            try
            {
                PEPort.Open();

                if (PEPort.IsOpen && checkPERCOM())
                {
                    return true;
                }
                else
                {
                    DisConnect();
                    return false;
                }
            }
            catch
            {
                DisConnect();
                return false;
            }
        }

        /// <summary>
        /// Sends the version query D0 00 01 03 and expects a header DA 00 n 03, then reads n minus
        /// 1 more bytes and accepts the port when they begin with the ASCII text PER_FW.
        /// </summary>
        bool checkPERCOM()
        {
            // check the lenght of version and PER COM string
            byte[] buffer = new byte[16];
            int length = 0;

            buffer[0] = 0xD0;
            buffer[1] = 0x00;
            buffer[2] = 0x01;
            buffer[3] = 0x03;

            // One buffer holds the request, then the header, then the text, so each read
            // overwrites the bytes before it.
            if (send(buffer, 0, 4) && receive(buffer, 0, 4))
            {
                if (buffer[0] == 0xDA && buffer[1] == 0x00 && buffer[3] == 3)
                {
                    // Example: a length byte of 11 reads 10 more bytes into positions 0 to 9.
                    length = buffer[2] - 1;

                    if (receive(buffer, 0, length))
                    {
                        if (buffer[0] == 'P' && buffer[1] == 'E' && buffer[2] == 'R' && buffer[3] == '_' && buffer[4] == 'F' && buffer[5] == 'W')
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when there is no port or the port is closed after Close, and false if Close
        /// throws; isConnected is left unchanged.
        /// </summary>
        public bool DisConnect()
        {
            try
            {
                if (PEPort != null)
                {
                    if (PEPort.IsOpen)
                    {
                        PEPort.Close();
                    }
                    return !PEPort.IsOpen;
                }
                else
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reflects the live port state, so it turns false as soon as DisConnect or a failed check
        /// closes the port.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (PEPort == null)
                    return false;
                return PEPort.IsOpen;
            }
        }

        /// <summary>
        /// Returns the configured port name, or null when there is no port object.
        /// </summary>
        public string GetCOMName()
        {
            return PEPort?.PortName;
        }



        /// <summary>
        /// Busy-waits until at least count bytes are buffered, then reads them into data at offset.
        /// After 500 ms without enough bytes it throws TimeoutException, which the catch rethrows,
        /// so callers see an exception, never false.
        /// </summary>
        bool receive(byte[] data, int offset, int count)
        {
            try
            {
                stw.Restart();

                while (PEPort.BytesToRead < count)
                {
                    if (stw.ElapsedMilliseconds > 500)
                    {
                        throw new TimeoutException();
                    }
                }

                PEPort.Read(data, offset, count);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                stw.Stop();
            }
        }

        /// <summary>
        /// Clears both driver buffers first so leftover bytes from an earlier exchange aren't taken
        /// as this command's reply, then writes and spins until the output buffer drains, throwing
        /// TimeoutException after 500 ms.
        /// </summary>
        bool send(byte[] data, int offset, int count)
        {
            try
            {
                PEPort.DiscardInBuffer();
                PEPort.DiscardOutBuffer();
                stw.Restart();
                PEPort.Write(data, offset, count);
                while (PEPort.BytesToWrite > 0)
                {
                    if (stw.ElapsedMilliseconds > 500)
                    {
                        throw new TimeoutException();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                stw.Stop();
            }
        }



        /// <summary>
        /// Same as receive but with a 100 ms limit; used by the data monitor poll.
        /// </summary>
        bool receive_datamonitor(byte[] data, int offset, int count)
        {
            try
            {
                stw.Restart();

                while (PEPort.BytesToRead < count)
                {
                    if (stw.ElapsedMilliseconds > 100)
                    {
                        throw new TimeoutException();
                    }
                }

                PEPort.Read(data, offset, count);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                stw.Stop();
            }
        }

        /// <summary>
        /// Like send with a 100 ms limit, but the input and output buffers are not discarded before
        /// writing.
        /// </summary>
        bool send_datamonitor(byte[] data, int offset, int count)
        {
            try
            {

                stw.Restart();
                PEPort.Write(data, offset, count);
                while (PEPort.BytesToWrite > 0)
                {
                    if (stw.ElapsedMilliseconds > 100)
                    {
                        throw new TimeoutException();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                stw.Stop();
            }
        }

        /// <summary>
        /// Adds data[start] through data[size - 1] with byte arithmetic, so the sum wraps modulo
        /// 256; size is an end index, which equals a count for the start of 0 that every caller
        /// passes. Example: bytes 0xF0 and 0x20 sum to 0x10.
        /// </summary>
        byte checkSumCalculate(byte[] data, int start, int size)
        {
            byte sum = 0;

            for (int i = start; i < size; i++)
            {
                sum += data[i];
                sum &= 0XFF;
            }
            return sum;
        }

        /// <summary>
        /// True when the range ends at or before romSize. Example: 7168 plus 1024 is 8192 and
        /// passes; 7200 plus 1024 is 8224 and fails.
        /// </summary>
        bool checkMemoryInOfMemoryRange(int address, int size)
        {
            if (address + size > romSize)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Keeps only bits 8 to 15. Example: 0x1234 becomes 0x1200, and 0x12345 becomes 0x2300
        /// because bits above 15 are cleared too.
        /// </summary>
        static int normalizeData(int data)
        {
            return data & 0xFF00;
        }

        /// <summary>
        /// Reuses the existing port object and sets 19200 baud, 8 data bits, no parity and one stop
        /// bit. Encoding only affects string reads and writes, and this class makes none.
        /// </summary>
        void setPort(string portName)
        {
            PEPort = PEPort ?? new SerialPort();
            PEPort.PortName = portName;
            PEPort.BaudRate = 19200;
            PEPort.DataBits = 8;
            PEPort.Parity = Parity.None;
            PEPort.StopBits = StopBits.One;
            PEPort.Encoding = Encoding.Unicode;
        }

        /// <summary>
        /// Performs a single monitor poll and reports whether data reached processData.
        /// </summary>
        public bool RequestDataMonitor(Action<byte[]> processData)
        {
            return requestDataMonitor1Time(processData);

        }

        /// <summary>
        /// Only the first byte is tested; the version readers rely on the checksum for the rest.
        /// </summary>
        static bool checkResponseDataMonitorCommand(byte[] receiveBuffer)
        {
            if (receiveBuffer[0] == 0xDA)
                return true;
            else return false;
        }

        /// <summary>
        /// Sends D0 00 01 04 and reads a 4-byte header whose first byte must be DA, then 11 more
        /// bytes: ten text bytes and a checksum. Returns the ten bytes decoded as UTF-8, or null
        /// after three failed attempts.
        /// </summary>
        public string RequestDataMonitorGetDataVersion()
        {
            byte[] sendBuffer = new byte[4];
            byte[] receiveBuffer = new byte[11];
            byte checkSum = 0, count = 3;
            sendBuffer[0] = 0xD0;
            sendBuffer[1] = 0x00;
            sendBuffer[2] = 0x01;
            sendBuffer[3] = 0x04;

            while (count-- != 0)
            {
                checkSum = 0;

                if (send(sendBuffer, 0, 4) && receive(receiveBuffer, 0, 4))
                {
                    checkSum = checkSumCalculate(receiveBuffer, 0, 4);
                    if (checkResponseDataMonitorCommand(receiveBuffer) && receive(receiveBuffer, 0, 11))
                    {
                        // Byte addition wraps, so adding the two partial sums gives one checksum
                        // over the 14 header and text bytes. Example: a header sum of 0xF0 plus a
                        // text sum of 0x20 gives 0x10.
                        checkSum += checkSumCalculate(receiveBuffer, 0, 10);
                        if (checkSum == receiveBuffer[10])
                        {
                            return Encoding.UTF8.GetString(receiveBuffer, 0, 10);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends D0 00 01 10 and expects a header DA 00 n 10, then n minus 1 bytes placed after the
        /// header from index 4, the last of which is a checksum of everything before it. Example: n
        /// of 5 reads bytes 4 to 7, and byte 7 must equal the checksum of bytes 0 to 6. The whole
        /// 100-byte buffer, header included, is passed to processData.
        /// </summary>
        bool requestDataMonitor1Time(Action<byte[]> processData)
        {
            byte[] request = new byte[4];
            byte[] response = new byte[100];

            request[0] = 0xD0;
            request[1] = 0x00;
            request[2] = 0x01;
            request[3] = 0x10;

            int lenght = 0;

            // A header that doesn't match returns false, while a matching frame with a bad
            // checksum throws CheckSumExcetption instead, so callers can tell the two cases apart.
            if (send_datamonitor(request, 0, 4) && receive_datamonitor(response, 0, 4))
            {
                if (response[0] == 0xDA && response[1] == 0x00 && response[3] == 0x10)
                {
                    lenght = response[2] - 1;

                    if (receive_datamonitor(response, 4, lenght))
                    {
                        if (checkSumCalculate(response, 0, lenght + 3) == response[lenght + 3])
                        {
                            processData(response);
                            return true;
                        }
                        throw new CheckSumExcetption();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same exchange as RequestDataMonitorGetDataVersion but with sub-command 03, the query
        /// checkPERCOM also sends.
        /// </summary>
        public string RequestDataMonitorGetVersion()
        {
            byte[] sendBuffer = new byte[4];
            byte[] receiveBuffer = new byte[11];
            byte checkSum = 0, count = 3;
            sendBuffer[0] = 0xD0;
            sendBuffer[1] = 0x00;
            sendBuffer[2] = 0x01;
            sendBuffer[3] = 0x03;

            while (count-- != 0)
            {
                checkSum = 0;

                if (send(sendBuffer, 0, 4) && receive(receiveBuffer, 0, 4))
                {
                    checkSum = checkSumCalculate(receiveBuffer, 0, 4);
                    if (checkResponseDataMonitorCommand(receiveBuffer) && receive(receiveBuffer, 0, 11))
                    {
                        checkSum += checkSumCalculate(receiveBuffer, 0, 10);
                        if (checkSum == receiveBuffer[10])
                        {
                            return Encoding.UTF8.GetString(receiveBuffer, 0, 10);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Erases whole 1024-byte sectors from the normalized address, stopping at the first sector
        /// that fails its range check, init or erase step. A size below 1024 after normalizing
        /// returns false with nothing sent.
        /// </summary>
        public bool RequestErase(int requestAddress, int requestSize)
        {
            // make sure address and size are 256-byte aligned
            requestAddress = normalizeData(requestAddress);
            requestSize = normalizeData(requestSize);

            if (requestSize < 1024)
                return false;

            // Covers every sector that starts before address plus size. Example: address 0x0400
            // with size 0x0500 (1280) erases the sectors at 0x0400 and 0x0800, the second one
            // whole.
            for (int i = 0; i < requestSize; i += 1024)
            {
                // Check memory out of range
                if (!checkMemoryInOfMemoryRange(requestAddress + i, 1024))
                {
                    // Sectors before this one have already been erased when false is returned
                    // here.
                    return false;
                }

                // Erase Sector
                if (!requestEraseInit(requestAddress + i))
                {
                    return false;
                }

                if (!requestEraseData())
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Erases the one sector at blockIndex times 1024. With romSize 8192, indexes 0 to 7 pass
        /// the range check; index 8 gives 8192 plus 1024 and is rejected.
        /// </summary>
        public bool RequestErase(int blockIndex)
        {
            int requestAddress = blockIndex*1024;
            // Check memory out of range
            if (!checkMemoryInOfMemoryRange(requestAddress, 1024))
            {
                return false;
            }

            // Erase Sector
            if (!requestEraseInit(requestAddress))
            {
                return false;
            }

            if (requestEraseData())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Codes EA and 40 count as success; EC, EE and any other first byte count as failure.
        /// </summary>
        static bool checkResponseEraseCommand(byte[] response)
        {
            switch (response[0])
            {
                case 0xEA:
                    return true;
                case 0x40:
                    return true;
                case 0xEC:
                    return false;
                case 0xEE:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Frame is E0 00 03, address high and low, checksum; the 6-byte reply must carry a success
        /// code and, in byte 5, the checksum of bytes 0 to 4. Up to three attempts.
        /// </summary>
        bool requestEraseInit(int requestAddress)
        {
            byte[] request = new byte[10];
            byte[] response = new byte[10];
            byte count = 3;

            request[0] = 0xE0;
            request[1] = 0x00;
            request[2] = 0x03;
            request[3] = (byte)((requestAddress >> 8) & 0xFF);
            request[4] = (byte)(requestAddress & 0xFF);
            request[5] = checkSumCalculate(request, 0, 5);

            while (count-- != 0)
            {
                if (send(request, 0, 6) && receive(response, 0, 6) && checkResponseEraseCommand(response) && checkSumCalculate(response, 0, 5) == response[5])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends 30 00 00 with no checksum and accepts a 3-byte reply with a success code; both
        /// erase methods call it right after requestEraseInit, whose frame carries the sector
        /// address.
        /// </summary>
        bool requestEraseData()
        {
            byte[] request = new byte[10];
            byte[] response = new byte[10];
            byte count = 3;

            request[0] = 0x30;
            request[1] = 0x00;
            request[2] = 0x00;

            while (count-- != 0)
            {
                if (send(request, 0, 3) && receive(response, 0, 3) && checkResponseEraseCommand(response))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends D0 00 01 91 once and returns reply bytes 4 to 7; the header and last byte of the
        /// nine-byte reply are not examined.
        /// </summary>
        public byte[] RequestProtectNumbers()
        {
            byte[] request = new byte[4];
            byte[] response = new byte[9];

            request[0] = 0xD0;
            request[1] = 0x00;
            request[2] = 0x01;
            request[3] = 0x91;

            if (send(request, 0, 4) && receive(response, 0, 9))
            {
                return new byte[] { response[4], response[5], response[6], response[7] };
            }
            return null;
        }

        /// <summary>
        /// Frame is D0 00 07 9F, a protect flag of 1 or 0, four key bytes and a checksum over bytes
        /// 0 to 8. keys needs at least four entries, or indexing throws before anything is sent.
        /// Only the reply DA 00 01 returns true; every other reply, EC and EE codes included,
        /// returns false.
        /// </summary>
        public bool RequestProtectSet(byte[] keys, bool isProtect)
        {
            byte[] request = new byte[10];
            byte[] response = new byte[4];

            request[0] = 0xD0;
            request[1] = 0x00;
            request[2] = 0x07;
            request[3] = 0x9F;
            request[4] = (byte)(isProtect ? 1 : 0);
            request[5] = keys[0];
            request[6] = keys[1];
            request[7] = keys[2];
            request[8] = keys[3];
            request[9] = checkSumCalculate(request, 0, 9);

            if (send(request, 0, 10) && receive(response, 0, 3))
            {
                if (response[0] == 0xDA && response[1] == 0x00 && response[2] == 0x01)
                    return true;
                else if (response[0] == 0xEC && response[1] == 0x00 && response[2] == 0x00)
                    return false;
                else if (response[0] == 0xEE && response[1] == 0x00)
                {
                    return false;
                }
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Sends D0 00 01 90 once and maps the 6-byte reply through checkProtectStatusResponse to
        /// true, false or null.
        /// </summary>
        public bool? RequestProtectStatus()
        {
            byte[] request = new byte[4];
            byte[] response = new byte[6];

            request[0] = 0xD0;
            request[1] = 0x00;
            request[2] = 0x01;
            request[3] = 0x90;

            if (send(request, 0, 4))
            {
                if (receive(response, 0, 6))
                {
                    return checkProtectStatusResponse(response);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return false;
            }
        }

        bool? checkProtectStatusResponse(byte[] response)
        {
            // Byte 5 is the checksum of bytes 0 to 4: DA plus 03 plus 90 is 0x16D, which wraps to
            // 6D, and a status byte of 01 makes it 6E. Status 00 maps to true, 01 to false,
            // anything else to null.
            if (response[0] == 0xDA && response[1] == 0x00 && response[2] == 0x03 && response[3] == 0x90 && response[4] == 0x00 && response[5] == 0x6D)
            {
                return true;
            }
            else if (response[0] == 0xDA && response[1] == 0x00 && response[2] == 0x03 && response[3] == 0x90 && response[4] == 0x01 && response[5] == 0x6E)
            {
                return false;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Copies requestSize bytes from the device at requestAddress into memory at memoryAddress
        /// and confirms them by CRC. On a failed data step the stream may already hold bytes from
        /// an attempt whose CRC didn't match.
        /// </summary>
        public bool RequestRead(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress)
        {
            memory.Seek(memoryAddress, SeekOrigin.Begin);

            if (!requestReadInit(requestAddress, requestSize))
                return false;

            if (!requestReadData(memory, memoryAddress, requestAddress, requestSize))
                return false;

            return true;
        }

        /// <summary>
        /// Only a first byte of 1A counts as success.
        /// </summary>
        static bool checkResponseReadCommand(byte[] response)
        {
            switch (response[0])
            {
                case 0x1A:
                    return true;
                case 0xEC:
                    return false;
                case 0xEE:
                    return false;
                default:
                    return false;
            }
        }


        /// <summary>
        /// Frame is 10 00 05, address and size as 16-bit big-endian values, and the checksum of
        /// bytes 0 to 6; the 8-byte reply is judged by its first byte alone. Up to three attempts.
        /// </summary>
        bool requestReadInit(int requestAddress, int requestSize)
        {
            byte[] request = new byte[8];
            byte[] response = new byte[8];
            byte count = 3;

            request[0] = 0x10;
            request[1] = 0x00;
            request[2] = 0x05;
            request[3] = (byte)((requestAddress >> 8) & 0xFF);
            request[4] = (byte)(requestAddress & 0xFF);
            request[5] = (byte)((requestSize >> 8) & 0xFF);
            request[6] = (byte)(requestSize & 0xFF);
            request[7] = checkSumCalculate(request, 0, 7);
            PEPort.DiscardInBuffer();
            PEPort.DiscardOutBuffer();
            while (count-- != 0)
            {
                if (send(request, 0, 8) && receive(response, 0, 8) && checkResponseReadCommand(response))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requests the data with 30 00 00, reads a 3-byte header of 1A and a big-endian length,
        /// then reads that many bytes. The checksum is the header sum plus the sum of all but the
        /// last of those bytes, compared with the last element of the buffer, which holds
        /// requestSize plus 1 bytes. They line up when the length is requestSize plus 1, data then
        /// checksum. Example: requestSize 256 expects header 1A 01 01 and 257 bytes, the checksum
        /// at index 256.
        /// </summary>
        bool requestReadData(MemoryStream memory, int memoryAddress, int requestAddress, int requestSize)
        {
            int lenght;
            byte count = 3;
            byte checkSum = 0;
            uint? crcResult = null;
            byte[] request = new byte[3];
            byte[] response = new byte[requestSize + 1];

            request[0] = 0x30;
            request[1] = 0x00;
            request[2] = 0x00;
            while (count-- != 0)
            {
                if (send(request, 0, 3) && receive(response, 0, 3) && checkResponseReadCommand(response))
                {
                    lenght = (response[1] << 8) | response[2];
                    checkSum = checkSumCalculate(response, 0, 3);

                    if (receive(response, 0, lenght))
                    {
                        checkSum += checkSumCalculate(response, 0, lenght - 1);
                        if (checkSum == response[response.Length - 1])
                        {
                            memory.Seek(memoryAddress, SeekOrigin.Begin);
                            memory.Write(response, 0, response.Length - 1);
                            // The device's CRC over the same range must equal Utils.CRC32 over the
                            // bytes just written; a mismatch resends 30 00 00 without repeating
                            // the init.
                            crcResult = RequestCRC(requestAddress, requestSize);
                            if (crcResult.HasValue && crcResult.Value == Utils.CRC32(memory, (uint)memoryAddress, (uint)requestSize))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends D0 00 01 AA and succeeds when a 3-byte reply starts with 40; up to three attempts.
        /// </summary>
        public bool RequestDataReflection()
        {
            byte[] request = new byte[4];
            byte[] response = new byte[3];
            int count = 3;

            request[0] = 0xD0;
            request[1] = 0x00;
            request[2] = 0x01;
            request[3] = 0xAA;

            while (count-- != 0)
            {
                if (send(request, 0, 4) && receive(response, 0, 3) && response[0] == 0x40)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Erases, then writes. RequestErase works on normalized whole sectors, so a size that
        /// normalizes below 1024 fails before anything is sent: 1000 is 0x03E8, which becomes
        /// 0x0300, or 768.
        /// </summary>
        public bool RequestWrite(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress)
        {
            if (!RequestErase(requestAddress, requestSize))
                return false;

            if (!requestWriteInit(requestAddress, requestSize))
                return false;

            if (!requestWriteData(memory, memoryAddress, requestAddress, requestSize))
                return false;

            return true;
        }

        /// <summary>
        /// Same init and data steps, without erasing first and without the 1024-byte minimum size.
        /// </summary>
        public bool RequestWriteWithoutErase(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress)
        {
            if (!requestWriteInit(requestAddress, requestSize))
                return false;

            if (!requestWriteData(memory, memoryAddress, requestAddress, requestSize))
                return false;

            return true;

        }


        /// <summary>
        /// Codes 5A and 40 count as success; every other first byte counts as failure.
        /// </summary>
        static bool checkResponseWriteCommand(byte[] response)
        {
            switch (response[0])
            {
                case 0x5A:
                    return true;
                case 0x40:
                    return true;
                case 0xEC:
                    return false;
                case 0xEE:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Frame is 50 00 05 with address, size and checksum laid out as in the read init; up to
        /// three attempts.
        /// </summary>
        bool requestWriteInit(int requestAddress, int requestSize)
        {
            byte[] request = new byte[8];
            byte[] response = new byte[8];
            byte count = 3;

            request[0] = 0x50;
            request[1] = 0x00;
            request[2] = 0x05;
            request[3] = (byte)((requestAddress >> 8) & 0xFF);
            request[4] = (byte)(requestAddress & 0xFF);
            request[5] = (byte)((requestSize >> 8) & 0xFF);
            request[6] = (byte)(requestSize & 0xFF);
            request[7] = checkSumCalculate(request, 0, 7);

            while (count-- != 0)
            {
                if (send(request, 0, 8) && receive(response, 0, 8) && checkResponseWriteCommand(response))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one frame: 51, a two-byte length of requestSize plus 1, the requestSize data
        /// bytes read from memory at memoryAddress, and a trailing checksum. The local CRC is taken
        /// before sending and compared with the device's CRC after each acknowledged send; a
        /// mismatch resends the whole frame, up to three times in all.
        /// </summary>
        bool requestWriteData(MemoryStream memory, int memoryAddress, int requestAddress, int requestSize)
        {
            byte checkSum = 0;
            uint? crcResult = null;
            uint mempryCRC = 0;
            byte count = 3;
            byte[] request = new byte[requestSize + 4];
            byte[] response = new byte[3];
            int length = requestSize + 1;
            request[0] = 0x51;
            request[1] = (byte)((length >> 8) & 0xFF);
            request[2] = (byte)(length & 0xFF);

            memory.Seek(memoryAddress, SeekOrigin.Begin);
            memory.Read(request, 3, requestSize);
            mempryCRC = Utils.CRC32(memory, (uint)memoryAddress, (uint)requestSize);
            // The checksum byte is still 0 while the whole array is summed, so it equals the sum
            // of every byte before it. Example: requestSize 256 gives a 260-byte frame with length
            // field 01 01 and the checksum at index 259.
            checkSum = checkSumCalculate(request, 0, request.Length);
            request[request.Length - 1] = checkSum;

            while (count-- != 0)
            {
                if (send(request, 0, request.Length) && receive(response, 0, 3) && checkResponseWriteCommand(response))
                {
                    crcResult = RequestCRC(requestAddress, requestSize);
                    if (crcResult.HasValue && crcResult.Value == mempryCRC)
                    {
                        return true;
                    }
                }

            }
            return false;
        }
    }
}
