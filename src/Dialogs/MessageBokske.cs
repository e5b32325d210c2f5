/*
 * A fixed-size modal message window with an OK button and a second button that opens a link given
 * by the caller. Show builds the form, shows it modally and disposes it once it closes.
 */
using System;
using System.Windows.Forms;

namespace Installer.Dialogs
{
    public class MessageBokske : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button btnOK;
        private Button btnLink;
        private Label txtMessage;

        public static void Show(Control parent, string message, string linkLabel, string link, string caption)
        {
            using (var form = new MessageBokske(message, linkLabel, link, caption))
            {
                form.ShowDialog();
            }
        }

        public MessageBokske(string message, string linkLabel, string link, string caption)
        {
            InitializeComponent();
            Text = caption;
            txtMessage.Text = message;
            btnLink.Text = linkLabel;
            // The link is kept in Tag until the button is clicked.
            btnLink.Tag = link;
        }

        private void btnLink_Click(object sender, EventArgs e)
        {
            // Process.Start with a plain string hands it to the shell, which opens the link with
            // its associated program.
            System.Diagnostics.Process.Start(btnLink.Tag as string);
        }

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
            this.btnOK = new Button();
            this.btnLink = new Button();
            this.txtMessage = new Label();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.Cancel;
            this.btnOK.Location = new System.Drawing.Point(414, 78);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.TabStop = false;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnLink
            // 
            this.btnLink.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnLink.Location = new System.Drawing.Point(250, 78);
            this.btnLink.Name = "btnLink";
            this.btnLink.Size = new System.Drawing.Size(150, 23);
            this.btnLink.TabIndex = 2;
            this.btnLink.TabStop = false;
            this.btnLink.Text = "Download 3.3 Installer";
            this.btnLink.UseVisualStyleBackColor = true;
            this.btnLink.Click += new EventHandler(this.btnLink_Click);
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtMessage.BackColor = System.Drawing.Color.White;
            this.txtMessage.Location = new System.Drawing.Point(-1, -1);
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.Size = new System.Drawing.Size(506, 70);
            this.txtMessage.TabIndex = 1;
            this.txtMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MessageBokske
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(504, 111);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.btnLink);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageBokske";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "DorreNia Installer";
            this.ResumeLayout(false);
        }
    }
}
