/*
 * The main window of the card tool. On start it connects to or waits for a reader agent and binds
 * the card. It then runs typed commands and editor scripts one at a time on a background thread.
 * Run threads reach the window only through UI_Access, which marshals onto the UI thread with
 * Invoke, except for key waits, which block the run thread on an AutoResetEvent that OnKeyDown
 * sets. The editor's text also feeds the Convert menu's converters, and the command history,
 * recent files and install defaults persist in the application settings.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FileAnalysis.Properties;
using FileConvert;
using MyUtil;
using NSCommunication;
using PCSCLib;
using TransPortMethod;

namespace FileAnalysis
{
    /// <summary>
    /// The main window: a command box, a script editor, the output and the error list. Commands
    /// and scripts run on their own threads through ApduHelper, which calls back through
    /// UI_Access.
    /// </summary>
    class FormMain : Form
    {
        private const string TXT_TITLE = "Smart Card Tool";
        /// <summary>
        /// Non-public members are included, so AccessMember can reach the window's private fields
        /// and methods by name.
        /// </summary>
        private const BindingFlags MEMBER_FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public Communication m_communication;
        // 4 after a failing script line
        public volatile int Thread_Status;
        /// <summary>
        /// One dialog is kept for the window's life, so its install parameters carry over from one
        /// conversion to the next.
        /// </summary>
        public FormCapInstall m_formCapInstall;
        public ToolStripMenuItem tsmi_AutoCal;
        public ToolStripProgressBar tspb_Progress;

        private ApduHelper m_apduHelper;
        private MySocket m_socket;
        private ApduLog m_apduLog;
        private string m_scriptPath;
        /// <summary>
        /// The latest run thread; OnKeyDown checks whether it is alive and uses its name to allow
        /// F10 debugging only for scripts.
        /// </summary>
        private Thread m_runThread;
        // The key a run thread waits for: 12 P, 13 F10, F5 or Esc, 0 none
        private volatile int m_waitType;
        /// <summary>
        /// The UI thread writes this before setting m_keyEvent, and the run thread reads it after
        /// its wait ends.
        /// </summary>
        private volatile Keys m_keyPressed;
        private AutoResetEvent m_keyEvent = new AutoResetEvent(false);

        private ComboBox m_cbCommand;
        private Button m_btnSend;
        private TextBox m_tbEditor;
        private TextBox m_tbOutput;
        private TextBox m_tbErrors;
        private ToolStripStatusLabel m_tsslStatus;
        private ToolStripMenuItem m_tsmiRunScript;
        private ToolStripMenuItem m_tsmiRecent;

        /// <summary>
        /// BuildWindow comes first because StartLink and BindReader write the status label.
        /// StartLink comes last because it uses the socket, the communication object and
        /// m_apduHelper.
        /// </summary>
        public FormMain(string[] args)
        {
            BuildWindow();
            m_communication = new Communication();
            m_socket = new MySocket();
            m_apduLog = new ApduLog(ApduHelper.PATH_LOG);
            m_formCapInstall = new FormCapInstall();
            Cooperation.CooperationManager.initCooperation();
            m_apduHelper = new ApduHelper(this);
            StartLink(args);
        }

        private void BuildWindow()
        {
            Text = TXT_TITLE;
            Width = 1000;
            Height = 700;
            KeyPreview = true;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            m_tsmiRunScript = new ToolStripMenuItem("&Run Script", null, (s, e) => RunScript());
            m_tsmiRecent = new ToolStripMenuItem("Re&cent");
            // The Recent menu is rebuilt each time it opens, so it always shows the current
            // settings list.
            m_tsmiRecent.DropDownOpening += (s, e) => ListRecent();
            file.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("&Open...", null, (s, e) => OpenFileDialog()),
                new ToolStripMenuItem("&Save...", null, (s, e) => SaveFileDialog()),
                m_tsmiRecent,
                m_tsmiRunScript,
                new ToolStripMenuItem("Re&port", null, (s, e) => AppendOutput(m_apduLog.GetReportFileText(null))),
                new ToolStripMenuItem("E&xit", null, (s, e) => Close()) });

            ToolStripMenuItem options = new ToolStripMenuItem("&Options");
            tsmi_AutoCal = new ToolStripMenuItem("Auto Calculate") { Checked = true, CheckOnClick = true };
            ToolStripTextBox repeat = new ToolStripTextBox() { Text = "1" };
            // Parses the repeat count: "3" sets 3; text that isn't a number, or an empty box, sets
            // 1.
            repeat.TextChanged += (s, e) => { int n; m_apduHelper.RunRepeat = int.TryParse(repeat.Text, out n) ? n : 1; };
            options.DropDownItems.AddRange(new ToolStripItem[] {
                tsmi_AutoCal,
                Option("Ignore Error", false, v => m_apduHelper.IGNORE_ERROR = v),
                Option("Fixed Protocol", true, v => m_apduHelper.FIXED_PROTOCOL = v),
                Option("Forbid INS 00", true, v => m_apduHelper.ForbitJcopAcitve = v),
                Option("Batch Cards", false, v => m_apduHelper.BATGEN_CARD = v),
                new ToolStripLabel("Repeat count:"),
                repeat });

            ToolStripMenuItem convert = new ToolStripMenuItem("&Convert");
            convert.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("Simulator Log to Script", null, (s, e) => ConvertText("Simulator Log to Script", () => JC_Convert.Jcop_To_APDU(m_tbEditor.Text))),
                new ToolStripMenuItem("Load Script to Data", null, (s, e) => ConvertText("Load Script to Data", () => JC_Convert.APDU_To_Data(m_tbEditor.Lines))),
                new ToolStripMenuItem("Data to TLV", null, (s, e) => ConvertText("Data to TLV", () => JC_Convert.Data_To_TlvLike(m_tbEditor.Text))),
                new ToolStripMenuItem("CAP to Components", null, (s, e) => ConvertText("CAP to Components", () => JC_Convert.Cap_To_Analysis(m_tbEditor.Text))),
                new ToolStripMenuItem("Components to IJC", null, (s, e) => ConvertText("Components to IJC", ComponentsToIjc)),
                new ToolStripMenuItem("IJC to GP Script...", null, (s, e) => IjcToGpScript()),
                new ToolStripMenuItem("Components to Installer Script", null, (s, e) => ConvertText("Components to Installer Script", () => JC_Convert.Cap_To_Scripts_INSTALLER(m_tbEditor.Lines))),
                new ToolStripMenuItem("Export File to Analysis", null, (s, e) => ConvertText("Export File to Analysis", () => JC_Convert.Export_To_Analysis(m_tbEditor.Text))),
                new ToolStripMenuItem("Bytecode to Analysis", null, (s, e) => ConvertText("Bytecode to Analysis", () => JC_Convert.ByteCode_Analysis(m_tbEditor.Text))) });
            menu.Items.AddRange(new ToolStripItem[] { file, options, convert });

            m_cbCommand = new ComboBox() { Dock = DockStyle.Fill };
            foreach (string command in Settings.Default.List_Apdu)
            {
                m_cbCommand.Items.Add(command);
            }
            // SuppressKeyPress keeps Enter from reaching the combo box once the command has been
            // sent.
            m_cbCommand.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Send(); } };
            m_btnSend = new Button() { Text = "Send", Dock = DockStyle.Right };
            m_btnSend.Click += (s, e) => Send();
            Panel commandPanel = new Panel() { Dock = DockStyle.Top, Height = 26 };
            // The fill control is added before the right-docked button, so the button takes its
            // width first and the combo box fills what is left.
            commandPanel.Controls.Add(m_cbCommand);
            commandPanel.Controls.Add(m_btnSend);

            m_tbEditor = NewTextBox(false);
            m_tbOutput = NewTextBox(true);
            m_tbErrors = NewTextBox(true);
            m_tbErrors.Dock = DockStyle.Bottom;
            m_tbErrors.Height = 100;
            SplitContainer split = new SplitContainer() { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(m_tbEditor);
            split.Panel2.Controls.Add(m_tbOutput);

            StatusStrip status = new StatusStrip();
            m_tsslStatus = new ToolStripStatusLabel() { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            tspb_Progress = new ToolStripProgressBar() { Step = 1 };
            status.Items.AddRange(new ToolStripItem[] { m_tsslStatus, tspb_Progress });

            // Add order sets the docking order: the status strip, menu, command panel and error
            // list claim their edges first, and the split container fills the rest.
            Controls.Add(split);
            Controls.Add(m_tbErrors);
            Controls.Add(commandPanel);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;
        }

        /// <summary>
        /// Builds a check item whose every change of state is passed to apply.
        /// </summary>
        private static ToolStripMenuItem Option(string text, bool isChecked, Action<bool> apply)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text) { Checked = isChecked, CheckOnClick = true };
            item.CheckedChanged += (s, e) => apply(item.Checked);
            return item;
        }

        private static TextBox NewTextBox(bool isReadOnly)
        {
            return new TextBox()
            {
                Multiline = true,
                ReadOnly = isReadOnly,
                ScrollBars = ScrollBars.Both,
                WordWrap = false,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9)
            };
        }

        /// <summary>
        /// The first argument says where the reader agent is: HOST:PORT connects to it, a bare
        /// PORT waits on the loopback address for one agent. The card is then bound in auto mode.
        /// </summary>
        private void StartLink(string[] args)
        {
            // Without an argument no link is made, and the window still opens for editing and
            // converting.
            if (args.Length == 0)
            {
                UI_Access(5, "No reader agent given (HOST:PORT or PORT)");
                return;
            }
            m_communication.InitCommunication(m_socket.SocketMethodInvoke);
            string[] parts = args[0].Split(':');
            if (parts.Length > 1)
            {
                // The first IPv4 address of the host is taken.
                IPAddress address = Array.Find(Dns.GetHostAddresses(parts[0]), a => a.AddressFamily == AddressFamily.InterNetwork);
                if (m_socket.Connect(new IPEndPoint(address, int.Parse(parts[1]))) != 0)
                {
                    UI_Access(5, "Can't connect to the reader agent at " + args[0]);
                    return;
                }
                BindReader();
            }
            else
            {
                if (m_socket.StartServer(new IPEndPoint(IPAddress.Loopback, int.Parse(parts[0]))) != 0)
                {
                    UI_Access(5, "Can't listen on port " + parts[0]);
                    return;
                }
                UI_Access(5, "Waiting for the reader agent on port " + parts[0]);
                // Accepting blocks, so it runs off the UI thread. The thread is a background
                // thread so it does not keep the process alive, and its UI_Access calls reach the
                // window through Invoke.
                Thread accept = new Thread(() =>
                {
                    try
                    {
                        if (m_socket.ServerAcceptTCPSocket() == 0)
                        {
                            UI_Access(5, "Reader agent at " + m_socket.GetClientIP());
                            BindReader();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed accept only goes to the console; the window keeps running
                        // without a reader.
                        Console.WriteLine("StartLink: " + e.Message);
                    }
                });
                accept.IsBackground = true;
                accept.Start();
            }
        }

        /// <summary>
        /// Called on the UI thread after a connect, or on the accept thread after an agent arrives.
        /// Return code 0 shows the reader name; any other code shows its text from GetScardErrMsg.
        /// </summary>
        private void BindReader()
        {
            int ret = m_apduHelper.BindCard(null, true, null);
            UI_Access(5, (ret == 0) ? m_apduHelper.ReaderName : SmartCard_Externd.GetScardErrMsg(ret));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The log is stopped before the socket closes.
            m_apduLog.StopLogFile(ApduLog.STOP_LEVEL_3);
            m_socket.CloseSocket();
            base.OnFormClosed(e);
        }

        private void Send()
        {
            string command = m_cbCommand.Text.Trim();
            // The Enter handler bypasses the button, so the button's Enabled state is checked here
            // to keep a second run from starting while one is going.
            if ((command == "") || !m_btnSend.Enabled)
            {
                return;
            }
            // The command is removed and then inserted at the front, so it appears once. History
            // [B, A] after sending A becomes [A, B].
            Settings.Default.List_Apdu.Remove(command);
            Settings.Default.List_Apdu.Insert(0, command);
            Settings.Default.SaveAll();
            m_cbCommand.Items.Remove(command);
            m_cbCommand.Items.Insert(0, command);
            m_cbCommand.Text = command;
            // The command's own thread re-enables the controls with UI_Access(1) after
            // RunBatCommand1 returns.
            StartRun("runcommand", p => { m_apduHelper.RunBatCommand1(p); UI_Access(1); }, command);
        }

        private void RunScript()
        {
            // Reset so a failure in an earlier run does not mark this one as failed. UI_Do case 3
            // also comes here to rerun a script.
            Thread_Status = 0;
            m_apduHelper.InNotation = false;
            // ApduLog and RunScripts split the path at backslashes.
            string path = (m_scriptPath == null) ? "untitled" : Path.GetFullPath(m_scriptPath).Replace('/', '\\');
            // Lines gives a new array taken on the UI thread, so edits made during the run don't
            // change the running script.
            StartRun("runscripts", RunScriptsThread, new object[] { m_tbEditor.Lines, path });
        }

        private void StartRun(string name, ParameterizedThreadStart body, object parameter)
        {
            // Both ways to start a run are disabled until UI_Access(1), so at most one run thread
            // is started at a time.
            m_btnSend.Enabled = false;
            m_tsmiRunScript.Enabled = false;
            m_runThread = new Thread(p =>
            {
                try
                {
                    body(p);
                }
                catch (Exception e)
                {
                    // An exception thrown out of the run, such as a cancel by Esc, shows its
                    // message in the status bar and re-enables the controls.
                    UI_Access(5, e.Message);
                    UI_Access(1);
                }
            });
            m_runThread.Name = name;
            // A background run thread does not keep the process alive after the window closes.
            m_runThread.IsBackground = true;
            m_runThread.Start(parameter);
        }

        /// <summary>
        /// Runs a script, { lines, path }, in a log of its own, adds its result to the run's
        /// report, then runs it again when repeats or batch cards ask for it.
        /// </summary>
        public void RunScriptsThread(object parameter)
        {
            string path = (string)((object[])parameter)[1];
            // This stays when RunScripts throws, as on Esc, so the finally block still reports the
            // run as stopped before the exception reaches StartRun.
            string result = ": stopped";
            m_apduLog.SetRelateRootDir(ApduLog.getParentDir(path));
            m_apduLog.SetLogRootDir(ApduLog.getPathName(path));
            // The log's directories are set before the log file starts.
            m_apduLog.StartLogFile(path);
            try
            {
                m_apduHelper.RunScripts(parameter);
                result = (Thread_Status == 4) ? ": failed" : ": passed";
            }
            finally
            {
                // Only args[0] is used by UI_Do case 4; the helper's message goes to the output
                // and the log.
                UI_Access(4, m_apduHelper.GetMessage(true), true);
                m_apduLog.WriteToReport(ApduLog.getPathNameAndSuffix(path) + result, false);
                m_apduLog.WriteToReport(path, true);
                m_apduLog.StopLogFile(ApduLog.STOP_LEVEL_1);
            }
            // Reached only when the script did not throw, and after the log file has stopped, so a
            // repeat run starts a log of its own.
            m_apduHelper.ProcessAgain();
        }

        /// <summary>
        /// The run threads' way to the window: 1 run over, 3 run the script again, 4 append
        /// args[0] to the output, 5 status, 6 title, 8 read the member at path args[0], 9-11 set it
        /// to args[1] or call it, 12 wait for P, 13 wait for F10 (true), F5 (false) or Esc (stop),
        /// 14 append args[0] to the error list.
        /// </summary>
        public object UI_Access(int type, params object[] args)
        {
            // Key waits stay on the calling run thread: blocking the UI thread would stop
            // OnKeyDown from ever signalling the event.
            if ((type == 12) || (type == 13))
            {
                return WaitForKey(type);
            }
            if (InvokeRequired)
            {
                // Invoke waits for UI_Do to finish, so a value read with type 8 comes back to the
                // run thread.
                return Invoke(new Func<int, object[], object>(UI_Do), type, args);
            }
            return UI_Do(type, args);
        }

        private object UI_Do(int type, object[] args)
        {
            switch (type)
            {
                case 1:
                    // Resets the progress bar and re-enables Send and Run Script after a run.
                    tspb_Progress.Value = 0;
                    m_btnSend.Enabled = true;
                    m_tsmiRunScript.Enabled = true;
                    break;
                case 3:
                    // A rerun reads the editor as it is at that moment and starts a new run
                    // thread.
                    RunScript();
                    break;
                case 4:
                    AppendOutput((string)args[0]);
                    break;
                case 5:
                    m_tsslStatus.Text = (string)args[0];
                    break;
                case 6:
                    Text = TXT_TITLE + " - " + args[0];
                    break;
                case 8:
                    return AccessMember((string)args[0], false, null);
                // With args[1], the member is written; without it, the member is read and the
                // value dropped, or the method is called. UI_Access(9, "tspb_Progress.Maximum",
                // 50) sets the bar's maximum to 50.
                case 9:
                case 10:
                case 11:
                    AccessMember((string)args[0], args.Length > 1, (args.Length > 1) ? args[1] : null);
                    break;
                case 14:
                    m_tbErrors.AppendText((string)args[0] + "\r\n");
                    break;
            }
            return null;
        }

        /// <summary>
        /// Follows path, fields and properties from this form such as "tspb_Progress.Maximum";
        /// the last member is written when isWrite, else read, or called when it is a method.
        /// </summary>
        private object AccessMember(string path, bool isWrite, object value)
        {
            string[] names = path.Split('.');
            object target = this;
            for (int i = 0; i < names.Length; i++)
            {
                bool isLast = (i == names.Length - 1);
                // A field is tried first, then a property, and a method only when neither exists.
                FieldInfo field = target.GetType().GetField(names[i], MEMBER_FLAGS);
                PropertyInfo property = (field == null) ? target.GetType().GetProperty(names[i], MEMBER_FLAGS) : null;
                if (field != null)
                {
                    if (isLast && isWrite)
                    {
                        field.SetValue(target, value);
                        return null;
                    }
                    // For "tspb_Progress.Maximum", this step moves the target from the form to the
                    // progress bar, and the next step reads or writes Maximum on it.
                    target = field.GetValue(target);
                }
                else if (property != null)
                {
                    if (isLast && isWrite)
                    {
                        property.SetValue(target, value, null);
                        return null;
                    }
                    target = property.GetValue(target, null);
                }
                else
                {
                    // Only a method with no parameters is looked up. "tspb_Progress.PerformStep"
                    // steps the bar and returns null because the method is void, and the call
                    // returns at once even if the path goes on.
                    return target.GetType().GetMethod(names[i], MEMBER_FLAGS, null, Type.EmptyTypes, null).Invoke(target, null);
                }
            }
            return target;
        }

        /// <summary>
        /// Private, but a run thread can still call it as UI_Access(9, "FlashWindow") because
        /// MEMBER_FLAGS includes non-public members.
        /// </summary>
        private void FlashWindow()
        {
            Activate();
        }

        private object WaitForKey(int type)
        {
            // Clears a signal left from an earlier key so this wait can't end at once.
            m_keyEvent.Reset();
            // Set before waiting so OnKeyDown knows which keys answer this wait; the value returns
            // to 0 afterwards so later keys are not taken as answers.
            m_waitType = type;
            m_keyEvent.WaitOne();
            m_waitType = 0;
            if (m_keyPressed == Keys.Escape)
            {
                // Thrown on the run thread. RunScriptsThread's finally block reports the script as
                // stopped, and StartRun's catch shows "Script stopped" and re-enables the
                // controls.
                throw new OperationCanceledException("Script stopped");
            }
            // F10 gives true; F5, or P for a type 12 wait, gives false.
            return m_keyPressed == Keys.F10;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview is set, so the form sees these keys before the focused text box does.
            bool isRunning = (m_runThread != null) && m_runThread.IsAlive;
            if (((m_waitType == 12) && (e.KeyCode == Keys.P))
                || ((m_waitType == 13) && ((e.KeyCode == Keys.F10) || (e.KeyCode == Keys.F5) || (e.KeyCode == Keys.Escape))))
            {
                e.SuppressKeyPress = true;
                m_keyPressed = e.KeyCode;
                m_keyEvent.Set();
            }
            else if ((m_waitType == 0) && (e.KeyCode == Keys.F10) && isRunning && (m_runThread.Name == "runscripts"))
            {
                e.SuppressKeyPress = true;
                m_apduHelper.EnterDebugMode();
            }
        }

        private void AppendOutput(string text)
        {
            // Converting CRLF to LF and then every LF to CRLF gives CRLF breaks without doubling
            // the CR: "a\nb\r\nc" becomes "a\r\nb\r\nc". The log gets the text unchanged.
            m_tbOutput.AppendText(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            m_apduLog.WriteToLog(text);
        }

        private void OpenFileDialog()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFile(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// A text file goes into the editor as it is; a card file (.cap .ijc .exp .bin, or any
        /// file with a NUL byte) as one line of hex.
        /// </summary>
        public void OpenFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // The suffix is lower-cased, so ".CAP" matches as well.
            string suffix = ApduLog.getPathSuffix(path.Replace('/', '\\')).ToLower();
            // A single zero byte anywhere makes the file count as binary, whatever its suffix.
            if ((suffix == "cap") || (suffix == "ijc") || (suffix == "exp") || (suffix == "bin") || (Array.IndexOf(data, (byte)0) >= 0))
            {
                m_tbEditor.Text = ProcCharacter.ToString(data, 0, data.Length);
            }
            else
            {
                m_tbEditor.Text = File.ReadAllText(path);
            }
            // The path is kept for the title and for the log path of the next script run.
            m_scriptPath = path;
            Text = TXT_TITLE + " - " + path;
            // The file moves to the front of the recent list without being duplicated. Files saved
            // through Save are not added.
            Settings.Default.List_scriptFiles.Remove(path);
            Settings.Default.List_scriptFiles.Insert(0, path);
            Settings.Default.SaveAll();
        }

        private void SaveFileDialog()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(dialog.FileName, m_tbEditor.Text);
                    // Later script runs log under the saved file's path.
                    m_scriptPath = dialog.FileName;
                    Text = TXT_TITLE + " - " + m_scriptPath;
                }
            }
        }

        private void ListRecent()
        {
            m_tsmiRecent.DropDownItems.Clear();
            foreach (string path in Settings.Default.List_scriptFiles)
            {
                // Each iteration's foreach variable is its own, so each menu item opens its own
                // path.
                m_tsmiRecent.DropDownItems.Add(path, null, (s, e) => OpenFile(path));
            }
        }

        /// <summary>
        /// Replaces the editor's text with what converter makes of it; no result leaves it.
        /// </summary>
        private void ConvertText(string name, Func<string> converter)
        {
            string result = null;
            try
            {
                // Runs on the UI thread, so the window waits for the converter to finish.
                result = converter();
            }
            catch (Exception e)
            {
                // An exception only goes to the console and then counts as no result.
                Console.WriteLine(name + ": " + e.Message);
            }
            if (string.IsNullOrEmpty(result))
            {
                m_tsslStatus.Text = name + ": no result, the text is left as it was";
                return;
            }
            m_tbEditor.Text = result;
            m_tsslStatus.Text = name + ": done";
        }

        private string ComponentsToIjc()
        {
            StringBuilder sb = new StringBuilder();
            // A return of -1 gives null, which ConvertText reports as no result.
            return (JC_Convert.Binary_To_IjcFile(m_tbEditor.Lines, sb) == -1) ? null : sb.ToString();
        }

        private void IjcToGpScript()
        {
            // Cancel in the dialog skips the conversion and leaves the editor unchanged.
            if (m_formCapInstall.ShowDialog(this) == DialogResult.OK)
            {
                // Spaces, tabs and line breaks are removed first: "C4 82\r\n01" is passed on as
                // "C48201".
                ConvertText("IJC to GP Script", () => JC_Convert.Cap_To_Scripts_GP(
                    new StringBuilder(ProcCharacter.Remove(m_tbEditor.Text, " \t\r\n")), m_formCapInstall.m_Cap_Install_Param));
            }
        }
    }
}
