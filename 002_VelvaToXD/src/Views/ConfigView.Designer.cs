namespace VelvaTo.XD.Views
{
    partial class ConfigView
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
            this.label1 = new System.Windows.Forms.Label();
            this.ButtonVerify = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.TextBoxSageCompanyID = new System.Windows.Forms.TextBox();
            this.ComboBoxSageProduct = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.tbMachineID = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.TbPathToLicense = new System.Windows.Forms.TextBox();
            this.BPathToLicense = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 11);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(207, 28);
            this.label1.TabIndex = 1;
            this.label1.Text = "Produto";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ButtonVerify
            // 
            this.ButtonVerify.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ButtonVerify.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ButtonVerify.Location = new System.Drawing.Point(17, 154);
            this.ButtonVerify.Margin = new System.Windows.Forms.Padding(4);
            this.ButtonVerify.Name = "ButtonVerify";
            this.ButtonVerify.Size = new System.Drawing.Size(620, 37);
            this.ButtonVerify.TabIndex = 2;
            this.ButtonVerify.Text = "Verificar";
            this.ButtonVerify.UseVisualStyleBackColor = true;
            this.ButtonVerify.Click += new System.EventHandler(this.ButtonVerify_Click);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(223, 11);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(239, 28);
            this.label2.TabIndex = 4;
            this.label2.Text = "Nome Base de Dados (opcional)";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // TextBoxSageCompanyID
            // 
            this.TextBoxSageCompanyID.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextBoxSageCompanyID.Location = new System.Drawing.Point(227, 43);
            this.TextBoxSageCompanyID.Margin = new System.Windows.Forms.Padding(4);
            this.TextBoxSageCompanyID.Name = "TextBoxSageCompanyID";
            this.TextBoxSageCompanyID.Size = new System.Drawing.Size(233, 27);
            this.TextBoxSageCompanyID.TabIndex = 3;
            this.TextBoxSageCompanyID.Text = "xd";
            // 
            // ComboBoxSageProduct
            // 
            this.ComboBoxSageProduct.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ComboBoxSageProduct.FormattingEnabled = true;
            this.ComboBoxSageProduct.Location = new System.Drawing.Point(16, 44);
            this.ComboBoxSageProduct.Margin = new System.Windows.Forms.Padding(4);
            this.ComboBoxSageProduct.Name = "ComboBoxSageProduct";
            this.ComboBoxSageProduct.Size = new System.Drawing.Size(200, 24);
            this.ComboBoxSageProduct.TabIndex = 5;
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(469, 11);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(168, 28);
            this.label3.TabIndex = 7;
            this.label3.Text = "ID Máquina (opcional)";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tbMachineID
            // 
            this.tbMachineID.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbMachineID.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbMachineID.Location = new System.Drawing.Point(473, 43);
            this.tbMachineID.Margin = new System.Windows.Forms.Padding(4);
            this.tbMachineID.Name = "tbMachineID";
            this.tbMachineID.Size = new System.Drawing.Size(164, 27);
            this.tbMachineID.TabIndex = 6;
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(16, 86);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(288, 28);
            this.label4.TabIndex = 8;
            this.label4.Text = "Caminho para o Ficheiro de Licenças";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // TbPathToLicense
            // 
            this.TbPathToLicense.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TbPathToLicense.Location = new System.Drawing.Point(16, 118);
            this.TbPathToLicense.Margin = new System.Windows.Forms.Padding(4);
            this.TbPathToLicense.Name = "TbPathToLicense";
            this.TbPathToLicense.Size = new System.Drawing.Size(576, 27);
            this.TbPathToLicense.TabIndex = 9;
            this.TbPathToLicense.Text = "c:\\XDSoftware\\cfg\\";
            // 
            // BPathToLicense
            // 
            this.BPathToLicense.Location = new System.Drawing.Point(599, 118);
            this.BPathToLicense.Name = "BPathToLicense";
            this.BPathToLicense.Size = new System.Drawing.Size(38, 29);
            this.BPathToLicense.TabIndex = 10;
            this.BPathToLicense.Text = "...";
            this.BPathToLicense.UseVisualStyleBackColor = true;
            this.BPathToLicense.Click += new System.EventHandler(this.BPathToLicense_Click);
            // 
            // ConfigView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(651, 202);
            this.Controls.Add(this.BPathToLicense);
            this.Controls.Add(this.TbPathToLicense);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbMachineID);
            this.Controls.Add(this.ComboBoxSageProduct);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.TextBoxSageCompanyID);
            this.Controls.Add(this.ButtonVerify);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "ConfigView";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ConfigView";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button ButtonVerify;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox TextBoxSageCompanyID;
        private System.Windows.Forms.ComboBox ComboBoxSageProduct;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbMachineID;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox TbPathToLicense;
        private System.Windows.Forms.Button BPathToLicense;
    }
}
