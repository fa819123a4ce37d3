/*
 * Pages a DataTable through a read-only grid. Each page is a fresh copy of the table's columns,
 * filled with only that page's rows, and the two buttons move one page either way through
 * ShowPage. ShowPage clamps any index it is given, so callers and buttons need no range checks.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace PrinoVex.Gadgets
{
    /// <summary>
    /// Shows a table one page at a time in its DataGrid, with buttons to turn the pages.
    /// </summary>
    public class PagingControl : UserControl
    {
        private readonly DataTable m_table;
        /// <summary>
        /// Must be above zero, since PageCount divides by it.
        /// </summary>
        private readonly int m_pageSize;
        private int m_page;
        private readonly Label m_pageLabel = new Label();
        private readonly Button m_previous = new Button();
        private readonly Button m_next = new Button();

        public DataGridView DataGrid = new DataGridView();

        public PagingControl(DataTable p_table, int p_pageSize)
        {
            m_table = p_table;
            m_pageSize = p_pageSize;
            DataGrid.Dock = DockStyle.Fill;
            DataGrid.ReadOnly = true;
            DataGrid.AllowUserToAddRows = false;
            DataGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            FlowLayoutPanel pager = new FlowLayoutPanel();
            pager.Dock = DockStyle.Bottom;
            pager.Height = 30;
            m_previous.Text = "<";
            m_next.Text = ">";
            m_pageLabel.AutoSize = true;
            m_pageLabel.Anchor = AnchorStyles.Left;
            // The delegates read m_page when clicked, so they always step from the page on show.
            m_previous.Click += delegate { ShowPage(m_page - 1); };
            m_next.Click += delegate { ShowPage(m_page + 1); };
            pager.Controls.AddRange(new Control[] { m_previous, m_pageLabel, m_next });
            Controls.Add(DataGrid);
            Controls.Add(pager);
            // Filling the first page here keeps the grid and label from starting empty.
            ShowPage(0);
        }

        public int PageCount
        {
            // Ceiling division with a floor of one: 25 rows at 10 a page gives (25 + 9) / 10 = 3,
            // and an empty table still has one empty page.
            get { return Math.Max(1, (m_table.Rows.Count + m_pageSize - 1) / m_pageSize); }
        }

        public void ShowPage(int p_page)
        {
            // Out-of-range requests snap to the ends: with 3 pages, 5 becomes 2 and -1 becomes 0.
            m_page = Math.Max(0, Math.Min(p_page, PageCount - 1));
            // Clone copies only the columns; ImportRow then copies this page's rows in, leaving
            // m_table as it was.
            DataTable page = m_table.Clone();
            for (int i = m_page * m_pageSize; i < m_table.Rows.Count && i < (m_page + 1) * m_pageSize; i++)
            {
                page.ImportRow(m_table.Rows[i]);
            }
            DataGrid.DataSource = page;
            m_pageLabel.Text = "Page " + (m_page + 1) + " of " + PageCount;
            // Each button is disabled at its end of the table, so it cannot ask for a page past
            // the ends.
            m_previous.Enabled = m_page > 0;
            m_next.Enabled = m_page < PageCount - 1;
        }
    }
}
