using System;
using System.Windows.Forms;

namespace PrinoVex.Recovery.NTFSPartition
{
    /// <summary>
    /// The tag of a tree node: a folder's sequence number, the table its files are in, and whether it is a folder.
    /// </summary>
    public class NodeData
    {
        public string Tag;
        public string TableName;
        public bool Type;

        public void setNodeData(string p_tag, string p_tableName, bool p_type)
        {
            Tag = p_tag;
            TableName = p_tableName;
            Type = p_type;
        }
    }

    /// <summary>
    /// What readmft needs to read one MFT record and write its file.
    /// </summary>
    public class ReadByteData
    {
        public string m_partName;
        public UInt64 m_offset;
        public PartitionData m_objpartData;
        public FrmSearch m_objSearch;
        public bool m_threadFlag;
        public string m_tempfilename;
        public UInt64 m_partOffset;

        public ReadByteData(string p_device, UInt64 p_offset, PartitionData p_objPartData, bool p_extract, string p_folder, UInt64 p_partOffset)
            : this(p_device, p_offset, p_extract, p_folder, p_partOffset)
        {
            m_objpartData = p_objPartData;
        }

        public ReadByteData(string p_device, UInt64 p_offset, FrmSearch p_objSearch, bool p_extract, string p_folder, UInt64 p_partOffset)
            : this(p_device, p_offset, p_extract, p_folder, p_partOffset)
        {
            m_objSearch = p_objSearch;
        }

        private ReadByteData(string p_device, UInt64 p_offset, bool p_extract, string p_folder, UInt64 p_partOffset)
        {
            m_partName = p_device;
            m_offset = p_offset;
            m_threadFlag = p_extract;
            m_tempfilename = p_folder;
            m_partOffset = p_partOffset;
        }
    }

    /// <summary>
    /// One run of a non-resident attribute: where it starts on the drive and how long it is.
    /// </summary>
    public class DataRun
    {
        public UInt64 m_StartOffset;
        public UInt64 m_SizeinBytes;
    }

    /// <summary>
    /// Hands state between a scan or recovery and the windows.
    /// </summary>
    public class MediaterClass
    {
        public PartitionData objcurrPData;
        public FrmSearch objSearch;
        public string tempfilename;
        public string filefldname;
        public bool fileorfld;
        public TreeNode rootNode;
        public TreeNode currentNode;
        public bool threadFlag;
        public int pgcount;
        public bool eventFlag;

        public void SetTreeView(TreeNode p_node, TreeNode p_parent, PartitionData p_objPData)
        {
            currentNode = p_node;
            rootNode = p_parent;
            objcurrPData = p_objPData;
        }

        public void setFileName(string p_path, PartitionData p_objPData)
        {
            tempfilename = p_path;
            objcurrPData = p_objPData;
            eventFlag = true;
        }

        public void setFileName(string p_path, FrmSearch p_objSearch)
        {
            tempfilename = p_path;
            objSearch = p_objSearch;
            eventFlag = true;
        }
    }
}
