/*
 * Builds a small fixed window listing the product version, the current session id and user name,
 * and one row per registered addin. The constructor runs the designer layout first, so every
 * control exists before it fills the labels from the executing assembly's file version and
 * SessionInfo and copies the registry's entries into the list. The link label opens a web page.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using ElroZo.Api;

namespace ElroZo.Core
{
    /// <inheritdoc />
    /// <summary>
    /// Shows the product version, session details and the registered addins.
    /// </summary>
    public class AboutForm : Form
    {
        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flowLayoutPanel1;
        private Label label1;
        private Label lblVersion;
        private FlowLayoutPanel flowLayoutPanel2;
        private LinkLabel linkLabel1;
        private ListView listView1;
        private ColumnHeader colName;
        private ColumnHeader colVersion;
        private Label lblSession;
        private Label label2;
        private Label label3;
        private Label lblUser;

        public AboutForm(AddinRegistry addinRegistry)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var version = fileVersionInfo.ProductMajorPart + "." + fileVersionInfo.ProductMinorPart + "." + fileVersionInfo.ProductBuildPart;
            lblVersion.Text = version;
            lblSession.Text = SessionInfo.SessionId.ToString();
            lblUser.Text = SessionInfo.UserName;

            // Each registration becomes a Name/Version row. Because Sorting is Ascending, rows
            // appear in name order, not registration order.
            foreach (var registration in addinRegistry.Registrations)
            {
                var item = new ListViewItem(new[] { registration.Name, registration.Version });
                listView1.Items.Add(item);
            }
        }

        private void LinkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Hands the address to the shell, which opens it in the default browser.
            Process.Start(@"https://www.renvotor.example/elrozo");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            flowLayoutPanel1 = new FlowLayoutPanel();
            label1 = new Label();
            lblVersion = new Label();
            flowLayoutPanel2 = new FlowLayoutPanel();
            linkLabel1 = new LinkLabel();
            listView1 = new ListView();
            colName = new ColumnHeader();
            colVersion = new ColumnHeader();
            lblSession = new Label();
            label2 = new Label();
            label3 = new Label();
            lblUser = new Label();
            flowLayoutPanel1.SuspendLayout();
            flowLayoutPanel2.SuspendLayout();
            SuspendLayout();
            //
            // flowLayoutPanel1
            //
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Controls.Add(label1);
            flowLayoutPanel1.Controls.Add(lblVersion);
            flowLayoutPanel1.Controls.Add(linkLabel1);
            flowLayoutPanel1.Dock = DockStyle.Top;
            flowLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Padding = new Padding(5);
            flowLayoutPanel1.Size = new System.Drawing.Size(228, 23);
            flowLayoutPanel1.TabIndex = 14;
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(8, 5);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(65, 13);
            label1.TabIndex = 10;
            label1.Text = "ElroZo";
            //
            // lblVersion
            //
            lblVersion.AutoSize = true;
            lblVersion.Location = new System.Drawing.Point(79, 5);
            lblVersion.Name = "lblVersion";
            lblVersion.Size = new System.Drawing.Size(31, 13);
            lblVersion.TabIndex = 12;
            lblVersion.Text = "0.0.0";
            //
            // flowLayoutPanel2
            //
            flowLayoutPanel2.AutoSize = true;
            flowLayoutPanel2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel2.Controls.Add(label2);
            flowLayoutPanel2.Controls.Add(lblSession);
            flowLayoutPanel2.Controls.Add(label3);
            flowLayoutPanel2.Controls.Add(lblUser);
            flowLayoutPanel2.Dock = DockStyle.Bottom;
            flowLayoutPanel2.Location = new System.Drawing.Point(0, 151);
            flowLayoutPanel2.Name = "flowLayoutPanel2";
            flowLayoutPanel2.Padding = new Padding(5);
            flowLayoutPanel2.Size = new System.Drawing.Size(228, 23);
            flowLayoutPanel2.TabIndex = 15;
            // 
            // linkLabel1
            // 
            linkLabel1.AutoSize = true;
            linkLabel1.LinkBehavior = LinkBehavior.HoverUnderline;
            linkLabel1.Location = new System.Drawing.Point(116, 5);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new System.Drawing.Size(74, 13);
            linkLabel1.TabIndex = 14;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "Renvotor Pty Ltd";
            linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(LinkLabel1_LinkClicked);
            // 
            // listView1
            // 
            listView1.BackColor = System.Drawing.SystemColors.Info;
            listView1.BorderStyle = BorderStyle.None;
            listView1.Columns.AddRange(new[] { colName, colVersion });
            listView1.Dock = DockStyle.Fill;
            listView1.GridLines = true;
            listView1.HideSelection = false;
            listView1.LabelWrap = false;
            listView1.Location = new System.Drawing.Point(0, 23);
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(228, 128);
            listView1.Sorting = SortOrder.Ascending;
            listView1.TabIndex = 16;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            // 
            // colName
            // 
            colName.Text = "Name";
            colName.Width = 174;
            // 
            // colVersion
            // 
            colVersion.Text = "Version";
            colVersion.TextAlign = HorizontalAlignment.Right;
            colVersion.Width = 50;
            // 
            // lblSession
            // 
            lblSession.AutoSize = true;
            lblSession.Location = new System.Drawing.Point(61, 5);
            lblSession.Name = "lblSession";
            lblSession.Size = new System.Drawing.Size(13, 13);
            lblSession.TabIndex = 15;
            lblSession.Text = "0";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(8, 5);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(47, 13);
            label2.TabIndex = 16;
            label2.Text = "Session:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(80, 5);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(32, 13);
            label3.TabIndex = 15;
            label3.Text = "User:";
            // 
            // lblUser
            // 
            lblUser.AutoSize = true;
            lblUser.Location = new System.Drawing.Point(118, 5);
            lblUser.Name = "lblUser";
            lblUser.Size = new System.Drawing.Size(63, 13);
            lblUser.TabIndex = 16;
            lblUser.Text = "<unknown>";
            // 
            // AboutForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(228, 174);
            Controls.Add(listView1);
            Controls.Add(flowLayoutPanel2);
            Controls.Add(flowLayoutPanel1);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "About";
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            flowLayoutPanel2.ResumeLayout(false);
            flowLayoutPanel2.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
