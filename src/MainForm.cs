/*
 * Runs the installer window and the install itself. The constructor takes each module's default
 * selection, and the Contents dialog can replace that selection and the workflow flag. Install
 * passes both to every module in turn and writes a settings record in the common application data
 * folder as it goes: a leading 0, then each module's TypeId followed by whatever that module
 * writes, then an empty Guid. The post-installers it collects run one after another, and only
 * after the record is closed. A silent run never shows the window, because SetVisibleCore queues
 * Install and Close on the message loop instead. The outcome is reported through
 * Environment.ExitCode as 0 or 1, and a silent failure's message goes to Error.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Installer.Common;
using Installer.Common.Exceptions;
using Installer.Dialogs;
using Installer.Modules;

namespace Installer
{
    /// <summary>
    /// The main window: shows the package, lets the user choose its contents and installs it. When
    /// silent it is never shown and installs the default selection as soon as it runs.
    /// </summary>
    public class MainForm : Form
    {
        private readonly bool m_Silent;
        private readonly string m_Caption;
        private readonly string m_ApplicationName;
        private readonly IModule[] m_Modules;
        /// <summary>
        /// Holds one flag array per module, index-aligned with m_Modules. It starts as each
        /// module's default and is replaced whole when the Contents dialog returns OK.
        /// </summary>
        private bool[][] m_Selected;
        /// <summary>
        /// Stays false until the Contents dialog sets it, and is passed unchanged to every module's
        /// Install.
        /// </summary>
        private bool m_DisableWorkflowsAndTasks;

        private System.ComponentModel.IContainer components = null;
        private Panel pnlLogo;
        private PictureBox picLogo;
        private Label lblWelcome;
        private Label lblExtra;
        private ListBox lstModules;
        private TextBox txtEula;
        private CheckBox chkAccept;
        private Label lblHelp;
        private Button btnContents;
        private Button btnInstall;
        private Button btnClose;

        public MainForm(bool fromDisk, bool silent, string productName, string applicationName, string version, string welcome, string extra, string help, bool includeDemoFiles, IModule[] modules)
        {
            m_Silent = silent;
            // The same caption as Program's error message.
            m_Caption = productName + "  " + applicationName;
            m_ApplicationName = applicationName;
            m_Modules = modules;
            // includeDemoFiles only shapes this starting selection; the Contents dialog is given
            // Selection(false) as its default instead.
            m_Selected = modules.Select(module => module.Selection(includeDemoFiles)).ToArray();

            InitializeComponent();
            // For example, caption "P  App" with version "2.0" gives "P  App  2.0"; a null or
            // empty version leaves just the caption.
            Text = String.IsNullOrEmpty(version) ? m_Caption : m_Caption + "  " + version;
            lblWelcome.Text = welcome;
            lblExtra.Text = extra;
            lblHelp.Text = help;
            txtEula.Text = Properties.Resources.Eula;
            // Shows one line per module. eDescription.folder is 0, so this reads
            // Description[0][0], the module's one-line summary.
            lstModules.Items.AddRange(modules.Select(module => module.Description[Module.eDescription.folder][0]).ToArray());
        }

        protected override void SetVisibleCore(bool value)
        {
            // The IsHandleCreated test makes this branch run only on the first show; later calls,
            // including hiding, pass straight through to the base.
            if (m_Silent && value && !IsHandleCreated)
            {
                // The window stays hidden; the install runs once Application.Run starts the
                // message loop, and closing the form ends it.
                CreateHandle();
                // BeginInvoke needs the handle created just above. The delegate runs once
                // Application.Run is pumping messages, and Close then ends that loop.
                BeginInvoke(new MethodInvoker(delegate
                {
                    Install();
                    Close();
                }));
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Installs module i from the payload folder root\i, recording what each module installed
        /// in the common application data folder, then runs the post-installers in order.
        /// </summary>
        private bool Install()
        {
            try
            {
                List<string> warnings = new List<string>();
                List<Tuple<string, string>> postInstallers = new List<Tuple<string, string>>();
                string root = AppDomain.CurrentDomain.BaseDirectory;
                // The file name is fixed per application and opened with FileMode.Create, so each
                // install replaces the previous record.
                string record = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorreNia"), m_ApplicationName + ".Settings");
                Utilities.CreateDirectory(Path.GetDirectoryName(record));
                using (TextSerializer writer = new TextSerializer(new FileStream(record, FileMode.Create, FileAccess.Write)))
                {
                    // The record starts with 0 and ends with an empty Guid;
                    // KofaxModuleTests.Record builds exactly this frame around the expected
                    // values.
                    writer.Write(0);
                    for (int i = 0; i < m_Modules.Length; ++i)
                    {
                        string[] moduleWarnings;
                        Tuple<string, string>[] modulePostInstallers;
                        // Each module's output is preceded by its TypeId, so two modules give 0,
                        // id0, module 0's values, id1, module 1's values, Guid.Empty.
                        writer.Write(m_Modules[i].TypeId);
                        // Module i reads its payload from the subfolder named by its index, so the
                        // third module reads from root\2. The tests place payload under "0" and
                        // "1".
                        m_Modules[i].Install(m_Silent, Path.Combine(root, i.ToString()), Utilities.ExpressBin(), Utilities.ExpressDb(), Utilities.CaptureBin(), Utilities.TotalAgilityBin(), writer, m_Selected[i], m_DisableWorkflowsAndTasks, out moduleWarnings, out modulePostInstallers);
                        warnings.AddRange(moduleWarnings);
                        postInstallers.AddRange(modulePostInstallers);
                    }
                    // default(Guid) is Guid.Empty, the terminator that follows the last module.
                    writer.Write(default(Guid));
                }

                // Post-installers run only after every module has returned and the record file is
                // closed. Each one is waited for before the next starts.
                foreach (Tuple<string, string> postInstaller in postInstallers)
                {
                    // "exe|arguments", or the arguments in Item2.
                    string[] command = postInstaller.Item1.Split(new char[] { '|' }, 2);
                    // The string is split at most once: "setup.exe|/q|x" gives "setup.exe" with
                    // arguments "/q|x". With no '|', the whole of Item1 is the program and Item2
                    // holds its arguments.
                    using (Process process = Process.Start(command[0], 1 < command.Length ? command[1] : postInstaller.Item2))
                        process.WaitForExit();
                }

                Environment.ExitCode = 0;
                // The success box shows the caption line and then every warning, separated by
                // blank lines; a silent run shows nothing.
                if (!m_Silent)
                    MessageBox.Show(this, String.Join(Environment.NewLine + Environment.NewLine, new string[] { m_Caption + " has been installed." }.Concat(warnings)), Text);
                return true;
            }
            catch (Exception exception)
            {
                // Any exception, whether from a module or a post-installer, ends the install with
                // exit code 1; modules that already ran are not undone here.
                Environment.ExitCode = 1;
                ExceptionWithHyperLink linked = exception as ExceptionWithHyperLink;
                // Silent mode writes only the message to Error.txt in the current directory.
                // Interactive mode shows it, and passes the link label and link to
                // MessageBokske.Show when the exception carries them.
                if (m_Silent)
                    File.WriteAllText(@".\Error.txt", exception.Message);
                else if (null != linked)
                    MessageBokske.Show(this, linked.Message, linked.LinkLabel, linked.Link, m_Caption);
                else
                    MessageBox.Show(this, exception.Message, m_Caption);
                return false;
            }
        }

        private void chkAccept_CheckedChanged(object sender, EventArgs e)
        {
            // The Install button starts disabled and follows this checkbox, so installing needs
            // the license accepted.
            btnInstall.Enabled = chkAccept.Checked;
        }

        private void btnContents_Click(object sender, EventArgs e)
        {
            RegionInfo region = RegionInfo.CurrentRegion;
            // The dialog gets both the default selection, Selection(false) without demo files, and
            // the current selection.
            using (ContentsDialog dialog = new ContentsDialog(Text, Utilities.UserName, region.Name, region.DisplayName, m_Modules, m_Modules.Select(module => module.Selection(false)).ToArray(), m_Selected, m_DisableWorkflowsAndTasks))
            {
                if (DialogResult.OK == dialog.ShowDialog(this))
                {
                    // Only OK replaces the selection and the flag; any other result keeps the
                    // previous ones.
                    m_Selected = dialog.Selected;
                    m_DisableWorkflowsAndTasks = dialog.DisableWorkflowsAndTasks;
                }
            }
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            // After a failure the window stays open, so the user can change the selection and try
            // again.
            if (Install())
                Close();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CancelButton makes Escape close the window, and AcceptButton points Enter at Install,
        /// which starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlLogo = new Panel();
            this.picLogo = new PictureBox();
            this.lblWelcome = new Label();
            this.lblExtra = new Label();
            this.lstModules = new ListBox();
            this.txtEula = new TextBox();
            this.chkAccept = new CheckBox();
            this.lblHelp = new Label();
            this.btnContents = new Button();
            this.btnInstall = new Button();
            this.btnClose = new Button();
            this.pnlLogo.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlLogo
            // 
            this.pnlLogo.BackgroundImage = Properties.Resources.LogoBackground;
            this.pnlLogo.Controls.Add(this.picLogo);
            this.pnlLogo.Dock = DockStyle.Top;
            this.pnlLogo.Name = "pnlLogo";
            this.pnlLogo.Size = new System.Drawing.Size(600, 60);
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.Transparent;
            this.picLogo.Image = Properties.Resources.Logo;
            this.picLogo.Location = new System.Drawing.Point(0, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(120, 60);
            this.picLogo.TabStop = false;
            // 
            // lblWelcome
            // 
            this.lblWelcome.Location = new System.Drawing.Point(12, 72);
            this.lblWelcome.Name = "lblWelcome";
            this.lblWelcome.Size = new System.Drawing.Size(576, 30);
            // 
            // lblExtra
            // 
            this.lblExtra.Location = new System.Drawing.Point(12, 104);
            this.lblExtra.Name = "lblExtra";
            this.lblExtra.Size = new System.Drawing.Size(576, 30);
            // 
            // lstModules
            // 
            this.lstModules.Location = new System.Drawing.Point(12, 140);
            this.lstModules.Name = "lstModules";
            this.lstModules.Size = new System.Drawing.Size(576, 95);
            this.lstModules.TabIndex = 0;
            // 
            // txtEula
            // 
            this.txtEula.Location = new System.Drawing.Point(12, 243);
            this.txtEula.Multiline = true;
            this.txtEula.Name = "txtEula";
            this.txtEula.ReadOnly = true;
            this.txtEula.ScrollBars = ScrollBars.Vertical;
            this.txtEula.Size = new System.Drawing.Size(576, 110);
            this.txtEula.TabIndex = 1;
            // 
            // chkAccept
            // 
            this.chkAccept.AutoSize = true;
            this.chkAccept.Location = new System.Drawing.Point(12, 360);
            this.chkAccept.Name = "chkAccept";
            this.chkAccept.TabIndex = 2;
            this.chkAccept.Text = "I &accept the license agreement";
            this.chkAccept.UseVisualStyleBackColor = true;
            this.chkAccept.CheckedChanged += new EventHandler(this.chkAccept_CheckedChanged);
            // 
            // lblHelp
            // 
            this.lblHelp.Location = new System.Drawing.Point(12, 386);
            this.lblHelp.Name = "lblHelp";
            this.lblHelp.Size = new System.Drawing.Size(576, 30);
            // 
            // btnContents
            // 
            this.btnContents.Location = new System.Drawing.Point(12, 425);
            this.btnContents.Name = "btnContents";
            this.btnContents.Size = new System.Drawing.Size(90, 23);
            this.btnContents.TabIndex = 3;
            this.btnContents.Text = "&Contents...";
            this.btnContents.UseVisualStyleBackColor = true;
            this.btnContents.Click += new EventHandler(this.btnContents_Click);
            // 
            // btnInstall
            // 
            this.btnInstall.Enabled = false;
            this.btnInstall.Location = new System.Drawing.Point(397, 425);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(90, 23);
            this.btnInstall.TabIndex = 4;
            this.btnInstall.Text = "&Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new EventHandler(this.btnInstall_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(498, 425);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(90, 23);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // MainForm
            // 
            this.AcceptButton = this.btnInstall;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(600, 460);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.btnContents);
            this.Controls.Add(this.lblHelp);
            this.Controls.Add(this.chkAccept);
            this.Controls.Add(this.txtEula);
            this.Controls.Add(this.lstModules);
            this.Controls.Add(this.lblExtra);
            this.Controls.Add(this.lblWelcome);
            this.Controls.Add(this.pnlLogo);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.pnlLogo.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
