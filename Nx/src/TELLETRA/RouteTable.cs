/*
 * Shows the layout's routes in a grid for editing and writes them back. Each route is one row: its
 * start and end as numbers, and its point, signal and block lists as comma-separated numbers.
 * drawtable fills the grid from Form1.layoutdata.routedata when the form opens. Save parses every
 * row back into RouteData, replaces the whole shared list and sets Form1.layoutChanged. Delete
 * Marked Row only edits the grid, while Delete All Routes empties the shared list at once and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TELLETRA
{
    /// <summary>
    /// Route Editor
    /// </summary>
    public partial class RouteTable : Form
    {
        public RouteTable()
        {
            InitializeComponent();

            // The From and To columns are centred here; the designer sets only their widths and
            // headers.
            dataGridView1.Columns["from"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridView1.Columns["to"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            drawtable();
        }

        /// <summary>
        /// Rebuilds the grid from scratch with one row per route in list order, so row n holds
        /// route n. Lists are joined with ", ", so points 3 and 7 show as "3, 7", a form Save can
        /// read back.
        /// </summary>
        private void drawtable()
        {
            int n = 0;

            dataGridView1.Rows.Clear();

            foreach (Form1.RouteData r in Form1.layoutdata.routedata)
            {
                dataGridView1.Rows.Add();

                dataGridView1.Rows[n].Cells["from"].Value = r.from.ToString();
                dataGridView1.Rows[n].Cells["to"].Value = r.to.ToString();

                dataGridView1.Rows[n].Cells["normal"].Value = string.Join(", ", r.pointsnormal.ToArray());
                dataGridView1.Rows[n].Cells["reverse"].Value = string.Join(", ", r.pointsreversed.ToArray());
                dataGridView1.Rows[n].Cells["left3way"].Value = string.Join(", ", r.p3WayLeft.ToArray());
                dataGridView1.Rows[n].Cells["signal"].Value = string.Join(", ", r.signals.ToArray());
                dataGridView1.Rows[n].Cells["blocks"].Value = string.Join(", ", r.trackblocks.ToArray());
                n++;
            }
        }

        private void saveBtn_Click(object sender, EventArgs e)
        {
            List<Form1.RouteData> routes = [];
            List<int> numbers;
            List<int> numbers2;
            List<int> numbers3;
            List<int> numbers4;
            List<int> numbers5;
            int from;
            int to;
            string s;

            // Every row is parsed before the routes change, so a bad number (such as a trailing comma)
            // leaves the saved routes as they were and the form open.
            try
            {
                // Rows.Count - 1 skips the last row, the blank one the grid keeps for new entries.
                for (int i = 0; i < dataGridView1.Rows.Count - 1; i++)
                {
                    // New lists for each row, so numbers from one row never carry into the next
                    // route.
                    numbers = [];
                    numbers2 = [];
                    numbers3 = [];
                    numbers4 = [];
                    numbers5 = [];

                    // An empty cell has a null Value, which Convert.ToInt32 turns into 0 rather
                    // than an error.
                    from = Convert.ToInt32(dataGridView1.Rows[i].Cells["from"].Value);
                    to = Convert.ToInt32(dataGridView1.Rows[i].Cells["to"].Value);

                    s = (string)dataGridView1.Rows[i].Cells["normal"].Value;
                    if ((s != "") && (s != null))
                    {
                        // Convert.ToInt32 allows spaces around the digits, so "3, 7" splits into
                        // "3" and " 7" and gives 3 and 7.
                        foreach (string j in s.Split(','))
                            numbers.Add(Convert.ToInt32(j));
                    }

                    s = (string)dataGridView1.Rows[i].Cells["reverse"].Value;
                    if ((s != "") && (s != null))
                    {
                        foreach (string j in s.Split(','))
                            numbers2.Add(Convert.ToInt32(j));
                    }

                    s = (string)dataGridView1.Rows[i].Cells["left3way"].Value;
                    if ((s != "") && (s != null))
                    {
                        foreach (string j in s.Split(','))
                            numbers3.Add(Convert.ToInt32(j));
                    }

                    s = (string)dataGridView1.Rows[i].Cells["signal"].Value;
                    if ((s != "") && (s != null))
                    {
                        foreach (string j in s.Split(','))
                            numbers4.Add(Convert.ToInt32(j));
                    }

                    s = (string)dataGridView1.Rows[i].Cells["blocks"].Value;
                    if ((s != "") && (s != null))
                    {
                        foreach (string j in s.Split(','))
                            numbers5.Add(Convert.ToInt32(j));
                    }

                    routes.Add(new Form1.RouteData(from, to, numbers, numbers2, numbers3, numbers4, numbers5));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return;
            }
            // Reached only when every row parsed; the shared list is replaced as a whole, in grid
            // order.
            Form1.layoutdata.routedata.Clear();
            Form1.layoutdata.routedata.AddRange(routes);

            Close();        // close the form
            Form1.layoutChanged = true;      // show we have made a change
        }

        /// <summary>
        /// Empties the shared route list straight away, without asking and without pressing Save.
        /// </summary>
        private void DeleteAllBtn_Click(object sender, EventArgs e)
        {
            Form1.layoutdata.routedata.Clear();
            Close();        // close the form
            Form1.layoutChanged = true;      // show we have made a change
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Only the first selected row is removed, and only from the grid. The routes change
            // when Save is pressed. The blank row for new entries can't be removed.
            if (dataGridView1.SelectedRows.Count > 0 && !dataGridView1.SelectedRows[0]!.IsNewRow)
                dataGridView1.Rows.RemoveAt(dataGridView1.SelectedRows[0]!.Index);
        }
    }
}
