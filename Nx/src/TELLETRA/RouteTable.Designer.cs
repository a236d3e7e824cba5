using System.Drawing;
using System.Windows.Forms;

namespace TELLETRA
{
    partial class RouteTable
    {
        private System.ComponentModel.IContainer? components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            saveBtn = new Button();
            DeleteAllBtn = new Button();
            DeleteRowBtn = new Button();
            from = new DataGridViewTextBoxColumn();
            to = new DataGridViewTextBoxColumn();
            normal = new DataGridViewTextBoxColumn();
            reverse = new DataGridViewTextBoxColumn();
            left3way = new DataGridViewTextBoxColumn();
            signal = new DataGridViewTextBoxColumn();
            blocks = new DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { from, to, normal, reverse, left3way, signal, blocks });
            dataGridView1.Location = new Point(3, 2);
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersWidth = 62;
            dataGridView1.Size = new Size(924, 384);
            dataGridView1.TabIndex = 0;
            // 
            // saveBtn
            // 
            saveBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            saveBtn.Location = new Point(841, 414);
            saveBtn.Name = "saveBtn";
            saveBtn.Size = new Size(75, 22);
            saveBtn.TabIndex = 3;
            saveBtn.Text = "Save";
            saveBtn.UseVisualStyleBackColor = true;
            saveBtn.Click += saveBtn_Click;
            // 
            // DeleteAllBtn
            // 
            DeleteAllBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            DeleteAllBtn.Location = new Point(12, 416);
            DeleteAllBtn.Name = "DeleteAllBtn";
            DeleteAllBtn.Size = new Size(127, 22);
            DeleteAllBtn.TabIndex = 4;
            DeleteAllBtn.Text = "Delete All Routes";
            DeleteAllBtn.UseVisualStyleBackColor = true;
            DeleteAllBtn.Click += DeleteAllBtn_Click;
            // 
            // DeleteRowBtn
            // 
            DeleteRowBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            DeleteRowBtn.Location = new Point(144, 416);
            DeleteRowBtn.Margin = new Padding(3, 2, 3, 2);
            DeleteRowBtn.Name = "DeleteRowBtn";
            DeleteRowBtn.Size = new Size(171, 22);
            DeleteRowBtn.TabIndex = 5;
            DeleteRowBtn.Text = "Delete Marked Row";
            DeleteRowBtn.UseVisualStyleBackColor = true;
            DeleteRowBtn.Click += button1_Click;
            // 
            // from
            // 
            from.HeaderText = "From";
            from.MinimumWidth = 8;
            from.Name = "from";
            from.Width = 75;
            // 
            // to
            // 
            to.HeaderText = "To";
            to.MinimumWidth = 8;
            to.Name = "to";
            to.Width = 50;
            // 
            // normal
            // 
            normal.HeaderText = "Points Normal and 3 way Straight";
            normal.MinimumWidth = 8;
            normal.Name = "normal";
            normal.Width = 150;
            // 
            // reverse
            // 
            reverse.HeaderText = "Points Reversed and 3 way right";
            reverse.MinimumWidth = 8;
            reverse.Name = "reverse";
            reverse.Width = 150;
            // 
            // left3way
            // 
            left3way.HeaderText = "3 Way Left";
            left3way.MinimumWidth = 8;
            left3way.Name = "left3way";
            left3way.Width = 75;
            // 
            // signal
            // 
            signal.HeaderText = "Signals and Catch Points";
            signal.MinimumWidth = 8;
            signal.Name = "signal";
            signal.Width = 75;
            // 
            // blocks
            // 
            blocks.HeaderText = "Track Blocks";
            blocks.MinimumWidth = 8;
            blocks.Name = "blocks";
            blocks.Width = 400;
            // 
            // RouteTable
            // 
            AcceptButton = saveBtn;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(928, 448);
            Controls.Add(DeleteRowBtn);
            Controls.Add(DeleteAllBtn);
            Controls.Add(saveBtn);
            Controls.Add(dataGridView1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RouteTable";
            Text = "Route Table";
            ((System.ComponentModel.ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }

        private DataGridView dataGridView1;
        private Button saveBtn;
        private Button DeleteAllBtn;
        private Button DeleteRowBtn;
        private DataGridViewTextBoxColumn from;
        private DataGridViewTextBoxColumn to;
        private DataGridViewTextBoxColumn normal;
        private DataGridViewTextBoxColumn reverse;
        private DataGridViewTextBoxColumn left3way;
        private DataGridViewTextBoxColumn signal;
        private DataGridViewTextBoxColumn blocks;
    }
}
