namespace AlneRio.Options {
    partial class OptionsPage {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox NewProcCheckBox;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox HideOutputCheckBox;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox CategoriesTextBox;
        private System.Windows.Forms.RadioButton excludeCategoriesRadioButton;
        private System.Windows.Forms.RadioButton includeCategoriesRadioButton;
        private System.Windows.Forms.RadioButton allCategoriesRadioButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.RadioButton default64BitRadioButton;
        private System.Windows.Forms.RadioButton default32BitRadioButton;
        private System.Windows.Forms.CheckBox ActivateOutputWindowCheckBox;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.NewProcCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.HideOutputCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.ActivateOutputWindowCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.allCategoriesRadioButton = new System.Windows.Forms.RadioButton();
            this.includeCategoriesRadioButton = new System.Windows.Forms.RadioButton();
            this.excludeCategoriesRadioButton = new System.Windows.Forms.RadioButton();
            this.CategoriesTextBox = new System.Windows.Forms.TextBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.default64BitRadioButton = new System.Windows.Forms.RadioButton();
            this.default32BitRadioButton = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // NewProcCheckBox
            // 
            this.NewProcCheckBox.AutoSize = true;
            this.NewProcCheckBox.Location = new System.Drawing.Point(6, 19);
            this.NewProcCheckBox.Name = "NewProcCheckBox";
            this.NewProcCheckBox.Size = new System.Drawing.Size(204, 17);
            this.NewProcCheckBox.TabIndex = 0;
            this.NewProcCheckBox.Text = "Cache test process between test runs";
            this.NewProcCheckBox.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.NewProcCheckBox);
            this.groupBox1.Location = new System.Drawing.Point(4, 79);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(388, 46);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Run Test(s)";
            // 
            // HideOutputCheckBox
            // 
            this.HideOutputCheckBox.AutoSize = true;
            this.HideOutputCheckBox.Location = new System.Drawing.Point(6, 42);
            this.HideOutputCheckBox.Name = "HideOutputCheckBox";
            this.HideOutputCheckBox.Size = new System.Drawing.Size(358, 17);
            this.HideOutputCheckBox.TabIndex = 2;
            this.HideOutputCheckBox.Text = "Hide Trace/Debug messages when running all tests in project/solution";
            this.HideOutputCheckBox.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.ActivateOutputWindowCheckBox);
            this.groupBox2.Controls.Add(this.HideOutputCheckBox);
            this.groupBox2.Location = new System.Drawing.Point(4, 3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(388, 70);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "General";
            // 
            // ActivateOutputWindowCheckBox
            // 
            this.ActivateOutputWindowCheckBox.AutoSize = true;
            this.ActivateOutputWindowCheckBox.Location = new System.Drawing.Point(6, 19);
            this.ActivateOutputWindowCheckBox.Name = "ActivateOutputWindowCheckBox";
            this.ActivateOutputWindowCheckBox.Size = new System.Drawing.Size(297, 17);
            this.ActivateOutputWindowCheckBox.TabIndex = 3;
            this.ActivateOutputWindowCheckBox.Text = "Activate \'Output\' window on test failure, output or warning";
            this.ActivateOutputWindowCheckBox.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.allCategoriesRadioButton);
            this.groupBox3.Controls.Add(this.includeCategoriesRadioButton);
            this.groupBox3.Controls.Add(this.excludeCategoriesRadioButton);
            this.groupBox3.Controls.Add(this.CategoriesTextBox);
            this.groupBox3.Location = new System.Drawing.Point(4, 187);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(388, 134);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Categories";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(22, 111);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(138, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "(separate categories with \';\')";
            // 
            // allCategoriesRadioButton
            // 
            this.allCategoriesRadioButton.AutoSize = true;
            this.allCategoriesRadioButton.Checked = true;
            this.allCategoriesRadioButton.Location = new System.Drawing.Point(6, 19);
            this.allCategoriesRadioButton.Name = "allCategoriesRadioButton";
            this.allCategoriesRadioButton.Size = new System.Drawing.Size(146, 17);
            this.allCategoriesRadioButton.TabIndex = 8;
            this.allCategoriesRadioButton.TabStop = true;
            this.allCategoriesRadioButton.Text = "Run tests in all categories";
            this.allCategoriesRadioButton.UseVisualStyleBackColor = true;
            this.allCategoriesRadioButton.CheckedChanged += new System.EventHandler(this.allCategoriesRadioButton_CheckedChanged);
            // 
            // includeCategoriesRadioButton
            // 
            this.includeCategoriesRadioButton.AutoSize = true;
            this.includeCategoriesRadioButton.Location = new System.Drawing.Point(6, 65);
            this.includeCategoriesRadioButton.Name = "includeCategoriesRadioButton";
            this.includeCategoriesRadioButton.Size = new System.Drawing.Size(151, 17);
            this.includeCategoriesRadioButton.TabIndex = 7;
            this.includeCategoriesRadioButton.Text = "Include tests in categories:";
            this.includeCategoriesRadioButton.UseVisualStyleBackColor = true;
            this.includeCategoriesRadioButton.CheckedChanged += new System.EventHandler(this.includeCategoriesRadioButton_CheckedChanged);
            // 
            // excludeCategoriesRadioButton
            // 
            this.excludeCategoriesRadioButton.AutoSize = true;
            this.excludeCategoriesRadioButton.Location = new System.Drawing.Point(6, 42);
            this.excludeCategoriesRadioButton.Name = "excludeCategoriesRadioButton";
            this.excludeCategoriesRadioButton.Size = new System.Drawing.Size(154, 17);
            this.excludeCategoriesRadioButton.TabIndex = 5;
            this.excludeCategoriesRadioButton.Text = "Exclude tests in categories:";
            this.excludeCategoriesRadioButton.UseVisualStyleBackColor = true;
            this.excludeCategoriesRadioButton.CheckedChanged += new System.EventHandler(this.excludeCategoriesRadioButton_CheckedChanged);
            // 
            // CategoriesTextBox
            // 
            this.CategoriesTextBox.Enabled = false;
            this.CategoriesTextBox.Location = new System.Drawing.Point(25, 88);
            this.CategoriesTextBox.Name = "CategoriesTextBox";
            this.CategoriesTextBox.Size = new System.Drawing.Size(357, 20);
            this.CategoriesTextBox.TabIndex = 0;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.default64BitRadioButton);
            this.groupBox4.Controls.Add(this.default32BitRadioButton);
            this.groupBox4.Location = new System.Drawing.Point(4, 132);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(388, 49);
            this.groupBox4.TabIndex = 5;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Any CPU tests";
            // 
            // default64BitRadioButton
            // 
            this.default64BitRadioButton.AutoSize = true;
            this.default64BitRadioButton.Location = new System.Drawing.Point(137, 19);
            this.default64BitRadioButton.Name = "default64BitRadioButton";
            this.default64BitRadioButton.Size = new System.Drawing.Size(125, 17);
            this.default64BitRadioButton.TabIndex = 1;
            this.default64BitRadioButton.Text = "Run in 64-bit process";
            this.default64BitRadioButton.UseVisualStyleBackColor = true;
            // 
            // default32BitRadioButton
            // 
            this.default32BitRadioButton.AutoSize = true;
            this.default32BitRadioButton.Checked = true;
            this.default32BitRadioButton.Location = new System.Drawing.Point(6, 19);
            this.default32BitRadioButton.Name = "default32BitRadioButton";
            this.default32BitRadioButton.Size = new System.Drawing.Size(125, 17);
            this.default32BitRadioButton.TabIndex = 0;
            this.default32BitRadioButton.TabStop = true;
            this.default32BitRadioButton.Text = "Run in 32-bit process";
            this.default32BitRadioButton.UseVisualStyleBackColor = true;
            // 
            // OptionsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "OptionsPage";
            this.Size = new System.Drawing.Size(395, 329);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
