using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using System.IO;
using PrinoVex.Recovery.NTFSPartition;
using System.Data;
using System.Management;
using System.Drawing;

using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;

namespace PrinoVex.Recovery.NTFSPartition
{
    #region Class SerializeData

    /// <summary>
    /// Saves a partition's folder tree and file table to files under SaveFiles next to the
    /// executable, and reloads them later.
    /// </summary>
    class SerializeData
    {
        #region Variable declarations....

        private const string XmlNodeTag = "node";
        private const string XmlNodeTextAtt = "text";
        private const string XmlNodeTagAtt = "tag";
        private const string XmlNodeImageIndexAtt = "imageindex";
        private const string XmlNodeImageSelectedAtt = "imageselected";
        public string fileName;

        public PartitionData m_objPart;

        #endregion Variable declarations....

        public SerializeData(string p_PartName)
        {
            fileName = string.Empty;

            try
            {
                // A name of up to four characters such as "C:" is used unchanged, giving e.g. "C:.scan".
                if (p_PartName.Length > 4)
                {
                    // A longer name loses its first four characters, the "\\.\" of a device name.
                    fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\SaveFiles\" + p_PartName.Remove(0, 4) + ".scan";
                }
                else
                {
                    fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\SaveFiles\" + p_PartName + ".scan";
                }
            }
            catch (Exception)
            {
            }
        }

        #region CheckScannedFiles...

        /// <summary> 
        /// To check whether selected partition was already scanned or not...
        /// </summary>
        /// <returns>
        /// Boolean value whether the partition was scanned or not...
        /// </returns>
        internal bool CheckScannedFiles()
        {
            //// Creates a instance for FileInfo class...

            FileInfo t_FileInfo = new FileInfo(fileName);

            //// If the file exist give status as true...

            if (t_FileInfo.Exists == true)
            {
                // Only existence is checked; an empty or partly written file still counts as
                // already scanned.
                return true;
            }

            //// returns false by default...

            return false;
        }

        #endregion CheckScannedFiles...

        #region SerializeTreeView...

        /// <summary>
        /// Serialize the tree view value to XML...
        /// </summary>
        /// <param name="p_DirStruct">
        /// Input Parameter-> Pass all the nodes of the tree
        /// </param>
        internal void SerializeTreeView(TreeNode p_DirStruct)
        {
            /// Read all the nodes from the root and path to the below mentioned function

            TreeNode parameterNode = p_DirStruct;

            //// Creates a new file with the name of the partition

            FileStream t_file = File.Open(fileName, FileMode.Create);
            // Creating and closing the file first empties any earlier save before the writer
            // reopens it.
            t_file.Close();

            //// Creates a new instance of an class XmlTextWriter
            //// Passess the output file name and encoding of the file as a parameters

            XmlTextWriter textWritter = new XmlTextWriter(fileName, System.Text.Encoding.UTF8);

            //// Sets the starting of an element called TreeView

            textWritter.WriteStartDocument();
            textWritter.WriteStartElement("TreeView");

            //// Starts element node

            textWritter.WriteStartElement(XmlNodeTag);
            //// Set's attribute properties to the node element

            textWritter.WriteAttributeString(XmlNodeTextAtt, parameterNode.Text);
            textWritter.WriteAttributeString(XmlNodeImageIndexAtt, parameterNode.ImageIndex.ToString());
            textWritter.WriteAttributeString(XmlNodeImageSelectedAtt, parameterNode.SelectedImageIndex.ToString());

            if (parameterNode.Tag != null)
            {
                NodeData tag = (NodeData)parameterNode.Tag;

                // The tag is stored as "tag;table;type"; SetAttributeValue splits on ';', so a
                // table name holding ';' shifts the fields on reload.
                textWritter.WriteAttributeString(XmlNodeTagAtt, tag.Tag.ToString() + ";" + tag.TableName + ";" + tag.Type);
            }

            // Children are written inside the root element, before it is closed, so nesting in the
            // XML mirrors the tree.
            SaveNodes(p_DirStruct.Nodes, textWritter);

            //// Closes node element

            textWritter.WriteEndElement();

            //// Closes file element

            textWritter.Close();
        }

        #endregion SerializeTreeView...

        #region Save Nodes of an treeview to an xml...

        /// <summary>
        /// Save node collection fo an file and sets its Attributes to children member..
        /// </summary>
        /// <param name="nodesCollection">
        /// Input Parameter-> Node collections
        /// </param>
        /// <param name="textWriter">
        /// Input Parameter-> XmlTextWriter for an file
        /// </param>
        private void SaveNodes(TreeNodeCollection nodesCollection, XmlTextWriter textWriter)
        {
            //// Pass all the child node that are in the current node
            //// Sets the starting of an node element and sets it attribute properties

            for (int i = 0; i < nodesCollection.Count; i++)
            {
                TreeNode node = nodesCollection[i];

                // Each node's element stays open until all its children are written, which is what
                // lets the reader rebuild parents from end tags.
                textWriter.WriteStartElement(XmlNodeTag);
                textWriter.WriteAttributeString(XmlNodeTextAtt, node.Text);
                textWriter.WriteAttributeString(XmlNodeImageIndexAtt, node.ImageIndex.ToString());
                textWriter.WriteAttributeString(XmlNodeImageSelectedAtt, node.SelectedImageIndex.ToString());

                if (node.Tag != null)
                {
                    NodeData nodeData = (NodeData)node.Tag;

                    textWriter.WriteAttributeString(XmlNodeTagAtt, nodeData.Tag.ToString() + ";" + nodeData.TableName + ";" + nodeData.Type);
                }
                //// If the node is searches deeper sets it node attributes revursively

                if (node.Nodes.Count > 0)
                {
                    SaveNodes(node.Nodes, textWriter);
                }
                //// Closes the element node
                textWriter.WriteEndElement();
            }
        }

        #endregion Save Nodes of an treeview to an xml...

        #region SerializeDataTable...

        /// <summary>
        /// Serialize the Datatable value to XML...
        /// </summary>
        internal void SerializeDataTable(DataTable p_dataTable)
        {
            // The table goes to a sibling file, e.g. "C:.scan" becomes "C:DataTable.scan", so both
            // files share the same prefix.
            FileStream t_file = File.Open(fileName.Replace(".scan", "DataTable.scan"), FileMode.Create);

            p_dataTable.WriteXml(t_file);
            t_file.Close();
        }
        internal DataTable DeserializeDataTable(string p_tableName, string p_fileName, PartitionData p_objPart)
        {
            try
            {
                // Trims the name the same way as the constructor so the table name matches the
                // saved file's stem.
                if (p_tableName.Length > 4)
                {
                    p_tableName = p_tableName.Remove(0, 4);
                }

                DataTable p_datatable = new DataTable(p_tableName);
                m_objPart = p_objPart;

                // Columns must be declared before ReadXml so values load with these types rather
                // than as strings.
                p_datatable.Columns.Add("Image", typeof(System.Drawing.Icon));
                p_datatable.Columns.Add("File Name", typeof(string));
                p_datatable.Columns.Add("File Size", typeof(UInt64));
                p_datatable.Columns.Add("File Type", typeof(string));
                p_datatable.Columns.Add("Creation Date", typeof(DateTime));
                p_datatable.Columns.Add("FileSeq", typeof(string));
                p_datatable.Columns.Add("Modification Date", typeof(DateTime));
                p_datatable.Columns.Add("FileIndex", typeof(UInt64));
                p_datatable.Columns.Add("FullPath", typeof(string));
                p_datatable.Columns.Add("Deleted", typeof(bool));
                p_datatable.Columns.Add("PartitionOffset", typeof(string));
                p_datatable.Columns.Add("PartitionName", typeof(string));
                p_datatable.Columns.Add("TypeofPartition", typeof(bool));

                // Any failure here or while building the grid is swallowed and null is returned,
                // so callers must check for null.
                p_datatable.ReadXml(p_fileName.Replace(".scan", "DataTable.scan"));
                createDataTable(p_datatable);

                return p_datatable;
            }
            catch (Exception)
            {
            }
            return null;
        }

        #endregion SerializeDataTable...

        #region DeserializeTreeView...

        /// <summary>
        /// Sets a node property from the attribute read from the XML...
        /// </summary>
        private void SetAttributeValue(TreeNode node, string propertyName, string value)
        {
            if (propertyName == XmlNodeTextAtt)
            {
                node.Text = value;
            }
            else if (propertyName == XmlNodeImageIndexAtt)
            {
                node.ImageIndex = int.Parse(value);
            }
            else if (propertyName == XmlNodeImageSelectedAtt)
            {
                node.SelectedImageIndex = int.Parse(value);
            }
            else if (propertyName == XmlNodeTagAtt)
            {
                string[] splitValue = value.Split(';');

                NodeData objNodeData = new NodeData();
                // Expects exactly three ';'-separated parts, the third being "True" or "False";
                // fewer parts throw.
                objNodeData.setNodeData(splitValue[0], splitValue[1], Convert.ToBoolean(splitValue[2]));

                node.Tag = objNodeData;
            }
        }

        /// <summary>
        /// Deserializes the file and sets it as a Tree views...
        /// </summary>
        internal void DeserializeTreeView(TreeView treeView, string fileName)
        {
            XmlTextReader reader = null;
            try
            {
                /// Disables redrawing of Tree views until it reads all xml structure

                treeView.BeginUpdate();

                /// Open stream to the file for reading
                reader = new XmlTextReader(fileName);
                // No resolver, so external entities and DTD references in the file are not
                // fetched.
                reader.XmlResolver = null;

                /// Declares variable for PArent nodes

                TreeNode parentNode = null;

                /// Declares a variable for a current root node

                TreeNode node = null;

                /// Root node instance is created

                TreeNode root = new TreeNode(Environment.MachineName.ToString());

                /// If root node already exist in the tree views then its a child to the existing node..

                if (treeView.Nodes.Count == 0)
                {
                    // An empty view gets a machine-named root; otherwise loaded nodes go under the
                    // existing first node, so reloading adds a second copy.
                    treeView.Nodes.Add(root);
                    parentNode = root;
                }
                else
                {
                    root = treeView.Nodes[0];
                    parentNode = root;

                }

                //// Read's the total nodes in the XML

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == XmlNodeTag)
                        {
                            /// Checks for an empty node
                            node = new TreeNode();
                            // Read before moving to attributes, because after MoveToAttribute the
                            // reader no longer describes the element itself.
                            bool isEmptyElement = reader.IsEmptyElement;


                            /// Read's the attribute of the current XML element
                            int t_attribCount = reader.AttributeCount;
                            if (t_attribCount > 0)
                            {
                                for (int i = 0; i < t_attribCount; i++)
                                {
                                    reader.MoveToAttribute(i);

                                    /// Sets the attribute of the element with a value

                                    SetAttributeValue(node, reader.Name, reader.Value);
                                }
                            }

                            /// Add a new node to the parent note if exists

                            if (parentNode != null)
                            {
                                parentNode.Nodes.Add(node);
                            }
                            else
                            {
                                treeView.Nodes.Add(node);
                            }
                            /// Sets the node as new parent element

                            if (!isEmptyElement)
                            {
                                // An empty element gets no end tag, so it must not become the
                                // parent or later siblings would nest under it.
                                parentNode = node;
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        if (reader.Name == XmlNodeTag)
                        {
                            // Each end tag climbs one level; the root element's end tag is not
                            // "node", so the top level stays under the view's root.
                            parentNode = parentNode.Parent;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.XmlDeclaration)
                    {
                        //Ignore Xml Declaration
                        continue;
                    }
                    else if (reader.NodeType == XmlNodeType.None)
                    {
                        return;
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        // Text content becomes a plain child node of the current parent.
                        parentNode.Nodes.Add(reader.Value);
                    }
                }
            }
            finally
            {
                /// Enables / resume the tree views redrawing
                treeView.EndUpdate();

                /// Close the XML Stream
                reader.Close();
            }
        }

        #endregion DeserializeTreeView...

        #region CreateDataTable...

        private void createDataTable(DataTable p_file)
        {
            // Rebuilds the grid with pages of 100 rows and replaces whatever the list panel held.
            m_objPart.m_filelistGrid = new Gadgets.PagingControl(p_file, 100);

            m_objPart.m_filelistGrid.Dock = DockStyle.Fill;

            m_objPart.m_filelistGrid.DataGrid.ContextMenuStrip = m_objPart.RecoverContextStrip;

            m_objPart.ListPanel.Controls.Clear();
            try
            {
                m_objPart.ListPanel.Controls.Add(m_objPart.m_filelistGrid);
            }
            catch (Exception)
            {
            }
        }

        #endregion CreateDataTable...
    }
    #endregion Class SerializeData
}
