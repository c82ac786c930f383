/*
 * Declares what a caller does with a connected device: open and close the link, read, write and
 * erase address ranges, ask for a CRC, poll monitor data, read version strings, and query or set
 * protection. PERConnection implements it over a serial port; nullable results mark a failed or
 * unrecognised reply.
 */
using System;
using System.IO;

namespace PERSP.Models.PER_Connection
{
    public interface IPERConnection
    {
        bool Connect();
        bool Connect2();
        bool DisConnect();
        bool IsConnected { get; }
        uint? RequestCRC(int requestAddress, int requestSize);
        bool RequestRead(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress);
        bool RequestWrite(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress);
        bool RequestWriteWithoutErase(int requestAddress, int requestSize, MemoryStream memory, int memoryAddress);
        bool RequestErase(int requestAddress, int requestSize);
        bool RequestErase(int blockIndex);
        bool RequestDataMonitor(Action<byte[]> processData);
        string RequestDataMonitorGetVersion();
        string RequestDataMonitorGetDataVersion();
        bool RequestDataReflection();
        bool? RequestProtectStatus();
        bool RequestProtectSet(byte[] keys, bool isProtect);
        byte[] RequestProtectNumbers();
        string GetCOMName();
    }
}
