namespace TELLETRA
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.rotate90ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.propertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
            this.routeFromToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.routeToToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.routeToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.routeClearToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showRoutesFromToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showRoutesToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
            this.addTrackCircuitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.CbusCB = new System.Windows.Forms.ComboBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.clearLenztoolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.operateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.testToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.operateToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.noneMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.trackToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pointToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.leftPointToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rightPointToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wayToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.crossingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.crossing2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.crossing3ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.catchPointLeftToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.catchPointRightToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.signalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mainToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shuntToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripMenuItem();
            this.routesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moveTrackToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.textTableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.scaleCB = new System.Windows.Forms.ComboBox();
            this.button1 = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.Location = new System.Drawing.Point(0, 295);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(566, 26);
            this.textBox1.TabIndex = 2;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.BackColor = System.Drawing.Color.PaleGreen;
            this.pictureBox1.Location = new System.Drawing.Point(0, 37);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(566, 255);
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Paint += new System.Windows.Forms.PaintEventHandler(this.PictureBoxPaint);
            this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.mouseDown);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.rotate90ToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.propertiesToolStripMenuItem,
            this.toolStripMenuItem7,
            this.routeFromToolStripMenuItem,
            this.routeToToolStripMenuItem1,
            this.routeToToolStripMenuItem,
            this.routeClearToolStripMenuItem,
            this.showRoutesFromToolStripMenuItem,
            this.showRoutesToToolStripMenuItem,
            this.toolStripMenuItem8,
            this.addTrackCircuitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(169, 236);
            // 
            // rotate90ToolStripMenuItem
            // 
            this.rotate90ToolStripMenuItem.Name = "rotate90ToolStripMenuItem";
            this.rotate90ToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.rotate90ToolStripMenuItem.Text = "Rotate90";
            this.rotate90ToolStripMenuItem.Click += new System.EventHandler(this.rotate90ToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // propertiesToolStripMenuItem
            // 
            this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
            this.propertiesToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.propertiesToolStripMenuItem.Text = "Properties";
            this.propertiesToolStripMenuItem.Click += new System.EventHandler(this.propertiesToolStripMenuItem_Click);
            // 
            // toolStripMenuItem7
            // 
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            this.toolStripMenuItem7.Size = new System.Drawing.Size(165, 6);
            // 
            // routeFromToolStripMenuItem
            // 
            this.routeFromToolStripMenuItem.Name = "routeFromToolStripMenuItem";
            this.routeFromToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.routeFromToolStripMenuItem.Text = "Route From";
            this.routeFromToolStripMenuItem.Click += new System.EventHandler(this.routeFromToolStripMenuItem_Click);
            // 
            // routeToToolStripMenuItem1
            // 
            this.routeToToolStripMenuItem1.Name = "routeToToolStripMenuItem1";
            this.routeToToolStripMenuItem1.Size = new System.Drawing.Size(168, 22);
            this.routeToToolStripMenuItem1.Text = "Route To";
            this.routeToToolStripMenuItem1.Click += new System.EventHandler(this.routeToToolStripMenuItem_Click);
            // 
            // routeToToolStripMenuItem
            // 
            this.routeToToolStripMenuItem.Name = "routeToToolStripMenuItem";
            this.routeToToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.routeToToolStripMenuItem.Text = "Route Update";
            this.routeToToolStripMenuItem.Click += new System.EventHandler(this.routeUpdateToolStripMenuItem_Click);
            // 
            // routeClearToolStripMenuItem
            // 
            this.routeClearToolStripMenuItem.Name = "routeClearToolStripMenuItem";
            this.routeClearToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.routeClearToolStripMenuItem.Text = "Clear track marks";
            this.routeClearToolStripMenuItem.Click += new System.EventHandler(this.routeClearToolStripMenuItem_Click);
            // 
            // showRoutesFromToolStripMenuItem
            // 
            this.showRoutesFromToolStripMenuItem.Name = "showRoutesFromToolStripMenuItem";
            this.showRoutesFromToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.showRoutesFromToolStripMenuItem.Text = "Show routes from";
            this.showRoutesFromToolStripMenuItem.Click += new System.EventHandler(this.showRoutesFromToolStripMenuItem_Click);
            // 
            // showRoutesToToolStripMenuItem
            // 
            this.showRoutesToToolStripMenuItem.Name = "showRoutesToToolStripMenuItem";
            this.showRoutesToToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.showRoutesToToolStripMenuItem.Text = "Show routes to";
            this.showRoutesToToolStripMenuItem.Click += new System.EventHandler(this.showRoutesToToolStripMenuItem_Click);
            // 
            // toolStripMenuItem8
            // 
            this.toolStripMenuItem8.Name = "toolStripMenuItem8";
            this.toolStripMenuItem8.Size = new System.Drawing.Size(165, 6);
            // 
            // addTrackCircuitToolStripMenuItem
            // 
            this.addTrackCircuitToolStripMenuItem.Name = "addTrackCircuitToolStripMenuItem";
            this.addTrackCircuitToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.addTrackCircuitToolStripMenuItem.Text = "Add Track Circuit";
            this.addTrackCircuitToolStripMenuItem.Click += new System.EventHandler(this.addTrackCircuitToolStripMenuItem_Click);
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(346, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 15);
            this.label2.TabIndex = 5;
            this.label2.Text = "DCC State";
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(445, 9);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(36, 15);
            this.label3.TabIndex = 6;
            this.label3.Text = "CBUS";
            // 
            // CbusCB
            // 
            this.CbusCB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CbusCB.FormattingEnabled = true;
            this.CbusCB.Location = new System.Drawing.Point(487, 6);
            this.CbusCB.Name = "CbusCB";
            this.CbusCB.Size = new System.Drawing.Size(69, 23);
            this.CbusCB.TabIndex = 8;
            this.CbusCB.SelectedIndexChanged += new System.EventHandler(this.CBUSIndexChanged);
            this.CbusCB.DropDown += new System.EventHandler(this.CBUSdropDown);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Visible;
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 5);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(252, 24);
            this.menuStrip1.TabIndex = 2;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.saveToolStripMenuItem,
            this.closeToolStripMenuItem,
            this.toolStripMenuItem2,
            this.clearLenztoolStripMenuItem,
            this.logFileToolStripMenuItem,
            this.toolStripMenuItem3,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.openToolStripMenuItem.Text = "Open";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.saveToolStripMenuItem.Text = "Save";
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.closeToolStripMenuItem.Text = "New";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(177, 6);
            // 
            // clearLenztoolStripMenuItem
            // 
            this.clearLenztoolStripMenuItem.Name = "clearLenztoolStripMenuItem";
            this.clearLenztoolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.clearLenztoolStripMenuItem.Text = "Lenz Config";
            this.clearLenztoolStripMenuItem.Click += new System.EventHandler(this.clearLenztoolStripMenuItem_Click);
            // 
            // logFileToolStripMenuItem
            // 
            this.logFileToolStripMenuItem.Name = "logFileToolStripMenuItem";
            this.logFileToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.logFileToolStripMenuItem.Text = "Log file";
            this.logFileToolStripMenuItem.Click += new System.EventHandler(this.logFileToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Size = new System.Drawing.Size(177, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.operateToolStripMenuItem,
            this.testToolStripMenuItem,
            this.operateToolStripMenuItem1,
            this.toolStripMenuItem4,
            this.addToolStripMenuItem,
            this.routesToolStripMenuItem,
            this.moveTrackToolStripMenuItem,
            this.textTableToolStripMenuItem,
            this.toolStripMenuItem6});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
            this.editToolStripMenuItem.Text = "Edit";
            // 
            // operateToolStripMenuItem
            // 
            this.operateToolStripMenuItem.Checked = true;
            this.operateToolStripMenuItem.CheckOnClick = true;
            this.operateToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.operateToolStripMenuItem.Name = "operateToolStripMenuItem";
            this.operateToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.operateToolStripMenuItem.Text = "Edit";
            this.operateToolStripMenuItem.Click += new System.EventHandler(this.editToolStripMenuItem_Click);
            // 
            // testToolStripMenuItem
            // 
            this.testToolStripMenuItem.CheckOnClick = true;
            this.testToolStripMenuItem.Name = "testToolStripMenuItem";
            this.testToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.testToolStripMenuItem.Text = "Points Mode";
            this.testToolStripMenuItem.Click += new System.EventHandler(this.pointsToolStripMenuItem_Click);
            // 
            // operateToolStripMenuItem1
            // 
            this.operateToolStripMenuItem1.CheckOnClick = true;
            this.operateToolStripMenuItem1.Name = "operateToolStripMenuItem1";
            this.operateToolStripMenuItem1.Size = new System.Drawing.Size(141, 22);
            this.operateToolStripMenuItem1.Text = "NX mode";
            this.operateToolStripMenuItem1.Click += new System.EventHandler(this.nxToolStripMenuItem1_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            this.toolStripMenuItem4.Size = new System.Drawing.Size(138, 6);
            // 
            // addToolStripMenuItem
            // 
            this.addToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.noneMenuItem,
            this.trackToolStripMenuItem,
            this.pointToolStripMenuItem,
            this.leftPointToolStripMenuItem,
            this.rightPointToolStripMenuItem,
            this.wayToolStripMenuItem,
            this.crossingToolStripMenuItem,
            this.crossing2ToolStripMenuItem,
            this.crossing3ToolStripMenuItem,
            this.catchPointLeftToolStripMenuItem,
            this.catchPointRightToolStripMenuItem,
            this.signalToolStripMenuItem,
            this.mainToolStripMenuItem,
            this.shuntToolStripMenuItem,
            this.toolStripMenuItem1,
            this.toolStripMenuItem5});
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            this.addToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.addToolStripMenuItem.Text = "Add";
            // 
            // noneMenuItem
            // 
            this.noneMenuItem.Checked = true;
            this.noneMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.noneMenuItem.Name = "noneMenuItem";
            this.noneMenuItem.Size = new System.Drawing.Size(173, 22);
            this.noneMenuItem.Text = "Nothing";
            this.noneMenuItem.Click += new System.EventHandler(this.noneMenuItem_Click);
            // 
            // trackToolStripMenuItem
            // 
            this.trackToolStripMenuItem.Name = "trackToolStripMenuItem";
            this.trackToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.trackToolStripMenuItem.Text = "StraightTrack";
            this.trackToolStripMenuItem.Click += new System.EventHandler(this.straightToolStripMenuItem_Click);
            // 
            // pointToolStripMenuItem
            // 
            this.pointToolStripMenuItem.Name = "pointToolStripMenuItem";
            this.pointToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.pointToolStripMenuItem.Text = "Angled Track";
            this.pointToolStripMenuItem.Click += new System.EventHandler(this.angledToolStripMenuItem_Click);
            // 
            // leftPointToolStripMenuItem
            // 
            this.leftPointToolStripMenuItem.Name = "leftPointToolStripMenuItem";
            this.leftPointToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.leftPointToolStripMenuItem.Text = "Left Point";
            this.leftPointToolStripMenuItem.Click += new System.EventHandler(this.leftPointToolStripMenuItem_Click);
            // 
            // rightPointToolStripMenuItem
            // 
            this.rightPointToolStripMenuItem.Name = "rightPointToolStripMenuItem";
            this.rightPointToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.rightPointToolStripMenuItem.Text = "Right Point";
            this.rightPointToolStripMenuItem.Click += new System.EventHandler(this.rightPointToolStripMenuItem_Click);
            // 
            // wayToolStripMenuItem
            // 
            this.wayToolStripMenuItem.Name = "wayToolStripMenuItem";
            this.wayToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.wayToolStripMenuItem.Text = "3 Way Point";
            this.wayToolStripMenuItem.Click += new System.EventHandler(this.wayToolStripMenuItem_Click);
            // 
            // crossingToolStripMenuItem
            // 
            this.crossingToolStripMenuItem.Name = "crossingToolStripMenuItem";
            this.crossingToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.crossingToolStripMenuItem.Text = "Crossing 1";
            this.crossingToolStripMenuItem.Click += new System.EventHandler(this.crossingToolStripMenuItem_Click);
            // 
            // crossing2ToolStripMenuItem
            // 
            this.crossing2ToolStripMenuItem.Name = "crossing2ToolStripMenuItem";
            this.crossing2ToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.crossing2ToolStripMenuItem.Text = "Crossing 2";
            this.crossing2ToolStripMenuItem.Click += new System.EventHandler(this.crossing2ToolStripMenuItem_Click);
            // 
            // crossing3ToolStripMenuItem
            // 
            this.crossing3ToolStripMenuItem.Name = "crossing3ToolStripMenuItem";
            this.crossing3ToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.crossing3ToolStripMenuItem.Text = "Crossing 3";
            this.crossing3ToolStripMenuItem.Click += new System.EventHandler(this.crossing3ToolStripMenuItem_Click);
            // 
            // catchPointLeftToolStripMenuItem
            // 
            this.catchPointLeftToolStripMenuItem.Name = "catchPointLeftToolStripMenuItem";
            this.catchPointLeftToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.catchPointLeftToolStripMenuItem.Text = "Catch point left";
            this.catchPointLeftToolStripMenuItem.Click += new System.EventHandler(this.catchPointLeftToolStripMenuItem_Click);
            // 
            // catchPointRightToolStripMenuItem
            // 
            this.catchPointRightToolStripMenuItem.Name = "catchPointRightToolStripMenuItem";
            this.catchPointRightToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.catchPointRightToolStripMenuItem.Text = "Catch point right";
            this.catchPointRightToolStripMenuItem.Click += new System.EventHandler(this.catchPointRightToolStripMenuItem_Click);
            // 
            // signalToolStripMenuItem
            // 
            this.signalToolStripMenuItem.Name = "signalToolStripMenuItem";
            this.signalToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.signalToolStripMenuItem.Text = "Main Signal";
            this.signalToolStripMenuItem.Click += new System.EventHandler(this.signalToolStripMenuItem_Click);
            // 
            // mainToolStripMenuItem
            // 
            this.mainToolStripMenuItem.Name = "mainToolStripMenuItem";
            this.mainToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.mainToolStripMenuItem.Text = "Main with Position";
            this.mainToolStripMenuItem.Click += new System.EventHandler(this.mainToolStripMenuItem_Click);
            // 
            // shuntToolStripMenuItem
            // 
            this.shuntToolStripMenuItem.Name = "shuntToolStripMenuItem";
            this.shuntToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
            this.shuntToolStripMenuItem.Text = "Position shunt";
            this.shuntToolStripMenuItem.Click += new System.EventHandler(this.shuntToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(173, 22);
            this.toolStripMenuItem1.Text = "Route Button";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.buttonToolStripMenuItem1_Click);
            // 
            // toolStripMenuItem5
            // 
            this.toolStripMenuItem5.Name = "toolStripMenuItem5";
            this.toolStripMenuItem5.Size = new System.Drawing.Size(173, 22);
            this.toolStripMenuItem5.Text = "Next SB";
            this.toolStripMenuItem5.Click += new System.EventHandler(this.toolStripMenuItem5_Click);
            // 
            // routesToolStripMenuItem
            // 
            this.routesToolStripMenuItem.Name = "routesToolStripMenuItem";
            this.routesToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.routesToolStripMenuItem.Text = "Routes Table";
            this.routesToolStripMenuItem.Click += new System.EventHandler(this.routesToolStripMenuItem_Click);
            // 
            // moveTrackToolStripMenuItem
            // 
            this.moveTrackToolStripMenuItem.Name = "moveTrackToolStripMenuItem";
            this.moveTrackToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.moveTrackToolStripMenuItem.Text = "Move Track";
            this.moveTrackToolStripMenuItem.Click += new System.EventHandler(this.MoveTrack_click);
            // 
            // textTableToolStripMenuItem
            // 
            this.textTableToolStripMenuItem.Name = "textTableToolStripMenuItem";
            this.textTableToolStripMenuItem.Size = new System.Drawing.Size(141, 22);
            this.textTableToolStripMenuItem.Text = "Text Table";
            this.textTableToolStripMenuItem.Click += new System.EventHandler(this.textTableToolStripMenuItem_Click);
            // 
            // toolStripMenuItem6
            // 
            this.toolStripMenuItem6.Name = "toolStripMenuItem6";
            this.toolStripMenuItem6.Size = new System.Drawing.Size(141, 22);
            this.toolStripMenuItem6.Text = "Rotate 180";
            this.toolStripMenuItem6.Click += new System.EventHandler(this.rotate180ToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.helpToolStripMenuItem1,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // helpToolStripMenuItem1
            // 
            this.helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            this.helpToolStripMenuItem1.Size = new System.Drawing.Size(107, 22);
            this.helpToolStripMenuItem1.Text = "Help";
            this.helpToolStripMenuItem1.Click += new System.EventHandler(this.helpToolStripMenuItem1_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(240, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(34, 15);
            this.label1.TabIndex = 9;
            this.label1.Text = "Scale";
            // 
            // scaleCB
            // 
            this.scaleCB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.scaleCB.FormattingEnabled = true;
            this.scaleCB.Items.AddRange(new object[] {
            "120%",
            "110%",
            "100%",
            "90%",
            "81%",
            "73%",
            "66%",
            "59%",
            "53%"});
            this.scaleCB.Location = new System.Drawing.Point(280, 6);
            this.scaleCB.Name = "scaleCB";
            this.scaleCB.Size = new System.Drawing.Size(60, 23);
            this.scaleCB.TabIndex = 10;
            this.scaleCB.Text = "100%";
            this.scaleCB.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.BackColor = System.Drawing.Color.DarkGray;
            this.button1.Location = new System.Drawing.Point(410, 6);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(29, 23);
            this.button1.TabIndex = 11;
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(568, 319);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.scaleCB);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.CbusCB);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.textBox1);
            this.Name = "Form1";
            this.Text = "NX";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Resize += new System.EventHandler(this.resizeForm);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem rotate90ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem propertiesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
        private System.Windows.Forms.ToolStripMenuItem routeFromToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem routeToToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem routeClearToolStripMenuItem;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox CbusCB;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem operateToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem testToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem operateToolStripMenuItem1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem addToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem noneMenuItem;
        private System.Windows.Forms.ToolStripMenuItem trackToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pointToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem leftPointToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem rightPointToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem crossingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem crossing2ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem crossing3ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem signalToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem routesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem routeToToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem showRoutesFromToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem showRoutesToToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearLenztoolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
        private System.Windows.Forms.ToolStripMenuItem addTrackCircuitToolStripMenuItem;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox scaleCB;
        private System.Windows.Forms.ToolStripMenuItem moveTrackToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem wayToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem shuntToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem textTableToolStripMenuItem;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem5;
        private System.Windows.Forms.ToolStripMenuItem catchPointLeftToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem catchPointRightToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem6;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ToolStripMenuItem mainToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem logFileToolStripMenuItem;
    }
}
