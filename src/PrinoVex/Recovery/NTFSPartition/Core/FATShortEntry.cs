/*
 * Lays out a 32-byte FAT short directory entry with its fields in on-disk order, so the Marshal
 * class can map raw entry bytes onto the struct.
 */
using System.Runtime.InteropServices;
namespace PrinoVex.Recovery.NTFSPartition.Core
{
    public struct FATShortEntry
    {
        /// <summary>
        /// The name is kept as raw bytes, and no text decoding happens here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] FileName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] FileExtension;
        public byte FileAttributes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] Reserved;
        public ushort CreateTime;
        public ushort CreateDate;
        public ushort LastAccessDate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] HighBit;
        public ushort ModifyTime;
        public ushort ModifyDate;
        public ushort Location;
        public uint SizeOfFile;
    }
}
