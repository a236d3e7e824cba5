/*
 * Lets the user edit the shared label list held in Form1.layoutdata through a grid. The
 * constructor fills the grid from Form1.layoutdata.textdata. Save parses every row into a new
 * list, replaces the shared list's contents with it, sets Form1.layoutChanged and closes the form.
 * Delete changes only the grid, so a removed row disappears from the saved labels only after Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TELLETRA
{
    public partial class TextTable : Form
    {
        public TextTable()
        {
            InitializeComponent();
            dataGridView1.Columns["X"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridView1.Columns["Y"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridView1.Columns["Center"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // The columns must exist before this runs, so it has to follow InitializeComponent.
            drawtable();
        }

        void drawtable()
        {
            int rownum = 0;
            // Clearing first makes row index rownum line up with the row just added for each
            // label.
            dataGridView1.Rows.Clear();

            if (Form1.layoutdata != null)
            {
                foreach (Form1.TextData data in Form1.layoutdata.textdata)
                {
                    dataGridView1.Rows.Add();
                    dataGridView1.Rows[rownum].Cells["X"].Value = data.location.X.ToString();
                    dataGridView1.Rows[rownum].Cells["Y"].Value = data.location.Y.ToString();
                    // Center is shown as "1" or "0". Save reads only "1" as true, so any other
                    // entry, such as "yes", saves as false.
                    dataGridView1.Rows[rownum].Cells["Center"].Value = data.center ? "1" : "0";
                    dataGridView1.Rows[rownum].Cells["Text"].Value = data.text;

                    rownum++;
                }
            }
        }

        private void SaveBtn_Click(object sender, EventArgs e)
        {
            List<Form1.TextData> labels = [];
            // Every row is parsed before the labels change, so non-numeric text in X or Y leaves
            // the saved labels as they were and the form open.
            try
            {
                // Count-1 skips the last row, which is the empty new-row placeholder while users
                // may add rows.
                for (int n = 0; n < dataGridView1.Rows.Count-1; n++)
                {
                    string? center = dataGridView1.Rows[n].Cells["Center"].Value?.ToString();
                    bool istocenter = false;
                    if (center != null && center == "1")
                    {
                        istocenter = true;
                    }
                    // Convert.ToInt32 turns an empty cell (null) into 0 but throws on non-numeric
                    // text.
                    int tempX = Convert.ToInt32(dataGridView1.Rows[n].Cells["X"].Value);
                    // For example, X "12", Y empty, Center "1" and Text empty give TextData("",
                    // (12,0), true).
                    int tempY = Convert.ToInt32(dataGridView1.Rows[n].Cells["Y"].Value);
                    string? tempstr = dataGridView1.Rows[n].Cells["Text"].Value?.ToString();
                    if (tempstr == null)
                        tempstr = "";
                    labels.Add(new Form1.TextData(tempstr, new Point(tempX,tempY), istocenter));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return;
            }
            // Clear plus AddRange keeps the same list object, so every holder of that list sees
            // the new contents.
            Form1.layoutdata.textdata.Clear();
            Form1.layoutdata.textdata.AddRange(labels);
            Form1.layoutChanged = true;
            this.Close();
        }

        private void DeleteBtn_Click(object sender, EventArgs e)
        {
            if (dataGridView1.SelectedRows.Count > 0 && !dataGridView1.SelectedRows[0].IsNewRow)
            {
                // Only the first selected row is removed, even when several are selected. The
                // new-row placeholder can't be removed.
                dataGridView1.Rows.RemoveAt(dataGridView1.SelectedRows[0].Index);
            }
        }

    }
}
