namespace AdminTool
{
	partial class ConfigCopyDatabase
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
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

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.checkBoxEnableCopyDatabase = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// checkBoxEnableCopyDatabase
			// 
			this.checkBoxEnableCopyDatabase.AutoSize = true;
			this.checkBoxEnableCopyDatabase.Location = new System.Drawing.Point(3, 3);
			this.checkBoxEnableCopyDatabase.Name = "checkBoxEnableCopyDatabase";
			this.checkBoxEnableCopyDatabase.Size = new System.Drawing.Size(135, 17);
			this.checkBoxEnableCopyDatabase.TabIndex = 1;
			this.checkBoxEnableCopyDatabase.Text = "Enable Copy Database";
			this.checkBoxEnableCopyDatabase.UseVisualStyleBackColor = true;
			// 
			// ConfigCopyDatabase
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.checkBoxEnableCopyDatabase);
			this.Name = "ConfigCopyDatabase";
			this.Size = new System.Drawing.Size(413, 264);
            this.Load += new System.EventHandler(this.ConfigCopyDatabase_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		private System.Windows.Forms.CheckBox checkBoxEnableCopyDatabase;


	}
}
