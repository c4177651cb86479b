/*
 * Builds a fixed-size Windows Forms dialog with a proxy tab and a DNS tab, fills it from two
 * files, and lets a caller read back validated choices. The constructor lays out every control,
 * reads the first line of the pod file into the DNS box, and then calls initDisplayFromFile to
 * select a proxy mode from the config file. Click handlers keep the nested proxy and
 * authentication panels enabled only when their option is chosen. The public getters return the
 * current entries, and some of them throw a dedicated exception type when a field is empty or
 * malformed.
 */
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System;
using System.Resources;

using DALSATRA.Ralritor.DisplayKey.Cradle.Properties;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{

    public class ConfigDialog : Form
    {
        private Button ok;
        private Button cancel;

        /// <summary>
        /// The three radio buttons share pageProxy as their parent, so Windows Forms treats them as
        /// one group and checking one unchecks the others.
        /// </summary>
        public RadioButton radio1;
        public RadioButton radio2;
        public RadioButton radio3;

        public TextBox proxyAddr;
        public TextBox proxyPort;

        public TextBox authUsername;
        public TextBox authPassword;

        public TextBox dnsAddr;

        /// <summary>
        /// authPanel sits inside proxyPanel, so disabling proxyPanel also disables the
        /// authentication fields, whatever authPanel.Enabled holds.
        /// </summary>
        public Panel proxyPanel;
        public Panel authPanel;

        public CheckBox authCheckBox;

        public ListBox languageListBox;

        private TabControl tabSettings;
        private TabPage pageProxy;
        private TabPage pageDNS;

        /// <summary>
        /// Holds the trimmed server address as it was read from the pod file when the dialog was
        /// built.
        /// </summary>
        private String podAddress = String.Empty;

        /// <summary>
        /// The files are read during construction, so a missing or unreadable pod file makes the
        /// constructor throw before the dialog can be shown.
        /// </summary>
        public ConfigDialog(String appDir, String configFile, String podFile)
        {
            this.Text = DKeyResource.GetLocalizedText("DKeyPCSync_DKeyEsyncSettings");
            this.Name = "configDialog";

            this.Font = new Font(this.Font.Name, 8.5f);
            this.Icon = Resources.meatball_black;
            this.ClientSize = new Size(335, 350);

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;

            tabSettings = new TabControl();
            pageProxy = new TabPage();
            pageDNS = new TabPage();

            tabSettings.Controls.Add(pageProxy);
            tabSettings.Controls.Add(pageDNS);

            // tabSettings
            tabSettings.Location = new Point(2, 3);
            tabSettings.Name = "tabSettings";
            tabSettings.SelectedIndex = 0;
            tabSettings.Size = new Size(428, 300);
            tabSettings.TabIndex = 0;

            // pageProxy
            pageProxy.Location = new Point(4, 22);
            pageProxy.Name = "pageProxy";
            pageProxy.Padding = new System.Windows.Forms.Padding(3);
            pageProxy.Size = new Size(420, 274);
            pageProxy.TabIndex = 0;
            pageProxy.Text = DKeyResource.GetLocalizedText("DKeyPCSync_ProxySettings");
            pageProxy.UseVisualStyleBackColor = true;

            // pageDNS
            pageDNS.Location = new Point(4, 22);
            pageDNS.Name = "pageDNS";
            pageDNS.Padding = new System.Windows.Forms.Padding(3);
            pageDNS.Size = new Size(420, 274);
            pageDNS.TabIndex = 1;
            pageDNS.Text = DKeyResource.GetLocalizedText("DKeyPCSync_DNSSettings");
            pageDNS.UseVisualStyleBackColor = true;

            this.Controls.Add(tabSettings);

            // Create ok button
            this.ok = new Button();
            this.ok.Text = DKeyResource.GetLocalizedText("DKeyPCSync_PluginWizardOk");
            this.ok.Name = "ok";
            this.ok.DialogResult = DialogResult.OK;
            // this.Bottom is read while the form still has its default location, so the button
            // sits about 65 pixels above the form's bottom edge; the cancel button is then placed
            // 15 pixels to the right of it on the same row.
            this.ok.Location = new Point(80, this.Bottom - 65);
            this.Controls.Add(this.ok);

            // Create cancel button
            this.cancel = new Button();
            this.cancel.Text = DKeyResource.GetLocalizedText("DKeyPCSync_Cancle");
            this.cancel.Name = "cancel";
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(ok.Right + 15, ok.Top);
            this.Controls.Add(this.cancel);

            this.radio1 = new RadioButton();
            this.radio1.Name = "radio1";
            this.radio1.Text = DKeyResource.GetLocalizedText("DKeyPCSync_InternetExplorerSettings");
            this.radio1.Size = new Size(280, 30);
            this.radio1.Location = new Point(10, 10);
            this.radio1.Appearance = Appearance.Normal;
            // This is the default mode; initDisplayFromFile overrides it only when the config asks
            // for a direct or manual connection.
            this.radio1.Checked = true;
            this.radio1.Click += new EventHandler(this.radio1_Click);
            pageProxy.Controls.Add(this.radio1);

            this.radio2 = new RadioButton();
            this.radio2.Name = "radio2";
            this.radio2.Text = DKeyResource.GetLocalizedText("DKeyPCSync_DirectConnection");
            this.radio2.Size = new Size(280, 30);
            this.radio2.Location = new Point(this.radio1.Left, this.radio1.Bottom+10);
            this.radio2.Appearance = Appearance.Normal;
            this.radio2.Click += new EventHandler(this.radio2_Click);
            pageProxy.Controls.Add(this.radio2);

            this.radio3 = new RadioButton();
            this.radio3.Name = "radio3";
            this.radio3.Text = DKeyResource.GetLocalizedText("DKeyPCSync_ManualConfigure");
            this.radio3.Size = new Size(280, 30);
            this.radio3.Location = new Point(this.radio2.Left, this.radio2.Bottom+10);
            this.radio3.Appearance = Appearance.Normal;
            this.radio3.Click += new EventHandler(this.radio3_Click);
            pageProxy.Controls.Add(this.radio3);

            this.proxyPanel = new Panel();
            proxyPanel.Location = new Point(this.radio3.Left+5, this.radio3.Bottom+3);
            proxyPanel.Size = new Size(310, 140);
            proxyPanel.BorderStyle = BorderStyle.Fixed3D;
            // The panel starts disabled and is enabled only by selecting radio3, either by a click
            // or through the config file.
            proxyPanel.Enabled = false;

            pageProxy.Controls.Add(proxyPanel);


            Label addrLabel = new Label();
            addrLabel.Location = new Point(5, 5);
            addrLabel.Width = 70;
            addrLabel.Text = DKeyResource.GetLocalizedText("DKeyPCSync_Address");
            addrLabel.BorderStyle = BorderStyle.None;
            proxyPanel.Controls.Add(addrLabel);

            proxyAddr = new TextBox();
            proxyAddr.Location = new Point(addrLabel.Right + 5, addrLabel.Top);
            proxyAddr.Name = "proxyAddr";
            proxyPanel.Controls.Add(proxyAddr);

            Label portLabel = new Label();
            portLabel.Location = new Point(proxyAddr.Right + 5, addrLabel.Top);
            portLabel.Width = 50;
            portLabel.Text = DKeyResource.GetLocalizedText("DKeyPCSync_Port");
            portLabel.BorderStyle = BorderStyle.None;
            proxyPanel.Controls.Add(portLabel);

            proxyPort = new TextBox();
            proxyPort.Width = 45;
            proxyPort.Location = new Point(portLabel.Right + 5, addrLabel.Top);
            proxyPort.Name = "proxyPort";
            proxyPanel.Controls.Add(proxyPort);

            authCheckBox = new CheckBox();
            authCheckBox.Name = "authCheckBox";
            authCheckBox.Text = DKeyResource.GetLocalizedText("DKeyPCSync_Authetication");
            authCheckBox.Width = 245;
            // Child positions use coordinates relative to the containing panel, so each control is
            // chained off the previous one's Right or Bottom.
            authCheckBox.Location = new Point(addrLabel.Left + 5, addrLabel.Bottom + 5);
            authCheckBox.Click += new EventHandler(this.authCheckBox_Click);
            proxyPanel.Controls.Add(authCheckBox);

            authPanel = new Panel();
            authPanel.Location = new Point(authCheckBox.Left, authCheckBox.Bottom + 5);
            authPanel.Size = new Size(285, 70);
            authPanel.BorderStyle = BorderStyle.Fixed3D;
            authPanel.Enabled = false;

            proxyPanel.Controls.Add(authPanel);

            Label usernameLabel = new Label();
            usernameLabel.Location = new Point(5, 5);
            usernameLabel.Width = 120;
            usernameLabel.Text = DKeyResource.GetLocalizedText("DKeyPCSync_ConfigUserName");
            usernameLabel.BorderStyle = BorderStyle.None;
            authPanel.Controls.Add(usernameLabel);

            authUsername = new TextBox();
            authUsername.Name = "usernameBox";
            authUsername.Location = new Point(usernameLabel.Right + 5, usernameLabel.Top);
            authPanel.Controls.Add(authUsername);

            Label passwordLabel = new Label();
            passwordLabel.Location = new Point(usernameLabel.Left, usernameLabel.Bottom + 8);
            passwordLabel.Width = 120;
            passwordLabel.Text = DKeyResource.GetLocalizedText("DKeyPCSync_ConfigPassword");
            passwordLabel.BorderStyle = BorderStyle.None;
            authPanel.Controls.Add(passwordLabel);

            authPassword = new TextBox();
            authPassword.Name = "passwordBox";
            authPassword.Location = new Point(authUsername.Left, passwordLabel.Top);
            authPassword.PasswordChar = '*';
            authPanel.Controls.Add(authPassword);

            //----------------DNS Server Address -------------------
            dnsAddr = new TextBox();
            dnsAddr.Width = 225;
            dnsAddr.Name = "dnsAddr";
            dnsAddr.Location = new Point(5, 35);
            
            // This call must come before the Trim on the next line, because podAddress keeps the
            // value as it was read from the file.
            dnsAddr.Text = this.getPickServerAddress(podFile);
            dnsAddr.Enabled = true;
            podAddress = dnsAddr.Text.Trim();

            pageDNS.Controls.Add(dnsAddr);

            // Runs last because it sets controls that must already exist, such as radio2, radio3,
            // proxyPanel and the auth fields.
            this.initDisplayFromFile(configFile);
        }

        /// <summary>
        /// Returns only the first line of the file, and the reader is closed straight after that
        /// read.
        /// </summary>
        public String getPickServerAddress(String podFile)
        {
            StreamReader sr = new StreamReader(podFile);
            String temp = sr.ReadLine();
            sr.Close();

            return temp;
        }

        /// <summary>
        /// The checks run in a fixed priority: a direct connection wins and returns early, and a
        /// config that does not use the IE settings selects manual mode. Otherwise radio1 stays
        /// checked from the constructor.
        /// </summary>
        public void initDisplayFromFile(String configFile)
        {
            ConnectionEditor ce = new ConnectionEditor(configFile);

            if (ce.getDirectConnect())
            {
                this.radio2.Checked = true;
                return;
            }

            if (!ce.getUseIE())
            {
                this.radio3.Checked = true;
                proxyPanel.Enabled = true;

                try
                {
                    String address = ce.getProxy();
                    // For a stored proxy of "host:8080", temp[0] is "host" and temp[1] is "8080";
                    // if there is no colon, temp[1] throws IndexOutOfRangeException.
                    String[] temp = address.Split(':');

                    this.proxyAddr.Text = temp[0];
                    this.proxyPort.Text = temp[1];

                    // Because the split comes first, a stored proxy without a port also skips
                    // loading the authentication settings. The address is already set at that
                    // point, and the catch below ends the method.
                    if (ce.getUseAuth())
                    {
                        authCheckBox.Checked = true;
                        authPanel.Enabled = true;

                        authUsername.Text = ce.getUsername();
                        authPassword.Text = ce.getPassword();
                    }

                }
                catch (Exception){ }
            }
        }

        /// <summary>
        /// Selecting the IE-settings or direct options disables the manual proxy panel, and with it
        /// the nested authentication panel.
        /// </summary>
        private void radio1_Click(Object Sender, EventArgs e)
        {
            proxyPanel.Enabled = false;
        }

        private void radio2_Click(Object Sender, EventArgs e)
        {
            proxyPanel.Enabled = false;
        }

        private void radio3_Click(Object Sender, EventArgs e)
        {
            proxyPanel.Enabled = true;
        }

        /// <summary>
        /// Exactly one of the three modes is checked, so a caller can tell direct mode by both
        /// useIESettings and useProxy returning false.
        /// </summary>
        public bool useIESettings()
        {
            return this.radio1.Checked;
        }

        public bool useProxy()
        {
            return this.radio3.Checked;
        }

        /// <summary>
        /// Validates before combining: an empty address throws, and so does an address that already
        /// contains a colon, which would make a combined "host:port" string ambiguous.
        /// </summary>
        public String getProxyServer()
        {
            if (this.proxyAddr.Text.Length == 0)
                throw new ProxyAddressException();

            if (this.proxyAddr.Text.IndexOf(':') != -1)
                throw new ProxyAddressException();

            // The parsed value is thrown away; the call only checks the port, throwing
            // FormatException for non-numeric text or OverflowException for values out of Int32
            // range.
            int.Parse(this.proxyPort.Text);

            // For address "host" and port "8080" this returns "host:8080", the same form that
            // initDisplayFromFile splits on the colon.
            return this.proxyAddr.Text + ":" + this.proxyPort.Text;
        }


        /// <summary>
        /// The emptiness check runs on the untrimmed text, so text made only of spaces passes the
        /// check and is returned as an empty string.
        /// </summary>
        public String getServerAddress()
        {
            if (this.dnsAddr.Text.Length == 0)
                throw new ServerAddressException();

            return this.dnsAddr.Text.Trim();
        }

        /// <summary>
        /// The Click event fires after the CheckBox has toggled its Checked state, so the panel
        /// follows the new value.
        /// </summary>
        private void authCheckBox_Click(Object Sender, EventArgs e)
        {
            if (this.authCheckBox.Checked)
            {
                this.authPanel.Enabled = true;
                return;
            }

            this.authPanel.Enabled = false;
        }

        public bool useAuthorization()
        {
            return this.authCheckBox.Checked;
        }

        /// <summary>
        /// Like getPassword, this throws its own exception type on empty input, so a caller can
        /// tell which field was left blank.
        /// </summary>
        public String getUsername()
        {
            if (this.authUsername.Text.Length == 0)
            {
                throw new AuthUsernameException();
            }

            return this.authUsername.Text;
        }

        public String getPassword()
        {
            if (this.authPassword.Text.Length == 0)
            {
                throw new AuthPasswordException();
            }

            // The password is returned as plain text exactly as typed; PasswordChar only masks how
            // it is displayed.
            return this.authPassword.Text;
        }
    }

    /// <summary>
    /// These empty exception types carry no message or data; their type alone tells a caller which
    /// field failed validation.
    /// </summary>
    public class ProxyAddressException: System.Exception {}
    public class ServerAddressException: System.Exception {}
    public class AuthUsernameException: System.Exception {}
    public class AuthPasswordException: System.Exception {}
}
