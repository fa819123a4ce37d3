/*
 * Declares the kernel32 file calls used to read raw disks and write recovered files, with byte
 * helpers for the scanners. ReadBytes opens, seeks, reads and closes a handle on each call, so one
 * read leaves no open handle behind.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// The kernel32 calls that read and write disks and files, and the byte helpers the scanners share.
    /// </summary>
    public class DllImportClass
    {
        /// <summary>
        /// Windows access rights passed to CreateFile.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        public const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_BEGIN = 0;
        private const uint FILE_CURRENT = 1;
        /// <summary>
        /// Share and creation values follow CreateFile's parameter meanings.
        /// </summary>
        protected const uint SHARE_READ_MODE = 1u;
        protected const uint SHARE_WRITE_MODE = 2u;
        protected const uint CREATE_ALWAYS_MODE = 2u;
        protected const uint OPEN_EXISTING_MODE = 3u;
        protected const uint NO_FLAGS = 0u;

        protected static string DIALOGCAPTION
        {
            get { return Message.CAPTION; }
        }

        /// <summary>
        /// The ANSI form takes device paths such as \\.\PhysicalDrive0 as well as file names.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CreateFileA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateFile(string p_fileName, uint p_access, uint p_share, IntPtr p_security, uint p_disposition, uint p_flags, IntPtr p_template);

        /// <summary>
        /// Pointer parameters: callers pin their buffers with fixed for the call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern unsafe bool ReadFile(IntPtr p_handle, byte* p_buffer, int p_count, int* p_read, int p_overlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern unsafe bool WriteFile(IntPtr p_handle, byte* p_buffer, int p_count, int* p_written, int p_overlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr p_handle);

        /// <summary>
        /// A 64-bit distance reaches offsets past 4 GB; IntPtr.Zero means the new position is not
        /// returned.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetFilePointerEx(IntPtr p_handle, long p_distance, IntPtr p_newPosition, uint p_method);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFileTime(IntPtr p_handle, ref long p_created, ref long p_accessed, ref long p_modified);

        [DllImport("kernel32", EntryPoint = "CreateDirectoryA", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CreateDirectory(string p_path, IntPtr p_security);

        //Moves the file pointer on from where it stands
        public static bool moveptr(IntPtr p_handle, UInt64 p_offset)
        {
            return SetFilePointerEx(p_handle, (long)p_offset, IntPtr.Zero, FILE_CURRENT);
        }

        //Sets the file pointer from the start
        public static bool moveptrfrombegin(IntPtr p_handle, UInt64 p_offset)
        {
            return SetFilePointerEx(p_handle, (long)p_offset, IntPtr.Zero, FILE_BEGIN);
        }

        //p_count bytes of the file or device from p_offset on; null when it cannot be opened
        public static unsafe byte[] ReadBytes(string p_path, UInt64 p_offset, int p_count)
        {
            // Raw disk reads need sector-aligned offsets and counts, which callers keep to.
            IntPtr handle = CreateFile(p_path, GENERIC_READ, SHARE_READ_MODE, IntPtr.Zero, OPEN_EXISTING_MODE, NO_FLAGS, IntPtr.Zero);
            // CreateFile returns INVALID_HANDLE_VALUE, -1, on failure.
            if (handle.ToInt64() == -1)
            {
                return null;
            }
            // The returned array is always p_count bytes long; any bytes ReadFile does not fill
            // stay zero.
            byte[] buffer = new byte[p_count];
            int read = 0;
            moveptrfrombegin(handle, p_offset);
            fixed (byte* bufferPtr = buffer)
            {
                ReadFile(handle, bufferPtr, p_count, &read, 0);
            }
            // Each call closes its own handle.
            CloseHandle(handle);
            return buffer;
        }

        //"48454C" -> {0x48, 0x45, 0x4C}
        public static byte[] StringToByteArray(string p_hex)
        {
            // Two characters make one byte; an odd last character is left out.
            byte[] bytes = new byte[p_hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Convert.ToByte with base 16 throws on a non-hex pair.
                bytes[i] = Convert.ToByte(p_hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        //The UTF-16LE name held in the first p_length bytes
        public static string unicode2ascii(byte[] p_name, int p_length)
        {
            // The Min keeps a length past the array's end from throwing.
            return Encoding.Unicode.GetString(p_name, 0, Math.Min(p_length, p_name.Length));
        }
    }
}
