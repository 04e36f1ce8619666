namespace AlneRio.Options {
    partial class ReflectorOptionsPage {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox reflectorGroupBox;
        private System.Windows.Forms.Label installDirLabel;
        private System.Windows.Forms.Button unregisterButton;
        private System.Windows.Forms.Button registerButton;
        private System.Windows.Forms.TextBox installDirectoryTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox infoGroupBox;
        private System.Windows.Forms.Label label2;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReflectorOptionsPage));
            this.reflectorGroupBox = new System.Windows.Forms.GroupBox();
            this.unregisterButton = new System.Windows.Forms.Button();
            this.registerButton = new System.Windows.Forms.Button();
            this.installDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.installDirLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.infoGroupBox = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.reflectorGroupBox.SuspendLayout();
            this.infoGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // reflectorGroupBox
            // 
            this.reflectorGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.reflectorGroupBox.Controls.Add(this.unregisterButton);
            this.reflectorGroupBox.Controls.Add(this.registerButton);
            this.reflectorGroupBox.Controls.Add(this.installDirectoryTextBox);
            this.reflectorGroupBox.Controls.Add(this.installDirLabel);
            this.reflectorGroupBox.Location = new System.Drawing.Point(4, 3);
            this.reflectorGroupBox.Name = "reflectorGroupBox";
            this.reflectorGroupBox.Size = new System.Drawing.Size(443, 92);
            this.reflectorGroupBox.TabIndex = 3;
            this.reflectorGroupBox.TabStop = false;
            this.reflectorGroupBox.Text = ".NET Reflector";
            // 
            // unregisterButton
            // 
            this.unregisterButton.Location = new System.Drawing.Point(87, 19);
            this.unregisterButton.Name = "unregisterButton";
            this.unregisterButton.Size = new System.Drawing.Size(75, 23);
            this.unregisterButton.TabIndex = 4;
            this.unregisterButton.Text = "Unregister";
            this.unregisterButton.UseVisualStyleBackColor = true;
            this.unregisterButton.Click += new System.EventHandler(this.unregisterButton_Click);
            // 
            // registerButton
            // 
            this.registerButton.Location = new System.Drawing.Point(6, 19);
            this.registerButton.Name = "registerButton";
            this.registerButton.Size = new System.Drawing.Size(75, 23);
            this.registerButton.TabIndex = 3;
            this.registerButton.Text = "Register...";
            this.registerButton.UseVisualStyleBackColor = true;
            this.registerButton.Click += new System.EventHandler(this.registerButton_Click);
            // 
            // installDirectoryTextBox
            // 
            this.installDirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.installDirectoryTextBox.Location = new System.Drawing.Point(6, 61);
            this.installDirectoryTextBox.Name = "installDirectoryTextBox";
            this.installDirectoryTextBox.ReadOnly = true;
            this.installDirectoryTextBox.Size = new System.Drawing.Size(431, 20);
            this.installDirectoryTextBox.TabIndex = 2;
            // 
            // installDirLabel
            // 
            this.installDirLabel.AutoSize = true;
            this.installDirLabel.Location = new System.Drawing.Point(6, 45);
            this.installDirLabel.Name = "installDirLabel";
            this.installDirLabel.Size = new System.Drawing.Size(122, 13);
            this.installDirLabel.TabIndex = 1;
            this.installDirLabel.Text = "Current application path:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 38);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(417, 52);
            this.label1.TabIndex = 5;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // infoGroupBox
            // 
            this.infoGroupBox.Controls.Add(this.label2);
            this.infoGroupBox.Controls.Add(this.label1);
            this.infoGroupBox.Location = new System.Drawing.Point(4, 131);
            this.infoGroupBox.Name = "infoGroupBox";
            this.infoGroupBox.Size = new System.Drawing.Size(443, 128);
            this.infoGroupBox.TabIndex = 4;
            this.infoGroupBox.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(6, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(160, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Registering .NET Reflector";
            // 
            // ReflectorOptionsPage
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.infoGroupBox);
            this.Controls.Add(this.reflectorGroupBox);
            this.Name = "ReflectorOptionsPage";
            this.Size = new System.Drawing.Size(450, 300);
            this.reflectorGroupBox.ResumeLayout(false);
            this.reflectorGroupBox.PerformLayout();
            this.infoGroupBox.ResumeLayout(false);
            this.infoGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
