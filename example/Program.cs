using System;
using System.IO;
using System.Windows.Forms;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
    /// <summary>
    /// Does the host program's part: shows the settings dialog over connect.conf and the
    /// server-address file, and on OK saves the choices back into both.
    /// </summary>
    public static class ConfigExample
    {
        public static void Main(string[] args)
        {
            string configFile = args[0];
            string podFile = args[1];

            ConfigDialog dialog = new ConfigDialog(Application.StartupPath, configFile, podFile);
            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                // A blank value keeps what connect.conf already holds, such as final.
                string proxy = dialog.useProxy() ? dialog.getProxyServer() : "";
                string username = dialog.useAuthorization() ? dialog.getUsername() : "";
                string password = dialog.useAuthorization() ? dialog.getPassword() : "";
                string serverAddress = dialog.getServerAddress();

                new ConnectionEditor(configFile).set(
                    dialog.useIESettings() ? "yes" : "no",
                    dialog.radio2.Checked ? "yes" : "no",
                    proxy, "",
                    dialog.useAuthorization() ? "yes" : "no",
                    username, password);
                File.WriteAllText(podFile, serverAddress + Environment.NewLine);
            }
            catch (Exception e) when (e is ProxyAddressException || e is FormatException || e is ServerAddressException
                                      || e is AuthUsernameException || e is AuthPasswordException)
            {
                MessageBox.Show("Nothing was saved: " + e.GetType().Name, dialog.Text);
            }
        }
    }
}
