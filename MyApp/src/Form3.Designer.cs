using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Data.SqlClient;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;


namespace MyApp
{
	public partial class Form3 : System.Windows.Forms.Form
	{
		#region Windows Form Designer generated code

		/// <summary>
		/// Columns are built here before the Load handler fills the grids from SQLite.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.tabControl2 = new System.Windows.Forms.TabControl();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.advancedDataGridView6 = new Smart.CustomComponents.EnhancedDataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView6)).BeginInit();
            this.panel1 = new System.Windows.Forms.Panel();
            this.button28 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.advancedDataGridView9 = new Smart.CustomComponents.EnhancedDataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView9)).BeginInit();
            this.splitContainer3 = new System.Windows.Forms.SplitContainer();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).BeginInit();
            this.advancedDataGridView4 = new Smart.CustomComponents.EnhancedDataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView4)).BeginInit();
            this.advancedDataGridView5 = new Smart.CustomComponents.EnhancedDataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView5)).BeginInit();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton5 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton6 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton4 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton7 = new System.Windows.Forms.ToolStripButton();
            this.SuspendLayout();
            // 
            // tabControl2
            // 
            this.tabControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl2.Alignment = System.Windows.Forms.TabAlignment.Top;
            this.tabControl2.Appearance = System.Windows.Forms.TabAppearance.Normal;
            this.tabControl2.DrawMode = System.Windows.Forms.TabDrawMode.Normal;
            this.tabControl2.HotTrack = false;
            this.tabControl2.ItemSize = new System.Drawing.Size(60, 21);
            this.tabControl2.Multiline = false;
            this.tabControl2.Padding = new System.Drawing.Point(6, 3);
            this.tabControl2.RightToLeftLayout = false;
            this.tabControl2.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabControl2.ShowToolTips = false;
            this.tabControl2.Enabled = true;
            this.tabControl2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.tabControl2.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tabControl2.MaximumSize = new System.Drawing.Size(0, 0);
            this.tabControl2.MinimumSize = new System.Drawing.Size(0, 0);
            this.tabControl2.TabIndex = 0;
            this.tabControl2.TabStop = true;
            this.tabControl2.Name = "tabControl2";
            // 
            // tabPage3
            // 
            this.tabPage3.BackColor = System.Drawing.SystemColors.Control;
            this.tabPage3.UseVisualStyleBackColor = true;
            this.tabPage3.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tabPage3.AutoScroll = false;
            this.tabPage3.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.tabPage3.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.tabPage3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.tabPage3.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.tabPage3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.tabPage3.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tabPage3.Size = new System.Drawing.Size(479, 717);
            this.tabPage3.Text = "项目";
            this.tabPage3.Name = "tabPage3";
            // 
            // advancedDataGridView6
            // 
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView6.ColumnHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView6.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            this.advancedDataGridView6.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            this.advancedDataGridView6.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView6.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView6.DefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView6.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.advancedDataGridView6.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView6.RowHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advancedDataGridView6.EnableExcelStyleSelection = true;
            this.advancedDataGridView6.EnableCellPaste = false;
            this.advancedDataGridView6.AllowUserToAddRows = false;
            this.advancedDataGridView6.AllowUserToDeleteRows = true;
            this.advancedDataGridView6.AllowUserToOrderColumns = false;
            this.advancedDataGridView6.AllowUserToResizeColumns = true;
            this.advancedDataGridView6.AllowUserToResizeRows = false;
            this.advancedDataGridView6.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.advancedDataGridView6.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None;
            this.advancedDataGridView6.BackgroundColor = System.Drawing.Color.White;
            this.advancedDataGridView6.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.advancedDataGridView6.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single;
            this.advancedDataGridView6.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
            this.advancedDataGridView6.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView6.ColumnHeadersHeight = 25;
            this.advancedDataGridView6.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            this.advancedDataGridView6.ColumnHeadersVisible = true;
            this.advancedDataGridView6.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2;
            this.advancedDataGridView6.EnableHeadersVisualStyles = false;
            this.advancedDataGridView6.GridColor = System.Drawing.SystemColors.ControlDark;
            this.advancedDataGridView6.MultiSelect = true;
            this.advancedDataGridView6.ReadOnly = true;
            this.advancedDataGridView6.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView6.RowHeadersVisible = true;
            this.advancedDataGridView6.RowHeadersWidth = 41;
            this.advancedDataGridView6.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.EnableResizing;
            this.advancedDataGridView6.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.advancedDataGridView6.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.RowHeaderSelect;
            this.advancedDataGridView6.ShowCellErrors = true;
            this.advancedDataGridView6.ShowCellToolTips = true;
            this.advancedDataGridView6.ShowEditingIcon = true;
            this.advancedDataGridView6.ShowRowErrors = true;
            this.advancedDataGridView6.StandardTab = false;
            this.advancedDataGridView6.VirtualMode = false;
            this.advancedDataGridView6.Enabled = true;
            this.advancedDataGridView6.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.advancedDataGridView6.MaximumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView6.MinimumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView6.TabIndex = 1;
            this.advancedDataGridView6.TabStop = true;
            this.advancedDataGridView6.Name = "advancedDataGridView6";
            AddTextColumn(this.advancedDataGridView6, "Column2", "项目编号", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column3", "项目名称", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column4", "客户名称", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column5", "客户地址", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column6", "联系人", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column7", "联系电话", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column8", "项目日期", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column9", "箱柜台数", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column10", "成本总价", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column11", "报出总价", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column12", "利润", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "Column13", "利润率", 100, true, false);
            AddTextColumn(this.advancedDataGridView6, "", "备注", 100, true, false);
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.AutoSize = false;
            this.panel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.panel1.TabStop = false;
            this.panel1.AutoScroll = false;
            this.panel1.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.panel1.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.panel1.BackColor = System.Drawing.SystemColors.Control;
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.panel1.Enabled = true;
            this.panel1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.panel1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.panel1.MaximumSize = new System.Drawing.Size(0, 0);
            this.panel1.MinimumSize = new System.Drawing.Size(0, 0);
            this.panel1.TabIndex = 0;
            this.panel1.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.panel1.Size = new System.Drawing.Size(473, 28);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            // 
            // button28
            // 
            this.button28.Dock = System.Windows.Forms.DockStyle.None;
            this.button28.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.button28.DialogResult = System.Windows.Forms.DialogResult.None;
            this.button28.AutoEllipsis = false;
            this.button28.AutoSize = false;
            this.button28.BackColor = System.Drawing.SystemColors.Control;
            this.button28.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.button28.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.button28.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.button28.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.button28.UseMnemonic = true;
            this.button28.UseCompatibleTextRendering = false;
            this.button28.UseVisualStyleBackColor = true;
            this.button28.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.button28.Enabled = true;
            this.button28.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.button28.ForeColor = System.Drawing.SystemColors.ControlText;
            this.button28.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.button28.MaximumSize = new System.Drawing.Size(0, 0);
            this.button28.MinimumSize = new System.Drawing.Size(0, 0);
            this.button28.TabIndex = 2;
            this.button28.TabStop = true;
            this.button28.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.button28.Size = new System.Drawing.Size(75, 23);
            this.button28.Location = new System.Drawing.Point(335, 2);
            this.button28.Text = "查找";
            this.button28.Name = "button28";
            // 
            // textBox1
            // 
            this.textBox1.Dock = System.Windows.Forms.DockStyle.None;
            this.textBox1.AcceptsReturn = false;
            this.textBox1.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
            this.textBox1.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.None;
            this.textBox1.CharacterCasing = System.Windows.Forms.CharacterCasing.Normal;
            this.textBox1.Multiline = false;
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            this.textBox1.UseSystemPasswordChar = false;
            this.textBox1.AcceptsTab = false;
            this.textBox1.ShortcutsEnabled = true;
            this.textBox1.BackColor = System.Drawing.SystemColors.Window;
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.textBox1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.textBox1.HideSelection = true;
            this.textBox1.MaxLength = 32767;
            this.textBox1.ReadOnly = false;
            this.textBox1.WordWrap = true;
            this.textBox1.Enabled = true;
            this.textBox1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.textBox1.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.textBox1.MaximumSize = new System.Drawing.Size(0, 0);
            this.textBox1.MinimumSize = new System.Drawing.Size(0, 0);
            this.textBox1.TabIndex = 1;
            this.textBox1.TabStop = true;
            this.textBox1.Size = new System.Drawing.Size(210, 21);
            this.textBox1.Location = new System.Drawing.Point(119, 4);
            this.textBox1.Name = "textBox1";
            // 
            // comboBox2
            // 
            this.comboBox2.Dock = System.Windows.Forms.DockStyle.None;
            this.comboBox2.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.None;
            this.comboBox2.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.None;
            this.comboBox2.BackColor = System.Drawing.SystemColors.Window;
            this.comboBox2.DrawMode = System.Windows.Forms.DrawMode.Normal;
            this.comboBox2.DropDownWidth = 108;
            this.comboBox2.DropDownHeight = 106;
            this.comboBox2.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
            this.comboBox2.ForeColor = System.Drawing.SystemColors.WindowText;
            this.comboBox2.IntegralHeight = true;
            this.comboBox2.ItemHeight = 12;
            this.comboBox2.MaxDropDownItems = 8;
            this.comboBox2.MaximumSize = new System.Drawing.Size(0, 0);
            this.comboBox2.MinimumSize = new System.Drawing.Size(0, 0);
            this.comboBox2.MaxLength = 0;
            this.comboBox2.Sorted = false;
            this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.comboBox2.FormattingEnabled = false;
            this.comboBox2.Enabled = true;
            this.comboBox2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.comboBox2.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.comboBox2.TabIndex = 0;
            this.comboBox2.TabStop = true;
            this.comboBox2.Size = new System.Drawing.Size(108, 20);
            this.comboBox2.Location = new System.Drawing.Point(5, 4);
            this.comboBox2.Text = "项目名称";
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Items.Add("项目名称");
            this.comboBox2.Items.Add("项目编号");
            this.comboBox2.Items.Add("客户名称");
            // 
            // tabPage4
            // 
            this.tabPage4.BackColor = System.Drawing.SystemColors.Control;
            this.tabPage4.UseVisualStyleBackColor = true;
            this.tabPage4.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tabPage4.AutoScroll = false;
            this.tabPage4.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.tabPage4.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.tabPage4.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.tabPage4.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.tabPage4.ForeColor = System.Drawing.SystemColors.ControlText;
            this.tabPage4.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.tabPage4.Size = new System.Drawing.Size(479, 692);
            this.tabPage4.Text = "报价";
            this.tabPage4.Name = "tabPage4";
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.None;
            this.splitContainer2.IsSplitterFixed = false;
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer2.Panel1Collapsed = false;
            this.splitContainer2.Panel2Collapsed = false;
            this.splitContainer2.Panel1MinSize = 25;
            this.splitContainer2.Panel2MinSize = 25;
            this.splitContainer2.SplitterIncrement = 1;
            this.splitContainer2.SplitterWidth = 6;
            this.splitContainer2.TabStop = true;
            this.splitContainer2.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer2.Enabled = true;
            this.splitContainer2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.splitContainer2.ForeColor = System.Drawing.SystemColors.ControlText;
            this.splitContainer2.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.splitContainer2.MaximumSize = new System.Drawing.Size(0, 0);
            this.splitContainer2.MinimumSize = new System.Drawing.Size(0, 0);
            this.splitContainer2.TabIndex = 0;
            this.splitContainer2.Name = "splitContainer2";
            // 
            // advancedDataGridView9
            // 
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView9.ColumnHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.advancedDataGridView9.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            this.advancedDataGridView9.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            this.advancedDataGridView9.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView9.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView9.DefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView9.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.advancedDataGridView9.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView9.RowHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView9.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advancedDataGridView9.EnableExcelStyleSelection = true;
            this.advancedDataGridView9.EnableCellPaste = true;
            this.advancedDataGridView9.AllowUserToAddRows = false;
            this.advancedDataGridView9.AllowUserToDeleteRows = true;
            this.advancedDataGridView9.AllowUserToOrderColumns = false;
            this.advancedDataGridView9.AllowUserToResizeColumns = true;
            this.advancedDataGridView9.AllowUserToResizeRows = false;
            this.advancedDataGridView9.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.advancedDataGridView9.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None;
            this.advancedDataGridView9.BackgroundColor = System.Drawing.Color.White;
            this.advancedDataGridView9.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.advancedDataGridView9.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single;
            this.advancedDataGridView9.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
            this.advancedDataGridView9.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView9.ColumnHeadersHeight = 35;
            this.advancedDataGridView9.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            this.advancedDataGridView9.ColumnHeadersVisible = true;
            this.advancedDataGridView9.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystroke;
            this.advancedDataGridView9.EnableHeadersVisualStyles = false;
            this.advancedDataGridView9.GridColor = System.Drawing.SystemColors.ControlDark;
            this.advancedDataGridView9.MultiSelect = true;
            this.advancedDataGridView9.ReadOnly = false;
            this.advancedDataGridView9.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView9.RowHeadersVisible = true;
            this.advancedDataGridView9.RowHeadersWidth = 41;
            this.advancedDataGridView9.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.EnableResizing;
            this.advancedDataGridView9.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.advancedDataGridView9.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.RowHeaderSelect;
            this.advancedDataGridView9.ShowCellErrors = true;
            this.advancedDataGridView9.ShowCellToolTips = true;
            this.advancedDataGridView9.ShowEditingIcon = true;
            this.advancedDataGridView9.ShowRowErrors = true;
            this.advancedDataGridView9.StandardTab = false;
            this.advancedDataGridView9.VirtualMode = false;
            this.advancedDataGridView9.Enabled = true;
            this.advancedDataGridView9.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.advancedDataGridView9.MaximumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView9.MinimumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView9.TabIndex = 0;
            this.advancedDataGridView9.TabStop = true;
            this.advancedDataGridView9.Name = "advancedDataGridView9";
            System.Windows.Forms.DataGridViewColumn column46 = AddTextColumn(this.advancedDataGridView9, "Column46", "序号", 35, false, true);
            column46.Frozen = true;
            column46.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            AddTextColumn(this.advancedDataGridView9, "Column47", "图号", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column48", "图名", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column49", "台数", 35, false, true);
            AddTextColumn(this.advancedDataGridView9, "Column50", "箱柜数量", 35, false, true);
            AddTextColumn(this.advancedDataGridView9, "Column51", "单价", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column52", "总价", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column53", "成本总价", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column54", "毛利", 100, false, false);
            AddTextColumn(this.advancedDataGridView9, "Column55", "毛利率", 100, false, false);
            // 
            // splitContainer3
            // 
            this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer3.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.splitContainer3.FixedPanel = System.Windows.Forms.FixedPanel.None;
            this.splitContainer3.IsSplitterFixed = false;
            this.splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer3.Panel1Collapsed = false;
            this.splitContainer3.Panel2Collapsed = false;
            this.splitContainer3.Panel1MinSize = 25;
            this.splitContainer3.Panel2MinSize = 25;
            this.splitContainer3.SplitterIncrement = 1;
            this.splitContainer3.SplitterWidth = 6;
            this.splitContainer3.TabStop = true;
            this.splitContainer3.BackColor = System.Drawing.SystemColors.Control;
            this.splitContainer3.Enabled = true;
            this.splitContainer3.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.splitContainer3.ForeColor = System.Drawing.SystemColors.ControlText;
            this.splitContainer3.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.splitContainer3.MaximumSize = new System.Drawing.Size(0, 0);
            this.splitContainer3.MinimumSize = new System.Drawing.Size(0, 0);
            this.splitContainer3.TabIndex = 0;
            this.splitContainer3.Name = "splitContainer3";
            // 
            // advancedDataGridView4
            // 
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView4.ColumnHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.advancedDataGridView4.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            this.advancedDataGridView4.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            this.advancedDataGridView4.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView4.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView4.DefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView4.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.advancedDataGridView4.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView4.RowHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advancedDataGridView4.EnableExcelStyleSelection = true;
            this.advancedDataGridView4.EnableCellPaste = true;
            this.advancedDataGridView4.AllowUserToAddRows = false;
            this.advancedDataGridView4.AllowUserToDeleteRows = true;
            this.advancedDataGridView4.AllowUserToOrderColumns = false;
            this.advancedDataGridView4.AllowUserToResizeColumns = true;
            this.advancedDataGridView4.AllowUserToResizeRows = false;
            this.advancedDataGridView4.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.advancedDataGridView4.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None;
            this.advancedDataGridView4.BackgroundColor = System.Drawing.Color.White;
            this.advancedDataGridView4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.advancedDataGridView4.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single;
            this.advancedDataGridView4.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
            this.advancedDataGridView4.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView4.ColumnHeadersHeight = 35;
            this.advancedDataGridView4.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            this.advancedDataGridView4.ColumnHeadersVisible = true;
            this.advancedDataGridView4.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystroke;
            this.advancedDataGridView4.EnableHeadersVisualStyles = false;
            this.advancedDataGridView4.GridColor = System.Drawing.SystemColors.ControlDark;
            this.advancedDataGridView4.MultiSelect = true;
            this.advancedDataGridView4.ReadOnly = false;
            this.advancedDataGridView4.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView4.RowHeadersVisible = true;
            this.advancedDataGridView4.RowHeadersWidth = 41;
            this.advancedDataGridView4.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.EnableResizing;
            this.advancedDataGridView4.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.advancedDataGridView4.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.RowHeaderSelect;
            this.advancedDataGridView4.ShowCellErrors = true;
            this.advancedDataGridView4.ShowCellToolTips = true;
            this.advancedDataGridView4.ShowEditingIcon = true;
            this.advancedDataGridView4.ShowRowErrors = true;
            this.advancedDataGridView4.StandardTab = false;
            this.advancedDataGridView4.VirtualMode = false;
            this.advancedDataGridView4.Enabled = true;
            this.advancedDataGridView4.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.advancedDataGridView4.MaximumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView4.MinimumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView4.TabIndex = 0;
            this.advancedDataGridView4.TabStop = true;
            this.advancedDataGridView4.Name = "advancedDataGridView4";
            AddTextColumn(this.advancedDataGridView4, "Column20", "序号", 35, false, true);
            AddTextColumn(this.advancedDataGridView4, "Column21", "箱号", 150, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column22", "箱名", 150, false, true);
            AddTextColumn(this.advancedDataGridView4, "Column23", "型号", 150, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column24", "规格", 150, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column25", "单位", 35, false, true);
            AddTextColumn(this.advancedDataGridView4, "Column26", "数量", 45, false, true);
            AddTextColumn(this.advancedDataGridView4, "Column27", "单台成本", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column28", "成本价", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column29", "单台报出", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column30", "报出价", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column31", "利润", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column32", "利润率", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column33", "毛利率", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column34", "箱柜类型", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column35", "备注", 100, false, false);
            AddTextColumn(this.advancedDataGridView4, "Column36", "图纸", 100, false, false);
            // 
            // advancedDataGridView5
            // 
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView5.ColumnHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.advancedDataGridView5.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
            this.advancedDataGridView5.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            this.advancedDataGridView5.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView5.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView5.DefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView5.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.advancedDataGridView5.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(1)));
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.advancedDataGridView5.RowHeadersDefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            this.advancedDataGridView5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advancedDataGridView5.EnableExcelStyleSelection = true;
            this.advancedDataGridView5.EnableCellPaste = true;
            this.advancedDataGridView5.AllowUserToAddRows = false;
            this.advancedDataGridView5.AllowUserToDeleteRows = true;
            this.advancedDataGridView5.AllowUserToOrderColumns = false;
            this.advancedDataGridView5.AllowUserToResizeColumns = true;
            this.advancedDataGridView5.AllowUserToResizeRows = false;
            this.advancedDataGridView5.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.advancedDataGridView5.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None;
            this.advancedDataGridView5.BackgroundColor = System.Drawing.Color.White;
            this.advancedDataGridView5.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.advancedDataGridView5.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single;
            this.advancedDataGridView5.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithAutoHeaderText;
            this.advancedDataGridView5.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView5.ColumnHeadersHeight = 35;
            this.advancedDataGridView5.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            this.advancedDataGridView5.ColumnHeadersVisible = true;
            this.advancedDataGridView5.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystroke;
            this.advancedDataGridView5.EnableHeadersVisualStyles = false;
            this.advancedDataGridView5.GridColor = System.Drawing.SystemColors.ControlDark;
            this.advancedDataGridView5.MultiSelect = true;
            this.advancedDataGridView5.ReadOnly = false;
            this.advancedDataGridView5.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Raised;
            this.advancedDataGridView5.RowHeadersVisible = true;
            this.advancedDataGridView5.RowHeadersWidth = 41;
            this.advancedDataGridView5.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.EnableResizing;
            this.advancedDataGridView5.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.advancedDataGridView5.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.RowHeaderSelect;
            this.advancedDataGridView5.ShowCellErrors = true;
            this.advancedDataGridView5.ShowCellToolTips = true;
            this.advancedDataGridView5.ShowEditingIcon = true;
            this.advancedDataGridView5.ShowRowErrors = true;
            this.advancedDataGridView5.StandardTab = false;
            this.advancedDataGridView5.VirtualMode = false;
            this.advancedDataGridView5.Enabled = true;
            this.advancedDataGridView5.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            this.advancedDataGridView5.MaximumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView5.MinimumSize = new System.Drawing.Size(0, 0);
            this.advancedDataGridView5.TabIndex = 0;
            this.advancedDataGridView5.TabStop = true;
            this.advancedDataGridView5.Name = "advancedDataGridView5";
            AddTextColumn(this.advancedDataGridView5, "Column38", "序号", 35, false, true);
            AddTextColumn(this.advancedDataGridView5, "Column39", "元件名称", 150, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column40", "规格", 150, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column41", "单位", 35, false, true);
            AddTextColumn(this.advancedDataGridView5, "Column42", "数量", 40, false, true);
            AddTextColumn(this.advancedDataGridView5, "Column43", "表价", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column44", "采购单价", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column45", "采购系数", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column14", "采购价", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column15", "报出单价", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column16", "报出系数", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column17", "报出价", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column18", "图纸规格", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "", "品牌", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "", "系列", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "", "类型", 100, false, false);
            AddTextColumn(this.advancedDataGridView5, "Column19", "备注", 100, false, false);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Top;
            this.toolStrip1.AutoSize = true;
            this.toolStrip1.AllowItemReorder = false;
            this.toolStrip1.AllowMerge = true;
            this.toolStrip1.BackColor = System.Drawing.SystemColors.Control;
            this.toolStrip1.CanOverflow = true;
            this.toolStrip1.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Visible;
            this.toolStrip1.GripMargin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(16, 16);
            this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.toolStrip1.Stretch = false;
            this.toolStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.ManagerRenderMode;
            this.toolStrip1.ShowItemToolTips = true;
            this.toolStrip1.TabStop = false;
            this.toolStrip1.TextDirection = System.Windows.Forms.ToolStripTextDirection.Horizontal;
            this.toolStrip1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.toolStrip1.Enabled = true;
            this.toolStrip1.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.toolStrip1.MaximumSize = new System.Drawing.Size(0, 0);
            this.toolStrip1.MinimumSize = new System.Drawing.Size(0, 0);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Padding = new System.Windows.Forms.Padding(0, 0, 1, 0);
            this.toolStrip1.Size = new System.Drawing.Size(487, 25);
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton1.ToolTipText = "导出数据";
            this.toolStripButton1.Size = new System.Drawing.Size(60, 22);
            this.toolStripButton1.Text = "导出数据";
            this.toolStripButton1.Name = "toolStripButton1";
            // 
            // toolStripButton5
            // 
            this.toolStripButton5.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton5.ToolTipText = "新建项目";
            this.toolStripButton5.Size = new System.Drawing.Size(60, 22);
            this.toolStripButton5.Text = "新建项目";
            this.toolStripButton5.Name = "toolStripButton5";
            // 
            // toolStripButton6
            // 
            this.toolStripButton6.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton6.ToolTipText = "删除项目";
            this.toolStripButton6.Size = new System.Drawing.Size(60, 22);
            this.toolStripButton6.Text = "删除项目";
            this.toolStripButton6.Name = "toolStripButton6";
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton2.ToolTipText = "扒图号";
            this.toolStripButton2.Size = new System.Drawing.Size(48, 22);
            this.toolStripButton2.Text = "扒图号";
            this.toolStripButton2.Name = "toolStripButton2";
            // 
            // toolStripButton3
            // 
            this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton3.ToolTipText = "扒箱号";
            this.toolStripButton3.Size = new System.Drawing.Size(48, 22);
            this.toolStripButton3.Text = "扒箱号";
            this.toolStripButton3.Name = "toolStripButton3";
            // 
            // toolStripButton4
            // 
            this.toolStripButton4.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton4.ToolTipText = "扒元件";
            this.toolStripButton4.Size = new System.Drawing.Size(48, 22);
            this.toolStripButton4.Text = "扒元件";
            this.toolStripButton4.Name = "toolStripButton4";
            // 
            // toolStripButton7
            // 
            this.toolStripButton7.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton7.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton7.Size = new System.Drawing.Size(36, 22);
            this.toolStripButton7.Text = "设置";
            this.toolStripButton7.Name = "toolStripButton7";
            // 
            // control hierarchy
            // 
            this.Controls.Add(this.tabControl2);
            this.Controls.Add(this.toolStrip1);
            this.tabControl2.Controls.Add(this.tabPage3);
            this.tabControl2.Controls.Add(this.tabPage4);
            this.tabPage3.Controls.Add(this.advancedDataGridView6);
            this.tabPage3.Controls.Add(this.panel1);
            this.panel1.Controls.Add(this.button28);
            this.panel1.Controls.Add(this.textBox1);
            this.panel1.Controls.Add(this.comboBox2);
            this.tabPage4.Controls.Add(this.splitContainer2);
            this.splitContainer2.Panel1.Controls.Add(this.advancedDataGridView9);
            this.splitContainer2.Panel2.Controls.Add(this.splitContainer3);
            this.splitContainer3.Panel1.Controls.Add(this.advancedDataGridView4);
            this.splitContainer3.Panel2.Controls.Add(this.advancedDataGridView5);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton1,
            this.toolStripButton5,
            this.toolStripButton6,
            this.toolStripButton2,
            this.toolStripButton3,
            this.toolStripButton4,
            this.toolStripButton7});
            // 
            // Form3
            // 
            this.Dock = System.Windows.Forms.DockStyle.None;
            this.AutoScroll = false;
            this.AutoSize = false;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.ControlBox = true;
            this.HelpButton = false;
            this.IsMdiContainer = false;
            this.KeyPreview = false;
            this.MaximumSize = new System.Drawing.Size(0, 0);
            this.MinimumSize = new System.Drawing.Size(0, 0);
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.Opacity = 1D;
            this.RightToLeftLayout = false;
            this.ShowInTaskbar = true;
            this.ShowIcon = true;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Auto;
            this.StartPosition = System.Windows.Forms.FormStartPosition.WindowsDefaultLocation;
            this.TopMost = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            this.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
            this.Enabled = true;
            this.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Size = new System.Drawing.Size(503, 785);
            this.Text = "Form3";
            this.Name = "Form3";
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView6)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView9)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.advancedDataGridView5)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
            this.splitContainer2.SplitterDistance = 173;
            this.splitContainer3.SplitterDistance = 239;
            this.Load += new EventHandler((object sender, EventArgs e) => this.LoadAllSqliteData());
		}

		/// <summary>
		/// Several columns are added with an empty name, so look those up by index or header rather
		/// than by Name.
		/// </summary>
		private static System.Windows.Forms.DataGridViewColumn AddTextColumn(System.Windows.Forms.DataGridView grid, string name, string headerText, int width, bool readOnly, bool centered)
		{
            int index = grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn());
            System.Windows.Forms.DataGridViewColumn column = grid.Columns[index];
            column.Name = name;
            column.HeaderText = headerText;
            column.Width = width;
            column.Visible = true;
            column.ReadOnly = readOnly;
            column.Frozen = false;
            column.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.NotSet;
            // Binding goes by the header text, so a data source must name its columns exactly as
            // the headers read; renaming a header silently leaves that column empty.
            column.DataPropertyName = headerText;
            // Sorting is off for every column this helper adds.
            column.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            if (centered)
            {
                column.DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            }
            return column;
		}

		#endregion


	}
}
