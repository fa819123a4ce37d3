/*
 * Holds one user-facing message string and a plain data holder that describes a disk partition,
 * with every value stored as text.
 */
#region References...

using System;

#endregion References...

namespace PrinoVex.Recovery.NTFSPartition
{
    class Constant
    {
        #region Message

        internal const string PARTITION_NONSELECT_ERROR = "Please select some other partition. Selected partition already recovered.";

        #endregion Message

    }

    /// <summary>
    /// Each public property reads and writes one private field with no checks, so null or
    /// unformatted text is stored as given.
    /// </summary>
    public class DriveInformation
    {
        private string modelname;
        private string diskNo;
        private string partitionLetter;
        private string partitionType;
        private string partitionSizeinGB;
        /// <summary>
        /// These two fields have no property and are read or set directly from inside the assembly.
        /// </summary>
        internal string partitionOffset;
        internal string partitionSizeinBytes;
        private string freeSize;

        public string Model
        {
            get { return modelname; }
            set { modelname = value; }
        }

        public string DiskNumber
        {
            get { return diskNo; }
            set { diskNo = value; }
        }

        public string Name
        {
            get { return partitionLetter; }
            set { partitionLetter = value; }
        }

        public string Type
        {
            get { return partitionType; }
            set { partitionType = value; }
        }

        /// <summary>
        /// The setter stores whatever text it is given; nothing here converts units or checks the
        /// size.
        /// </summary>
        public string TotalSize
        {
            get { return partitionSizeinGB; }
            set { partitionSizeinGB = value; }
        }

        public string FreeSize
        {
            get { return freeSize; }
            set { freeSize = value; }
        }

    }
}
