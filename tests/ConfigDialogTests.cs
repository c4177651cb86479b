/*
 * Tests the settings dialog by building it over a connect.conf written through ConnectionEditor
 * and a two-line server-address file, both in a fresh temporary folder. xUnit makes a new instance
 * for each test, so each test gets its own folder, which Dispose removes. Dialog is the one setup
 * path. Click drives the form the way a user would, and AssertTextsShown checks what the user
 * would see. The tests check that stored values fill the controls, that getters throw typed
 * exceptions on bad text, and that clicks on the radio buttons and checkbox enable and disable the
 * proxy and auth panels.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
    /// <summary>
    /// The settings dialog over a connect.conf written by ConnectionEditor and a server-address file;
    /// needs an X display.
    /// </summary>
    public class ConfigDialogTests : IDisposable
    {
        /// <summary>
        /// GetRandomFileName only makes up a name, so CreateDirectory yields a new empty folder;
        /// the full path is kept so Dispose can delete it.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // Recursive, so the files Dialog writes go with the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// useIE and direct choose the checked radio button, as ShowsStoredSettings shows:
        /// "yes","no" gives radio1, "no","yes" gives radio2 and "no","no" gives radio3, the proxy
        /// choice.
        /// </summary>
        ConfigDialog Dialog(string useIE, string direct)
        {
            string configFile = Path.Combine(dir, "connect.conf");
            // Every other value is fixed, so tests can compare against proxy.local:3128, someone
            // and secret.
            new ConnectionEditor(configFile).set(useIE, direct, "proxy.local:3128", "final.local:443", "yes", "someone", "secret");
            // Padding spaces and a second line let tests check that the text box shows the first
            // line as stored, while getServerAddress trims it.
            File.WriteAllText(Path.Combine(dir, "server.txt"), " pod.local \nsecond line\n");
            return new ConfigDialog(dir, configFile, Path.Combine(dir, "server.txt"));
        }

        /// <summary>Clicks as a user does: the control checks itself and raises Click.</summary>
        static void Click(Control control)
        {
            // Control.OnClick is protected, hence reflection; it is invoked on the real control so
            // the RadioButton and CheckBox behaviour runs.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        static void AssertTextsShown(Control parent)
        {
            // Recurses through the whole control tree, so nested panels and tab pages are covered
            // too.
            foreach (Control control in parent.Controls)
            {
                // ButtonBase covers buttons, radio buttons and checkboxes; a null or empty text
                // fails and names the control.
                if (control is ButtonBase || control is Label || control is TabPage)
                    Assert.False(string.IsNullOrEmpty(control.Text), control.Name);
                AssertTextsShown(control);
            }
        }

        [Fact]
        public void ShowsStoredSettings()
        {
            using (ConfigDialog dialog = Dialog("no", "no"))
            {
                // "no","no" means a proxy connection, so radio3 is checked and both panels are
                // enabled.
                Assert.True(dialog.radio3.Checked);
                Assert.True(dialog.proxyPanel.Enabled);
                Assert.True(dialog.authPanel.Enabled);
                Assert.True(dialog.authCheckBox.Checked);
                // The stored "proxy.local:3128" is split at its colon into the address box and the
                // port box.
                Assert.Equal("proxy.local", dialog.proxyAddr.Text);
                Assert.Equal("3128", dialog.proxyPort.Text);
                Assert.Equal("someone", dialog.authUsername.Text);
                Assert.Equal("secret", dialog.authPassword.Text);
                Assert.Equal(" pod.local ", dialog.dnsAddr.Text);
                Assert.False(string.IsNullOrEmpty(dialog.Text));
                // The icon is loaded from the embedded meatball_black.ico resource.
                Assert.NotNull(dialog.Icon);
                AssertTextsShown(dialog);
            }
            using (ConfigDialog dialog = Dialog("no", "yes"))
            {
                Assert.True(dialog.radio2.Checked);
                Assert.False(dialog.proxyPanel.Enabled);
                // With a direct connection, the proxy box stays empty even though connect.conf
                // holds a proxy.
                Assert.Equal("", dialog.proxyAddr.Text);
            }
            using (ConfigDialog dialog = Dialog("yes", "no"))
            {
                Assert.True(dialog.radio1.Checked);
                Assert.False(dialog.proxyPanel.Enabled);
            }
        }

        [Fact]
        public void GettersRefuseBadInputAndClicksSwitchPanels()
        {
            using (ConfigDialog dialog = Dialog("no", "no"))
            {
                // getProxyServer joins address and port again; getServerAddress returns "
                // pod.local " trimmed.
                Assert.Equal("proxy.local:3128", dialog.getProxyServer());
                Assert.Equal("pod.local", dialog.getServerAddress());
                Assert.Equal("someone", dialog.getUsername());
                Assert.Equal("secret", dialog.getPassword());

                dialog.proxyPort.Text = "port";
                Assert.Throws<FormatException>(() => dialog.getProxyServer());
                // The port still reads "port" here, yet ProxyAddressException is thrown, so the
                // address is checked before the port is parsed.
                dialog.proxyAddr.Text = "proxy.local:3128";
                Assert.Throws<ProxyAddressException>(() => dialog.getProxyServer());
                dialog.proxyAddr.Text = "";
                Assert.Throws<ProxyAddressException>(() => dialog.getProxyServer());
                dialog.dnsAddr.Text = "";
                Assert.Throws<ServerAddressException>(() => dialog.getServerAddress());
                dialog.authUsername.Text = "";
                Assert.Throws<AuthUsernameException>(() => dialog.getUsername());
                dialog.authPassword.Text = "";
                Assert.Throws<AuthPasswordException>(() => dialog.getPassword());

                // Each click sets Checked and switches the panels through the dialog's handlers.
                Click(dialog.radio1);
                Assert.True(dialog.useIESettings());
                Assert.False(dialog.proxyPanel.Enabled);
                Click(dialog.radio3);
                Assert.True(dialog.useProxy());
                Assert.True(dialog.proxyPanel.Enabled);
                // The first click clears the checked auth box and disables its panel; the second
                // click sets it again.
                Click(dialog.authCheckBox);
                Assert.False(dialog.useAuthorization());
                Assert.False(dialog.authPanel.Enabled);
                Click(dialog.authCheckBox);
                Assert.True(dialog.authPanel.Enabled);
            }
        }
    }
}
