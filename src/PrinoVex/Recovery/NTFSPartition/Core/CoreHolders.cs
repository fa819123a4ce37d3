using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

namespace PrinoVex.Recovery.NTFSPartition.Core
{
    /// <summary>
    /// What a scan thread needs to know of its partition.
    /// </summary>
    public class ThreadData
    {
        public string partitionName;
        public string drive;
        public UInt64 rootDirOffset;
        public TreeNode rootNode;
        public DataTable dtFiles;
        public PartitionData objPdata;
        public UInt64 sizeofPartition;

        public ThreadData(string p_partitionName, string p_drive, UInt64 p_rootDirOffset, TreeNode p_rootNode, DataGridView p_grid, DataTable p_dtFiles, bool p_flag, PartitionData p_objPdata, bool p_showDeleted, string p_partitionOffset, UInt64 p_sizeofPartition)
        {
            partitionName = p_partitionName;
            drive = p_drive;
            rootDirOffset = p_rootDirOffset;
            rootNode = p_rootNode;
            dtFiles = p_dtFiles;
            objPdata = p_objPdata;
            sizeofPartition = p_sizeofPartition;
        }
    }

    /// <summary>
    /// A folder waiting to be read: its node, sequence number and clusters.
    /// </summary>
    public class DirectoryTable
    {
        public ulong m_SequenceNo;
        public TreeNode m_ParentNode;
        public bool m_isDeleted;
        public ArrayList m_ClusterChain;
        public UInt32 m_StartCluster;
    }

    /// <summary>
    /// A file's name, size, type and dates as read from its entry.
    /// </summary>
    public class FileMetaData
    {
        public string m_Name;
        public UInt32 m_Size;
        public string m_Type;
        public DateTime m_CreateDateTime;
        public DateTime m_LastModifiedDateTime;
    }
}
