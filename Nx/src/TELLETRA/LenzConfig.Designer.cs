using System.Drawing;
using System.Windows.Forms;

namespace TELLETRA
{
    partial class LenzConfig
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
            interfaceLabel = new Label();
            interfaceCombo = new ComboBox();
            portLabel = new Label();
            portCombo = new ComboBox();
            ipLabel = new Label();
            ipBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();
            // 
            // interfaceLabel
            // 
            interfaceLabel.AutoSize = true;
            interfaceLabel.Location = new Point(22, 22);
            interfaceLabel.Name = "interfaceLabel";
            interfaceLabel.Text = "Interface";
            // 
            // interfaceCombo
            // 
            interfaceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            interfaceCombo.Items.AddRange(new object[] { "Serial (LI100/LI101)", "Serial (LI-USB, bare frames)", "Ethernet (LAN)" });
            interfaceCombo.Location = new Point(133, 19);
            interfaceCombo.Name = "interfaceCombo";
            interfaceCombo.Size = new Size(180, 23);
            interfaceCombo.TabIndex = 0;
            // 
            // portLabel
            // 
            portLabel.AutoSize = true;
            portLabel.Location = new Point(22, 51);
            portLabel.Name = "portLabel";
            portLabel.Text = "Serial port";
            // 
            // portCombo: editable, so any device path can be typed
            // 
            portCombo.DropDownStyle = ComboBoxStyle.DropDown;
            portCombo.Location = new Point(133, 48);
            portCombo.Name = "portCombo";
            portCombo.Size = new Size(180, 23);
            portCombo.TabIndex = 1;
            // 
            // ipLabel
            // 
            ipLabel.AutoSize = true;
            ipLabel.Location = new Point(22, 80);
            ipLabel.Name = "ipLabel";
            ipLabel.Text = "IP address";
            // 
            // ipBox
            // 
            ipBox.Location = new Point(133, 77);
            ipBox.Name = "ipBox";
            ipBox.Size = new Size(180, 23);
            ipBox.TabIndex = 2;
            // 
            // okButton
            // 
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(60, 116);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 3;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            // 
            // cancelButton
            // 
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(190, 116);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 4;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += cancelButton_Click;
            // 
            // LenzConfig
            // 
            AcceptButton = okButton;
            CancelButton = cancelButton;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(335, 156);
            Controls.Add(interfaceLabel);
            Controls.Add(interfaceCombo);
            Controls.Add(portLabel);
            Controls.Add(portCombo);
            Controls.Add(ipLabel);
            Controls.Add(ipBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "LenzConfig";
            Text = "Lenz Config";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label interfaceLabel;
        private ComboBox interfaceCombo;
        private Label portLabel;
        private ComboBox portCombo;
        private Label ipLabel;
        private TextBox ipBox;
        private Button okButton;
        private Button cancelButton;
    }
}
