using System.Runtime.InteropServices;
namespace PrinoVex.Recovery.NTFSPartition.Core
{
    /// <summary>
    /// A 32-byte long-name entry: three pieces of the UTF-16 name around its flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FATLongEntry
    {
        public byte SequenceNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] FileNameFirstPart;
        public byte Attributes;
        public byte EntryType;
        public byte Checksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] FileNameSecondPart;
        public ushort FirstCluster;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] FileNameThirdPart;
    }
}
