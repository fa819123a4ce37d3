/*
 * Mirrors NTFS on-disk structures so raw bytes read from the disk can be marshalled straight into
 * fields. Every sequential layout uses Pack = 1, so each field sits at the format's exact byte
 * offset with no padding; adding, removing or reordering a field shifts every later offset.
 * NTFS_MFT_FILE is a record head and NTFS_ATTRIBUTE an attribute head, whose uchNonResFlag says
 * which view of ATTR_UNION holds. Its dwType carries the codes of NTFS_ATTRIBUTE_TYPE.
 */
using System;
using System.Runtime.InteropServices;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// The NTFS boot sector up to the MFT's cluster, byte for byte as on the disk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BOOTSECTOR
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] by_Jump;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] ch_OemID;
        /// <summary>
        /// Kept as two bytes at offset 11, low byte first, so a 512-byte sector reads 0x00 then
        /// 0x02.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] wd_SectorSize;
        public byte by_ClusterSize;
        public ushort wd_ReservedSectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] by_Unused1;
        public byte by_MediaDescriptor;
        public ushort wd_Unused2;
        public ushort wd_SectorsPerTrack;
        public ushort wd_Heads;
        public uint dw_HiddenSectors;
        public uint dw_Unused3;
        public uint dw_Unused4;
        /// <summary>
        /// These sit at offsets 0x28 and 0x30. The MFT value is a cluster number, so its byte
        /// position in the partition is that number times the sector size times by_ClusterSize
        /// (sectors per cluster); for example 786432 × 512 × 8 = 3221225472.
        /// </summary>
        public long lng_TotalSectors;
        public long lng_MFTOffset;
    }

    /// <summary>
    /// The header of an MFT record (FILE record).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NTFS_MFT_FILE
    {
        public uint dwSignature;
        public ushort wFixupOffset;
        public ushort wFixupSize;
        public UInt64 n64LogSeqNumber;
        public ushort wSequence;
        public ushort wHardLinks;
        public ushort wAttribOffset;
        /// <summary>
        /// Per the NTFS format, flag 0x01 marks the record in use and 0x02 a directory; the mapped
        /// head ends here after 24 bytes.
        /// </summary>
        public ushort wFlags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESIDENT
    {
        public uint dwLength;
        public ushort wAttrOffset;
        public byte uchIndexedTag;
        public byte uchPadding;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NON_RESIDENT
    {
        public UInt64 n64StartVCN;
        public UInt64 n64EndVCN;
        public ushort wDatarunOffset;
        public ushort wCompressionSize;
        public uint dwPadding;
        public UInt64 n64AllocSize;
        public UInt64 n64RealSize;
        public UInt64 n64StreamSize;
    }

    /// <summary>
    /// Both views start at offset 0, so the union is 48 bytes, the size of NON_RESIDENT, and the
    /// attribute head is 16 + 48 = 64 bytes; for a resident attribute only the first 8 bytes are
    /// header fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ATTR_UNION
    {
        [FieldOffset(0)]
        public RESIDENT resident;
        [FieldOffset(0)]
        public NON_RESIDENT non_resident;
    }

    /// <summary>
    /// The 64-byte head of an attribute: resident or non-resident.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NTFS_ATTRIBUTE
    {
        public uint dwType;
        public uint dwFullLength;
        public byte uchNonResFlag;
        public byte uchNameLength;
        public ushort wNameOffset;
        public ushort wFlags;
        public ushort wID;
        public ATTR_UNION attr;
    }

    /// <summary>
    /// The $FILE_NAME attribute's content.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ATTR_FILENAME
    {
        public UInt64 dwMftParentDir;
        public long n64Create;
        public long n64Modify;
        public long n64Modfil;
        public long n64Access;
        public UInt64 n64Allocated;
        public UInt64 n64RealSize;
        public uint dwFlags;
        public uint dwEAsReparsTag;
        /// <summary>
        /// The length counts UTF-16 characters, so a.txt has 5 and fills 10 bytes of wFilename,
        /// which has room for 255 characters.
        /// </summary>
        public byte chFileNameLength;
        public byte chFileNameType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 510)]
        public byte[] wFilename;
    }

    public enum NTFS_ATTRIBUTE_TYPE : uint
    {
        AT_STANDARD_INFORMATION = 0x10,
        AT_ATTRIBUTE_LIST = 0x20,
        AT_FILENAME = 0x30,
        AT_OBJECTID = 0x40,
        AT_SECURITY_DESCRIPTOR = 0x50,
        AT_VOLUME_NAME = 0x60,
        AT_VOLUME_INFORMATION = 0x70,
        AT_DATA = 0x80
    }
}
