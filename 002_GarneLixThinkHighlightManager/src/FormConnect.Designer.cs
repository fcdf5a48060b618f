using GarneLix.ThinkHighlight.Manager.Controls;
using System.Drawing;
using System.Windows.Forms;

namespace GarneLix.ThinkHighlight.Manager
{
    partial class FormConnect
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var secureString1 = new System.Security.SecureString();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConnect));
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            labelUsername = new System.Windows.Forms.Label();
            labelPassword = new System.Windows.Forms.Label();
            comboBoxServer = new System.Windows.Forms.ComboBox();
            comboBoxAuthentication = new System.Windows.Forms.ComboBox();
            buttonCancel = new System.Windows.Forms.Button();
            buttonConnect = new System.Windows.Forms.Button();
            comboBoxUsername = new System.Windows.Forms.ComboBox();
            textBoxPassword = new SecureTextBox();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 14);
            label1.Name = "label1";
            label1.Size = new Size(70, 13);
            label1.TabIndex = 10;
            label1.Text = "&Server name:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 39);
            label2.Name = "label2";
            label2.Size = new Size(78, 13);
            label2.TabIndex = 12;
            label2.Text = "&Authentication:";
            // 
            // labelUsername
            // 
            labelUsername.AutoSize = true;
            labelUsername.Enabled = false;
            labelUsername.Location = new Point(28, 64);
            labelUsername.Name = "labelUsername";
            labelUsername.Size = new Size(61, 13);
            labelUsername.TabIndex = 14;
            labelUsername.Text = "&User name:";
            // 
            // labelPassword
            // 
            labelPassword.AutoSize = true;
            labelPassword.Enabled = false;
            labelPassword.Location = new Point(28, 91);
            labelPassword.Name = "labelPassword";
            labelPassword.Size = new Size(56, 13);
            labelPassword.TabIndex = 16;
            labelPassword.Text = "&Password:";
            // 
            // comboBoxServer
            // 
            comboBoxServer.Anchor = ((System.Windows.Forms.AnchorStyles)
              (((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            comboBoxServer.FormattingEnabled = true;
            comboBoxServer.Location = new Point(154, 11);
            comboBoxServer.Margin = new Padding(3, 2, 3, 2);
            comboBoxServer.Name = "comboBoxServer";
            comboBoxServer.Size = new Size(245, 21);
            comboBoxServer.TabIndex = 11;
            comboBoxServer.Text = ".\\SQLEXPRESS";
            // 
            // comboBoxAuthentication
            // 
            comboBoxAuthentication.Anchor = ((System.Windows.Forms.AnchorStyles)
              (((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            comboBoxAuthentication.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxAuthentication.Items.AddRange(new object[]
            {
        "Windows Authentication",
        "SQL Authentication"
            });
            comboBoxAuthentication.Location = new Point(154, 36);
            comboBoxAuthentication.Margin = new Padding(3, 2, 3, 2);
            comboBoxAuthentication.Name = "comboBoxAuthentication";
            comboBoxAuthentication.Size = new Size(245, 21);
            comboBoxAuthentication.TabIndex = 13;
            comboBoxAuthentication.SelectedIndexChanged += new System.EventHandler(this.comboBoxAuthentication_SelectedIndexChanged);
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)
              ((AnchorStyles.Bottom | AnchorStyles.Right)));
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(323, 148);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 51;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonConnect
            // 
            buttonConnect.Anchor = ((System.Windows.Forms.AnchorStyles)
              ((AnchorStyles.Bottom | AnchorStyles.Right)));
            buttonConnect.Location = new Point(242, 148);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Size = new Size(75, 23);
            buttonConnect.TabIndex = 50;
            buttonConnect.Text = "&Connect";
            buttonConnect.UseVisualStyleBackColor = true;
            buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // comboBoxUsername
            // 
            comboBoxUsername.Anchor = ((System.Windows.Forms.AnchorStyles)
              (((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            comboBoxUsername.Enabled = false;
            comboBoxUsername.FormattingEnabled = true;
            comboBoxUsername.Location = new Point(168, 61);
            comboBoxUsername.Margin = new Padding(3, 2, 3, 2);
            comboBoxUsername.Name = "comboBoxUsername";
            comboBoxUsername.Size = new Size(231, 21);
            comboBoxUsername.TabIndex = 15;
            // 
            // textBoxPassword
            // 
            textBoxPassword.Anchor = ((System.Windows.Forms.AnchorStyles)
              (((AnchorStyles.Top | AnchorStyles.Left)
                | AnchorStyles.Right)));
            textBoxPassword.Location = new Point(168, 88);
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.PasswordChar = '*';
            textBoxPassword.SecureText = secureString1;
            textBoxPassword.Size = new Size(231, 20);
            textBoxPassword.TabIndex = 17;
            // 
            // FormConnect
            // 
            AcceptButton = buttonConnect;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(410, 183);
            Controls.Add(textBoxPassword);
            Controls.Add(buttonConnect);
            Controls.Add(buttonCancel);
            Controls.Add(comboBoxUsername);
            Controls.Add(comboBoxAuthentication);
            Controls.Add(comboBoxServer);
            Controls.Add(labelPassword);
            Controls.Add(labelUsername);
            Controls.Add(label2);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormConnect";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Connect to Server";
            Load += new System.EventHandler(this.FormConnect_Load);
            Paint += new System.Windows.Forms.PaintEventHandler(this.FormConnect_Paint);
            ResumeLayout(false);
            PerformLayout();
        }

        private Label label1;
        private Label label2;
        private Label labelUsername;
        private Label labelPassword;
        private ComboBox comboBoxServer;
        private ComboBox comboBoxAuthentication;
        private Button buttonCancel;
        private Button buttonConnect;
        private ComboBox comboBoxUsername;
        private SecureTextBox textBoxPassword;

        #endregion
    }
}
