namespace JalroLor
{
    partial class config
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
            this.sodexo_c = new System.Windows.Forms.CheckBox();
            this.multinet_c = new System.Windows.Forms.CheckBox();
            this.edenred_c = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.metropol_c = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // sodexo_c
            // 
            this.sodexo_c.AutoSize = true;
            this.sodexo_c.Location = new System.Drawing.Point(12, 12);
            this.sodexo_c.Name = "sodexo_c";
            this.sodexo_c.Size = new System.Drawing.Size(119, 17);
            this.sodexo_c.TabIndex = 0;
            this.sodexo_c.Text = "Sodexo Uygulaması";
            this.sodexo_c.UseVisualStyleBackColor = true;
            // 
            // multinet_c
            // 
            this.multinet_c.AutoSize = true;
            this.multinet_c.Location = new System.Drawing.Point(12, 35);
            this.multinet_c.Name = "multinet_c";
            this.multinet_c.Size = new System.Drawing.Size(120, 17);
            this.multinet_c.TabIndex = 1;
            this.multinet_c.Text = "Multinet Uygulaması";
            this.multinet_c.UseVisualStyleBackColor = true;
            // 
            // edenred_c
            // 
            this.edenred_c.AutoSize = true;
            this.edenred_c.Location = new System.Drawing.Point(11, 58);
            this.edenred_c.Name = "edenred_c";
            this.edenred_c.Size = new System.Drawing.Size(123, 17);
            this.edenred_c.TabIndex = 2;
            this.edenred_c.Text = "Edenred Uygulaması";
            this.edenred_c.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(11, 163);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(138, 86);
            this.button1.TabIndex = 3;
            this.button1.Text = "Kaydet";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // metropol_c
            // 
            this.metropol_c.AutoSize = true;
            this.metropol_c.Location = new System.Drawing.Point(11, 81);
            this.metropol_c.Name = "metropol_c";
            this.metropol_c.Size = new System.Drawing.Size(124, 17);
            this.metropol_c.TabIndex = 4;
            this.metropol_c.Text = "Metropol Uygulaması";
            this.metropol_c.UseVisualStyleBackColor = true;
            // 
            // config
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(161, 261);
            this.ControlBox = false;
            this.Controls.Add(this.metropol_c);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.edenred_c);
            this.Controls.Add(this.multinet_c);
            this.Controls.Add(this.sodexo_c);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "config";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ayarlar";
            this.Load += new System.EventHandler(this.config_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.CheckBox sodexo_c;
        private System.Windows.Forms.CheckBox multinet_c;
        private System.Windows.Forms.CheckBox edenred_c;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.CheckBox metropol_c;
    }
}
