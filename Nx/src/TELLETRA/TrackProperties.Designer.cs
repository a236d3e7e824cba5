using System.Drawing;
using System.Windows.Forms;

namespace TELLETRA
{
    partial class TrackProperties
    {
        private System.ComponentModel.IContainer components = null;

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
            SuspendLayout();
            blockCaption = new Label { AutoSize = true, Location = new Point(16, 12), Name = "blockCaption", Text = "Block" };
            blockLabel = new Label { AutoSize = true, Location = new Point(60, 12), Name = "blockLabel" };
            typeCaption = new Label { AutoSize = true, Location = new Point(110, 12), Name = "typeCaption", Text = "Type" };
            typeLabel = new Label { AutoSize = true, Location = new Point(150, 12), Name = "typeLabel" };
            locationCaption = new Label { AutoSize = true, Location = new Point(16, 34), Name = "locationCaption", Text = "Location" };
            locationLabel = new Label { AutoSize = true, Location = new Point(80, 34), Name = "locationLabel" };
            dccLabel = new Label { AutoSize = true, Location = new Point(16, 61), Name = "dccLabel", Text = "DCC address" };
            dccBox = new TextBox { Location = new Point(150, 58), Name = "dccBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            dcc3wayLabel = new Label { AutoSize = true, Location = new Point(16, 90), Name = "dcc3wayLabel", Text = "DCC 3-way" };
            dcc3wayBox = new TextBox { Location = new Point(150, 87), Name = "dcc3wayBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            dccCrossoverLabel = new Label { AutoSize = true, Location = new Point(16, 119), Name = "dccCrossoverLabel", Text = "DCC crossover" };
            dccCrossoverBox = new TextBox { Location = new Point(150, 116), Name = "dccCrossoverBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            cbusLabel = new Label { AutoSize = true, Location = new Point(16, 148), Name = "cbusLabel", Text = "CBUS node, event" };
            cbusBox = new TextBox { Location = new Point(150, 145), Name = "cbusBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            cbus3wayLabel = new Label { AutoSize = true, Location = new Point(16, 177), Name = "cbus3wayLabel", Text = "CBUS 3-way" };
            cbus3wayBox = new TextBox { Location = new Point(150, 174), Name = "cbus3wayBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            cbusCrossoverLabel = new Label { AutoSize = true, Location = new Point(16, 206), Name = "cbusCrossoverLabel", Text = "CBUS crossover" };
            cbusCrossoverBox = new TextBox { Location = new Point(150, 203), Name = "cbusCrossoverBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            trackCircuitLabel = new Label { AutoSize = true, Location = new Point(16, 235), Name = "trackCircuitLabel", Text = "CBUS track circuit" };
            trackCircuitBox = new TextBox { Location = new Point(150, 232), Name = "trackCircuitBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            rsLabel = new Label { AutoSize = true, Location = new Point(16, 264), Name = "rsLabel", Text = "RS track circuit" };
            rsBox = new TextBox { Location = new Point(150, 261), Name = "rsBox", Size = new Size(110, 23), TextAlign = HorizontalAlignment.Center };
            // 
            // signalGrid: one row per signal head
            // 
            signalGrid = new DataGridView();
            ((System.ComponentModel.ISupportInitialize)signalGrid).BeginInit();
            signalGrid.Location = new Point(16, 294);
            signalGrid.Name = "signalGrid";
            signalGrid.Size = new Size(420, 120);
            signalGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            signalGrid.Columns.Add("DccAdr", "DCC");
            signalGrid.Columns.Add("CbusAdr", "CBUS node, event");
            signalGrid.Columns.Add("Main", "Main (0 shunt, 1 main, 2 indicator)");
            signalGrid.Columns.Add("Destination", "Destination block");
            ((System.ComponentModel.ISupportInitialize)signalGrid).EndInit();
            errorLabel = new Label { AutoSize = true, ForeColor = Color.Red, Location = new Point(16, 454), Name = "errorLabel" };
            // 
            // okButton
            // 
            okButton = new Button();
            okButton.Location = new Point(120, 424);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            // 
            // cancelButton
            // 
            cancelButton = new Button();
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(240, 424);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += cancelButton_Click;
            // 
            // TrackProperties
            // 
            AcceptButton = okButton;
            CancelButton = cancelButton;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(452, 480);
            Controls.Add(blockCaption);
            Controls.Add(blockLabel);
            Controls.Add(typeCaption);
            Controls.Add(typeLabel);
            Controls.Add(locationCaption);
            Controls.Add(locationLabel);
            Controls.Add(dccLabel);
            Controls.Add(dccBox);
            Controls.Add(dcc3wayLabel);
            Controls.Add(dcc3wayBox);
            Controls.Add(dccCrossoverLabel);
            Controls.Add(dccCrossoverBox);
            Controls.Add(cbusLabel);
            Controls.Add(cbusBox);
            Controls.Add(cbus3wayLabel);
            Controls.Add(cbus3wayBox);
            Controls.Add(cbusCrossoverLabel);
            Controls.Add(cbusCrossoverBox);
            Controls.Add(trackCircuitLabel);
            Controls.Add(trackCircuitBox);
            Controls.Add(rsLabel);
            Controls.Add(rsBox);
            Controls.Add(signalGrid);
            Controls.Add(errorLabel);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "TrackProperties";
            Text = "Track Properties";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label blockCaption;
        private Label blockLabel;
        private Label typeCaption;
        private Label typeLabel;
        private Label locationCaption;
        private Label locationLabel;
        private Label dccLabel;
        private TextBox dccBox;
        private Label dcc3wayLabel;
        private TextBox dcc3wayBox;
        private Label dccCrossoverLabel;
        private TextBox dccCrossoverBox;
        private Label cbusLabel;
        private TextBox cbusBox;
        private Label cbus3wayLabel;
        private TextBox cbus3wayBox;
        private Label cbusCrossoverLabel;
        private TextBox cbusCrossoverBox;
        private Label trackCircuitLabel;
        private TextBox trackCircuitBox;
        private Label rsLabel;
        private TextBox rsBox;
        private DataGridView signalGrid;
        private Label errorLabel;
        private Button okButton;
        private Button cancelButton;
    }
}
