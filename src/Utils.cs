using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace PERSP
{
    /// <summary>
    /// Helpers for the package data, the link's check values and the WPF resources. WPF types
    /// appear only inside method bodies and parameters, so the data members also load where WPF
    /// is absent.
    /// </summary>
    static class Utils
    {
        /// <summary>
        /// The version of the program assembly, such as "1.0.0.0".
        /// </summary>
        public static string GetAppVersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The string that the current language dictionary holds under key.
        /// </summary>
        public static string GetStringResource(string key)
        {
            return Application.Current.Resources[key] as string;
        }

        /// <summary>
        /// Shows a message box on the UI thread, owned by the main window. Callable from any
        /// thread.
        /// </summary>
        public static void ShowDispatcherMessage(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            Application.Current.Dispatcher.Invoke(() => MessageBox.Show(Application.Current.MainWindow, text, caption, button, image));
        }

        /// <summary>
        /// The first descendant of type T in the visual tree, or null.
        /// </summary>
        public static T GetChildOfType<T>(DependencyObject parent) where T : class
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T result = child as T ?? GetChildOfType<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The whole file in a MemoryStream, or null when it can't be read.
        /// </summary>
        public static MemoryStream GetMemoryByPath(string path)
        {
            try
            {
                return new MemoryStream(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The text of a fixed byte field, ending at its first '\0'. A zero-filled field gives "".
        /// </summary>
        public static string GetString(MemoryStream stream, int offset, int length, Encoding encoding)
        {
            string text = encoding.GetString(readBytes(stream, offset, length));
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// A 32-bit little-endian integer.
        /// </summary>
        public static int GetInt(MemoryStream stream, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(readBytes(stream, offset, 4));
        }

        public static byte GetByte(MemoryStream stream, int offset)
        {
            return readBytes(stream, offset, 1)[0];
        }

        /// <summary>
        /// A new stream holding size bytes from start.
        /// </summary>
        public static MemoryStream CutMemory(MemoryStream stream, int start, int size)
        {
            return new MemoryStream(readBytes(stream, start, size));
        }

        /// <summary>
        /// The gzip-decompressed content in a new stream.
        /// </summary>
        public static MemoryStream Decompress(MemoryStream stream)
        {
            var result = new MemoryStream();
            stream.Seek(0, SeekOrigin.Begin);
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
            {
                gzip.CopyTo(result);
            }
            return result;
        }

        /// <summary>
        /// The sum of size bytes from start, modulo 256: the link's check byte rule.
        /// </summary>
        public static byte CheckSum(MemoryStream stream, int start, int size)
        {
            byte sum = 0;
            foreach (byte value in readBytes(stream, start, size))
            {
                sum += value;
            }
            return sum;
        }

        /// <summary>
        /// True when the check byte at checkAddress matches the bytes it covers.
        /// </summary>
        public static bool Verify(MemoryStream stream, int start, int size, int checkAddress)
        {
            return CheckSum(stream, start, size) == GetByte(stream, checkAddress);
        }

        /// <summary>
        /// CRC-32 as in zip of size bytes from start; the unit reports the same value.
        /// </summary>
        public static uint CRC32(MemoryStream stream, uint start, uint size)
        {
            return Crc32.HashToUInt32(readBytes(stream, (int)start, (int)size));
        }

        public static ushort byte2Ushort(byte high, byte low)
        {
            return (ushort)((high << 8) | low);
        }

        /// <summary>
        /// Reads count bytes from offset, fewer where the stream ends first.
        /// </summary>
        private static byte[] readBytes(MemoryStream stream, int offset, int count)
        {
            var buffer = new byte[count];
            stream.Seek(offset, SeekOrigin.Begin);
            int read = stream.Read(buffer, 0, count);
            Array.Resize(ref buffer, read);
            return buffer;
        }
    }
}
