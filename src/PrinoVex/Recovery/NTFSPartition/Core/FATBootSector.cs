using System.Runtime.InteropServices;
namespace PrinoVex.Recovery.NTFSPartition.Core
{
    /// <summary>
    /// The FAT32 boot sector up to the sectors per FAT, laid out byte for byte as on the disk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FATBootSector
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] JumpInstruction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] OEMName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] BytePerSector;
        public byte SectorPerCluster;
        public ushort ReservedSectorCount;
        public byte NumberOfFATS;
        public ushort RootEntryCount;
        public ushort TotalSectors16;
        public byte MediaType;
        public ushort SectorPerFAT16;
        public ushort SectorPerTrack;
        public ushort NumberOfHeads;
        public uint HiddenSectors;
        public uint TotalSectors32;
        public uint SectorPerFAT;
    }
}
