/*
 * Shows each module's files in a tree with one branch for program files and one for configuration
 * files, and lets the user confirm the install. Holding Ctrl+Shift while the dialog is created
 * turns on master-user mode. In that mode the tree gets checkboxes, the workflows checkbox is
 * shown and the header names the builder and country. Load then tags every file node with its
 * module and file index, and Selected uses those tags to write the check states back into the
 * caller's selection arrays. btnOK_Click reads Selected, so the tree's check states are copied
 * into the arrays before the empty-selection test runs.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Installer.Dialogs
{
    public class ContentsDialog : Form
    {
        private readonly Modules.IModule[] m_Modules = new Modules.IModule[0];
        /// <summary>
        /// Jagged by module then file; a true entry marks that file as a program file, a false one
        /// as a configuration file.
        /// </summary>
        private readonly bool[][] m_Programs = new bool[0][];
        /// <summary>
        /// Holds the reference to the caller's array, so the writes made by Selected reach the
        /// caller.
        /// </summary>
        private readonly bool[][] m_Selected = new bool[0][];
        private readonly bool m_MasterUser;

        private System.ComponentModel.IContainer components = null;
        private TriStateTreeView lstModules;
        private Button btnCancel;
        private Button btnOK;
        private Label lblHeader;
        private CheckBox chkDisableWorkflows;

        internal bool[][] Selected
        {
            // In master mode it walks branch, folder and file levels and sets each file's flag to
            // true when its state image index is 1. Outside master mode the array comes back
            // exactly as it was passed in.
            get
            {
                if (m_MasterUser == true)
                {
                    foreach (TreeNode Child0 in lstModules.Nodes)
                    {
                        foreach (TreeNode Child1 in Child0.Nodes)
                        {
                            foreach (TreeNode Child2 in Child1.Nodes)
                            {
                                int[] Path = Child2.Tag as int[];
                                m_Selected[Path[0]][Path[1]] = 1 == Child2.StateImageIndex;
                            }
                        }
                    }
                }

                return m_Selected;
            }
        }

        internal bool DisableWorkflowsAndTasks
        {
            get
            {
                return chkDisableWorkflows.Checked;
            }
        }

        public ContentsDialog(string name, string userName, string countryName, string countryDisplayName, Modules.IModule[] modules, bool[][] programs, bool[][] selected, bool disableWorkflowsAndTasks)
        {
            // ModifierKeys is read here, so the keys must be held while the dialog is being
            // constructed, not when it is shown.
            m_MasterUser = (ModifierKeys == (Keys.Shift | Keys.Control));
            m_Modules = modules;
            m_Programs = programs;
            m_Selected = selected;

            InitializeComponent();
            // The designer text is "{0} - Contents", so a name of "Setup" gives "Setup -
            // Contents".
            Text = String.Format(Text, name);
            chkDisableWorkflows.Checked = disableWorkflowsAndTasks;
            if (m_MasterUser == true)
            {
                // The chained assignment sets all four properties to true.
                lstModules.CheckBoxes = chkDisableWorkflows.Enabled = chkDisableWorkflows.Visible = chkDisableWorkflows.TabStop = true;
                lblHeader.Text = String.Concat("Built by ", userName, " in ", countryDisplayName, " (", countryName, ")");
            }
            else
            {
                // The workflows checkbox stays hidden, so the tree is stretched down to its bottom
                // edge to fill the gap.
                lstModules.Height = chkDisableWorkflows.Bottom - lstModules.Top;
            }
        }

        private void ContentsDialog_Load(object sender, EventArgs e)
        {
            // The designed size becomes the minimum, so the form can grow but not shrink.
            MinimumSize = Size;

            // Program files are handled in the first pass, so their branch is added above the
            // configuration branch.
            Boolean[] BothPrograms = { true, false };
            foreach (bool Program in BothPrograms)
            {
                TreeNode tnPrograms = null;
                // Branch and folder nodes are created only when a matching file turns up, so empty
                // branches and folders never appear.
                for (int iModule = 0; iModule < m_Selected.Length; iModule++)
                {
                    Modules.IModule Module = m_Modules[iModule];
                    if (0 < Module.Count)
                    {
                        TreeNode tnFolder = null;
                        string[][] Description = Module.Description;
                        // Each module's file count is the length of its filename row, and its
                        // folder name is the first entry of the folder row.
                        for (int iFile = 0; iFile < Description[Modules.Module.eDescription.filename].Length; iFile++)
                        {
                            if (Program == m_Programs[iModule][iFile])
                            {
                                if (tnFolder == null)
                                {
                                    if (tnPrograms == null)
                                    {
                                        tnPrograms = lstModules.Nodes.Add(Program ? "Programs files" : "Configuration files");
                                    }

                                    tnFolder = tnPrograms.Nodes.Add(Description[Modules.Module.eDescription.folder][0]);
                                }

                                string Priority = String.Empty;
                                TreeNode Filename = tnFolder.Nodes.Add(String.Concat(Description[Modules.Module.eDescription.filename][iFile], Priority));
                                if (m_MasterUser == true)
                                {
                                    // This index pair is what the Selected getter reads back.
                                    Filename.Tag = new int[] { iModule, iFile };
                                    lstModules.Check(Filename, m_Selected[iModule][iFile] ? TriStateTreeView.State.Checked : TriStateTreeView.State.Unchecked);
                                }
                            }
                        }

                        if (tnFolder != null)
                            tnFolder.Expand();
                    }

                    if (tnPrograms != null)
                        tnPrograms.Expand();
                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Stops on an empty module list, and a master user who has unchecked every file.
            if (Selected.Length == 0 || (m_MasterUser && !Selected.Any(files => files.Contains(true))))
            {
                MessageBox.Show("Please select what you want to install.", Text);
                return;
            }

            // Setting DialogResult closes the modal form; the early return above keeps it open.
            DialogResult = DialogResult.OK;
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
            this.btnCancel = new Button();
            this.btnOK = new Button();
            this.lblHeader = new Label();
            this.chkDisableWorkflows = new CheckBox();
            this.lstModules = new TriStateTreeView();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(483, 352);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.TabStop = false;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.Location = new System.Drawing.Point(382, 352);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(90, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "&Install";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            // 
            // lblHeader
            // 
            this.lblHeader.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblHeader.AutoSize = true;
            this.lblHeader.Location = new System.Drawing.Point(15, 357);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new System.Drawing.Size(0, 13);
            this.lblHeader.TabIndex = 2;
            // 
            // chkDisableWorkflows
            // 
            this.chkDisableWorkflows.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.chkDisableWorkflows.AutoSize = true;
            this.chkDisableWorkflows.Enabled = false;
            this.chkDisableWorkflows.Location = new System.Drawing.Point(12, 323);
            this.chkDisableWorkflows.Name = "chkDisableWorkflows";
            this.chkDisableWorkflows.Size = new System.Drawing.Size(172, 17);
            this.chkDisableWorkflows.TabIndex = 1;
            this.chkDisableWorkflows.TabStop = false;
            this.chkDisableWorkflows.Text = "Deactivate installed workflows and tasks";
            this.chkDisableWorkflows.UseVisualStyleBackColor = true;
            this.chkDisableWorkflows.Visible = false;
            // 
            // lstModules
            // 
            this.lstModules.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstModules.FullRowSelect = true;
            this.lstModules.Location = new System.Drawing.Point(12, 12);
            this.lstModules.Name = "lstModules";
            this.lstModules.Size = new System.Drawing.Size(560, 305);
            this.lstModules.TabIndex = 0;
            // 
            // ContentsDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(584, 387);
            this.Controls.Add(this.chkDisableWorkflows);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lstModules);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ContentsDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "{0} - Contents";
            this.Load += new EventHandler(this.ContentsDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
