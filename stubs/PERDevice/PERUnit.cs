// Stand-in for the PER unit, not the unit itself: it answers the program's serial link with
// 8 KiB of flash memory, a firmware name, a REV value and a four-digit lock, so that the
// program and its tests can run without the hardware.
using System;
using System.IO.Hashing;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PERDevice
{
    /// <summary>
    /// Answers each request frame (command byte, big-endian 16-bit length, body) with a reply of
    /// exactly the length that the program reads. Erase and write are refused while locked.
    /// </summary>
    public class PERUnit : IDisposable
    {
        const int memorySize = 8 * 1024;
        const int sectorSize = 1024;
        const int dataVersionAddress = 1024 + 32;
        const int monitorLength = 22;
        const byte accepted = 0xDA;
        const byte refused = 0xEC;
        const byte badCheckSum = 0xEE;

        private readonly SerialPort port;
        private readonly byte[] memory = new byte[memorySize];
        private readonly string firmware;
        private readonly ushort rev;
        private byte[] keys = new byte[4];
        private bool isLocked;
        private Thread thread;
        private volatile bool isRunning;

        /// <summary>
        /// The request (0x10 read, 0xE0 erase or 0x50 write) that the next data frame completes.
        /// </summary>
        private byte pendingCommand;
        private int pendingAddress;
        private int pendingSize;

        /// <summary>
        /// keys, when given, starts the unit locked with those four digits.
        /// </summary>
        public PERUnit(string portName, byte[] keys = null, string firmware = "PER_FW0100", ushort rev = 0)
        {
            this.port = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
            Array.Fill(this.memory, (byte)0xFF);
            this.firmware = firmware;
            this.rev = rev;
            if (keys != null)
            {
                this.keys = keys;
                this.isLocked = true;
            }
        }

        public void Start()
        {
            this.port.Open();
            this.isRunning = true;
            this.thread = new Thread(this.serve) { IsBackground = true };
            this.thread.Start();
        }

        public void Dispose()
        {
            this.isRunning = false;
            this.thread?.Join();
            this.port.Close();
        }

        private void serve()
        {
            while (this.isRunning)
            {
                byte[] header = this.readExactly(3);
                byte[] body = header == null ? null : this.readExactly((header[1] << 8) | header[2]);
                if (body == null)
                {
                    return;
                }
                var frame = new byte[header.Length + body.Length];
                header.CopyTo(frame, 0);
                body.CopyTo(frame, header.Length);
                byte[] reply = this.answer(frame);
                this.port.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// Null once the unit is stopped.
        /// </summary>
        private byte[] readExactly(int count)
        {
            var data = new byte[count];
            int read = 0;
            while (read < count)
            {
                try
                {
                    read += this.port.Read(data, read, count - read);
                }
                catch (TimeoutException)
                {
                    if (!this.isRunning)
                    {
                        return null;
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Every frame but a status query (D0 00 01 q) and a data request (30 00 00) ends in its
        /// check byte, the sum of the bytes before it.
        /// </summary>
        private byte[] answer(byte[] frame)
        {
            byte command = frame[0];
            if (command == 0xD0 && frame.Length == 4)
            {
                return this.answerQuery(frame[3]);
            }
            if (command != 0x30 && checkSum(frame, frame.Length - 1) != frame[frame.Length - 1])
            {
                return refusal(badCheckSum, command);
            }
            switch (command)
            {
                case 0xD0:
                    return this.setLock(frame);
                case 0x20:
                    return this.answerCRC(frame);
                case 0x10:
                case 0xE0:
                case 0x50:
                    return this.begin(frame);
                case 0x30:
                    return this.complete();
                case 0x51:
                    return this.program(frame);
                default:
                    return refusal(refused, command);
            }
        }

        private byte[] answerQuery(byte query)
        {
            switch (query)
            {
                case 0x03:
                    return versionFrame(query, Encoding.ASCII.GetBytes(this.firmware.PadRight(10, '\0')));
                case 0x04:
                    return versionFrame(query, this.memory[dataVersionAddress..(dataVersionAddress + 10)]);
                case 0x10:
                    // Frame bytes 22 and 23 of the monitor data hold REV, big-endian.
                    var monitor = new byte[monitorLength + 3];
                    monitor[0] = accepted;
                    monitor[2] = monitorLength;
                    monitor[3] = query;
                    monitor[22] = (byte)(this.rev >> 8);
                    monitor[23] = (byte)this.rev;
                    return seal(monitor);
                case 0x90:
                    return seal(new byte[] { accepted, 0x00, 0x03, query, (byte)(this.isLocked ? 1 : 0), 0 });
                case 0x91:
                    return seal(new byte[] { accepted, 0x00, 0x06, query, this.keys[0], this.keys[1], this.keys[2], this.keys[3], 0 });
                case 0xAA:
                    return new byte[] { 0x40, 0x00, 0x00 };
                default:
                    return refusal(refused, 0xD0);
            }
        }

        /// <summary>
        /// D0 00 07 9F P k1 k2 k3 k4 C: P 1 locks an unlocked unit with these keys, P 0 unlocks
        /// when they match.
        /// </summary>
        private byte[] setLock(byte[] frame)
        {
            byte[] given = frame[5..9];
            if (frame[3] == 0x9F && frame[4] == 1 && !this.isLocked)
            {
                this.keys = given;
                this.isLocked = true;
            }
            else if (frame[3] == 0x9F && frame[4] == 0 && (!this.isLocked || given.AsSpan().SequenceEqual(this.keys)))
            {
                this.isLocked = false;
            }
            else
            {
                return refusal(refused, 0xD0);
            }
            return new byte[] { accepted, 0x00, 0x01 };
        }

        private byte[] answerCRC(byte[] frame)
        {
            int address = (frame[3] << 8) | frame[4];
            int size = (frame[5] << 8) | frame[6];
            if (address + size > memorySize)
            {
                return refusal(refused, frame[0]);
            }
            var reply = new byte[12];
            reply[0] = 0x2A;
            reply[2] = 0x09;
            Array.Copy(frame, 3, reply, 3, 4);
            uint crc = Crc32.HashToUInt32(this.memory.AsSpan(address, size));
            reply[7] = (byte)(crc >> 24);
            reply[8] = (byte)(crc >> 16);
            reply[9] = (byte)(crc >> 8);
            reply[10] = (byte)crc;
            return seal(reply);
        }

        /// <summary>
        /// Read (10), erase (E0) and write (50) requests: the unit keeps the range and echoes the
        /// frame with its answer code (1A, EA, 5A) until the data frame that completes it.
        /// </summary>
        private byte[] begin(byte[] frame)
        {
            byte command = frame[0];
            int address = (frame[3] << 8) | frame[4];
            int size = command == 0xE0 ? sectorSize : (frame[5] << 8) | frame[6];
            if (command == 0xE0)
            {
                address -= address % sectorSize;
            }
            if (address + size > memorySize || (command != 0x10 && this.isLocked))
            {
                this.pendingCommand = 0;
                return refusal(refused, command);
            }
            this.pendingCommand = command;
            this.pendingAddress = address;
            this.pendingSize = size;
            var reply = (byte[])frame.Clone();
            reply[0] = (byte)(command + 0x0A);
            return seal(reply);
        }

        /// <summary>
        /// 30 00 00: sends the pending read, or erases the pending sector to FF.
        /// </summary>
        private byte[] complete()
        {
            byte command = this.pendingCommand;
            this.pendingCommand = 0;
            if (command == 0x10)
            {
                var reply = new byte[this.pendingSize + 4];
                reply[0] = 0x1A;
                reply[1] = (byte)((this.pendingSize + 1) >> 8);
                reply[2] = (byte)(this.pendingSize + 1);
                Array.Copy(this.memory, this.pendingAddress, reply, 3, this.pendingSize);
                return seal(reply);
            }
            if (command == 0xE0)
            {
                Array.Fill(this.memory, (byte)0xFF, this.pendingAddress, sectorSize);
                return new byte[] { 0xEA, 0x00, 0x00 };
            }
            return refusal(refused, 0x30);
        }

        /// <summary>
        /// 51: programs the pending write as flash is programmed, each byte the old AND the new.
        /// </summary>
        private byte[] program(byte[] frame)
        {
            int size = frame.Length - 4;
            if (this.pendingCommand != 0x50 || size != this.pendingSize)
            {
                this.pendingCommand = 0;
                return refusal(refused, frame[0]);
            }
            this.pendingCommand = 0;
            for (int i = 0; i < size; i++)
            {
                this.memory[this.pendingAddress + i] &= frame[3 + i];
            }
            return new byte[] { 0x5A, 0x00, 0x00 };
        }

        private static byte[] versionFrame(byte query, byte[] text)
        {
            var reply = new byte[15];
            reply[0] = accepted;
            reply[2] = 0x0C;
            reply[3] = query;
            Array.Copy(text, 0, reply, 4, 10);
            return seal(reply);
        }

        /// <summary>
        /// A refusal has the length of the reply that the program reads for the command.
        /// </summary>
        private static byte[] refusal(byte code, byte command)
        {
            int length = command switch
            {
                0x20 => 12,
                0x10 or 0x50 => 8,
                0xE0 => 6,
                _ => 3,
            };
            var reply = new byte[length];
            reply[0] = code;
            return reply;
        }

        /// <summary>
        /// Puts the check byte, the sum of the bytes before it, in the last byte.
        /// </summary>
        private static byte[] seal(byte[] reply)
        {
            reply[reply.Length - 1] = checkSum(reply, reply.Length - 1);
            return reply;
        }

        private static byte checkSum(byte[] data, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += data[i];
            }
            return sum;
        }
    }
}
