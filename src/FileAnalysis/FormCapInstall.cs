/*
 * A dialog that edits one install-parameter object held for the dialog's lifetime. OnShown copies
 * that object's fields, the static package AID and the saved default privilege into the controls
 * on every showing. Apply, run by the OK click, copies the controls back and rebuilds the applet
 * list from the Applets box. Cancel skips Apply, so the object keeps its values and the next
 * showing refills the controls from them. The security domain AID and the default privilege are
 * also written to the application settings.
 */
using System;
using System.Windows.Forms;
using FileAnalysis.Properties;

namespace FileAnalysis
{
    /// <summary>
    /// The install parameters of a GP load script. Each applet line is its applet AID, then
    /// optionally its instance AID, privilege and install parameters.
    /// </summary>
    class FormCapInstall : Form
    {
        /// <summary>
        /// The caller reads this after ShowDialog returns OK; its security domain starts from the
        /// last saved setting.
        /// </summary>
        public Struct_Cap_Install_Param m_Cap_Install_Param = new Struct_Cap_Install_Param();

        private TextBox m_tbIsd;
        private ComboBox m_cbSecLevel;
        private TextBox m_tbKeyVersion;
        private TextBox m_tbKeyEnc;
        private TextBox m_tbKeyMac;
        private TextBox m_tbKeyDek;
        private TextBox m_tbPackageAid;
        private TextBox m_tbPrivilege;
        private TextBox m_tbApplets;
        private CheckBox m_cbIgnoreApplets;

        /// <summary>
        /// Each AddRow call adds a label and then a control, so in the two-column table each call
        /// fills exactly one row, with labels in the fixed 150 px column.
        /// </summary>
        public FormCapInstall()
        {
            m_Cap_Install_Param.Issuer_Sec_Domain = Settings.Default.Install_ISD_Name;
            Text = "Install Parameters";
            Width = 560;
            Height = 460;

            TableLayoutPanel table = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            m_tbIsd = AddRow(table, "Security domain AID", new TextBox());
            m_cbSecLevel = AddRow(table, "Security level", new ComboBox());
            // The box stays editable and Apply reads its Text, so a level typed by hand is kept as
            // typed.
            m_cbSecLevel.Items.AddRange(new object[] { "plain", "CMAC", "CMAC CENC" });
            m_tbKeyVersion = AddRow(table, "Key version", new TextBox());
            m_tbKeyEnc = AddRow(table, "ENC key", new TextBox());
            m_tbKeyMac = AddRow(table, "MAC key", new TextBox());
            m_tbKeyDek = AddRow(table, "DEK key", new TextBox());
            m_tbPackageAid = AddRow(table, "Package AID", new TextBox());
            m_tbPrivilege = AddRow(table, "Default privilege", new TextBox());
            m_tbApplets = AddRow(table, "Applets", new TextBox() { Multiline = true, Height = 100, ScrollBars = ScrollBars.Both });
            m_cbIgnoreApplets = AddRow(table, "", new CheckBox() { Text = "Ignore applets" });

            Button ok = new Button() { Text = "OK", DialogResult = DialogResult.OK };
            // Apply runs on the click, before the dialog closes with OK, so the parameters are
            // current when ShowDialog returns.
            ok.Click += (s, e) => Apply();
            Button cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // With right-to-left flow, Cancel, added first, sits at the right edge and OK sits to
            // its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the control with its own type so the caller can keep it in a typed field without
        /// a cast.
        /// </summary>
        private static T AddRow<T>(TableLayoutPanel table, string label, T control) where T : Control
        {
            control.Dock = DockStyle.Fill;
            table.Controls.Add(new Label() { Text = label, AutoSize = true });
            table.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// The controls are refilled on every showing, so edits left from a cancelled showing are
        /// discarded.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            Struct_Cap_Install_Param param = m_Cap_Install_Param;
            m_tbIsd.Text = param.Issuer_Sec_Domain;
            m_cbSecLevel.Text = param.Sec_Level;
            m_tbKeyVersion.Text = param.KeyVersion;
            m_tbKeyEnc.Text = param.KeyEnc;
            m_tbKeyMac.Text = param.KeyMac;
            m_tbKeyDek.Text = param.KeyDek;
            // PackageAid is static on the applet type, so one package AID serves every applet
            // line.
            m_tbPackageAid.Text = Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid;
            m_tbPrivilege.Text = Settings.Default.Install_Privilege;
            m_tbApplets.Text = "";
            foreach (Struct_Cap_Install_Param.Struct_Cap_Applet applet in param.Struct_Cap_Applets)
            {
                // Trim drops the separators left by empty trailing fields: an applet with only an
                // AID shows as that AID alone.
                m_tbApplets.AppendText((applet.AppletAid + " " + applet.InstanceAid + " " + applet.AppPrivilege + " " + applet.AppSpecParam).Trim() + "\r\n");
            }
            m_cbIgnoreApplets.Checked = param.m_isIgnoreApplets;
            base.OnShown(e);
        }

        private void Apply()
        {
            Struct_Cap_Install_Param param = m_Cap_Install_Param;
            param.Issuer_Sec_Domain = m_tbIsd.Text.Trim();
            param.Sec_Level = m_cbSecLevel.Text.Trim();
            param.KeyVersion = m_tbKeyVersion.Text.Trim();
            param.KeyEnc = m_tbKeyEnc.Text.Trim();
            param.KeyMac = m_tbKeyMac.Text.Trim();
            param.KeyDek = m_tbKeyDek.Text.Trim();
            Struct_Cap_Install_Param.Struct_Cap_Applet.PackageAid = m_tbPackageAid.Text.Trim();
            param.m_isIgnoreApplets = m_cbIgnoreApplets.Checked;
            param.Struct_Cap_Applets.Clear();
            // Lines are split on spaces and tabs. "A01 A02 02" gives applet A01, instance A02,
            // privilege 02 and no install parameters. "A01" alone gives instance A01 and the
            // default privilege box's value. A blank line is skipped.
            foreach (string line in m_tbApplets.Lines)
            {
                string[] fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                {
                    continue;
                }
                Struct_Cap_Install_Param.Struct_Cap_Applet applet = new Struct_Cap_Install_Param.Struct_Cap_Applet();
                applet.AppletAid = fields[0];
                applet.InstanceAid = (fields.Length > 1) ? fields[1] : fields[0];
                applet.AppPrivilege = (fields.Length > 2) ? fields[2] : m_tbPrivilege.Text.Trim();
                applet.AppSpecParam = (fields.Length > 3) ? fields[3] : "";
                param.Struct_Cap_Applets.Add(applet);
            }
            // These are saved only on OK, so a cancelled dialog leaves the settings as they were.
            Settings.Default.Install_ISD_Name = param.Issuer_Sec_Domain;
            Settings.Default.Install_Privilege = m_tbPrivilege.Text.Trim();
            Settings.Default.SaveAll();
        }
    }
}
