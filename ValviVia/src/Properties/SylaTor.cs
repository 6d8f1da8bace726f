namespace ValviVia.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        public Settings()
        {
        }

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}

namespace ValviVia
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Diagnostics;

    public class MainForm : Form
    {
        private Controller controller;
        private string userName;
        private string schemaOwnerName;
        private string schemaOwnerPassword;
        private string dataSource;
        private string queueFile;

        public MainForm()
        {
            InitializeComponent();
            controller = new Controller();
        }

        /// <summary>
        /// Windows sometimes decides to pass too many command line args
        /// replaced with various flavors of backward or forward slashes.
        /// In particular, if paths end with a slash then Windows adds
        /// a double quote and sometimes even backslashes. So is this
        /// function to clean things up and return the right number of
        /// actual command line args.
        /// </summary>
        /// <param name="_args"></param>
        /// <returns></returns>
        private Collection<string> CleanUpCommandLineArgs(string[] _args)
        {
            Collection<string> cleanedArgs = new Collection<string>();
            for (int i = 0; i < _args.Length; i++)
            {
                if (_args[i].Contains("\""))
                {
                    int pos = _args[i].IndexOf('"');
                    if (pos > 0)
                    {
                        cleanedArgs.Add(_args[i].Substring(0, pos) + @"\");
                        if (pos < (_args[i].Length - 1))
                        {
                            string remainingArgs = _args[i].Substring(pos);
                            string[] moreArgs = remainingArgs.Split((char[])null);
                            Collection<string> recursedArgs = CleanUpCommandLineArgs(moreArgs);
                            foreach (string s in recursedArgs)
                            {
                                cleanedArgs.Add(s);
                            }
                        }
                    }
                }
                else
                {
                    cleanedArgs.Add(_args[i]);
                }
            }
            return cleanedArgs;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            string cmdLinePassedQueueFilePath = "";

            string[] arguments = System.Environment.GetCommandLineArgs();
            Collection<string> args = CleanUpCommandLineArgs(arguments);
            if (args.Count > 1)
            {
                this.userName = args[1];
            }
            if (args.Count > 2)
            {
                this.schemaOwnerName = args[2];
            }
            if (args.Count > 3)
            {
                this.schemaOwnerPassword = args[3];
            }
            if (args.Count > 4)
            {
                this.dataSource = args[4];
            }
            if (userName == null || userName.Length < 1 ||
                schemaOwnerName == null || schemaOwnerName.Length < 1 ||
                schemaOwnerPassword == null || schemaOwnerPassword.Length < 1 ||
                dataSource == null || dataSource.Length < 1)
            {
                // Ooops, something is wrong.
                string extraInfo = "\n\nArguments were\n";
                for (int i = 0; i < arguments.Length; i++)
                {
                    extraInfo = extraInfo + "Arg[" + i + "] = '" + arguments[i] + "'\n";
                }
                MessageBox.Show("Argument error in command line - there were " + arguments.Length +
                    " arguments. There should be 5 or 6." + extraInfo, "SylaTor error");
                Application.Exit();
                return;
            }

            // Now decrypt the passed in encrypted arguments
            // so that they can be used for things like database
            // connections.
            this.userName = Controller.Decrypt(this.userName);
            this.schemaOwnerName = Controller.Decrypt(this.schemaOwnerName);
            this.schemaOwnerPassword = Controller.Decrypt(this.schemaOwnerPassword);

            if (args.Count > 5)
            {
                cmdLinePassedQueueFilePath = args[5];
            }
            string localDataPath = "";
            if (cmdLinePassedQueueFilePath != null)
            {
                if (cmdLinePassedQueueFilePath.EndsWith("\""))
                {
                    cmdLinePassedQueueFilePath = cmdLinePassedQueueFilePath.Substring(0,
                        cmdLinePassedQueueFilePath.Length - 1);
                }

                // Remove any leading or trailing white space and
                // make sure there is a trailing backslash.
                localDataPath = cmdLinePassedQueueFilePath.Trim();
                if (localDataPath.Length > 0 && !localDataPath.EndsWith("\\"))
                {
                    localDataPath = localDataPath + "\\";
                }
            }

            if (localDataPath.Length < 1)
            {
                // The queue file name is locked to the user's 
                // Application Data directory. But the Application Data
                // directory is week async and sometimes reported in different
                // ways, so just use the Application Data provided by .NET.
                localDataPath = Application.LocalUserAppDataPath + "\\";
            }

            // Before going any further, protect against multiple
            // runs of the process manager for the same user.
            string programNameWithUserName = "SylaTor running for " + this.userName;
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName asmName = asm.GetName();
            Process[] processes = Process.GetProcessesByName(asmName.Name);
            foreach (Process p in processes)
            {
                if (p.MainWindowTitle.Equals(programNameWithUserName))
                {
                    // Quiet, shut down happy.
                    Console.WriteLine("This program is a singleton application and " +
                        "one copy of it is already running. This copy will shutdown now.");
                    this.Close();
                    return;
                }
            }

            this.Text = programNameWithUserName;
            this.Show();

            this.queueFile = localDataPath + this.userName + "AsynchQueue.txt";
            // At this time we have a valid set of arguments
            // start the controller.
            this.controller.Startup(this.userName,
                this.schemaOwnerName, this.schemaOwnerPassword, this.dataSource,
                this.queueFile);
        }

        /// <summary>
        /// User is not going to be able to maximize or restore this form.
        /// This program is written so that it can run multiple tasks
        /// concurrently and therefore stays minimized in the background.
        /// </summary>
        /// <param name="message"></param>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x0112)
            {
                const int SC_MAXIMIZE = 0xF030;
                const int SC_RESTORE = 0xF120;
                if (message.WParam == new IntPtr(SC_MAXIMIZE)
                    || message.WParam == new IntPtr(SC_RESTORE))
                {
                    return;
                }
            }
            base.WndProc(ref message);
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.SuspendLayout(); 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(471, 55);
            this.ControlBox = false;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SylaTor";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }

        #endregion

        #region private variables

        private System.ComponentModel.IContainer components;

        #endregion

    }
}
