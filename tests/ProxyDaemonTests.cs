/*
 * Runs the built ProxyDaemon.exe under mono as its own process in a temporary folder. It sits
 * between tinyproxy, which requires BasicAuth user/pass on a fixed port, and a loopback echo
 * listener. The constructor starts all three, and Dispose kills them. Each daemon test waits for
 * the daemon to create connect.conf, rewrites that file through ConnectionEditor to point at
 * tinyproxy and a final address, connects to LOCAL_PORT, and reads DaemonLog.txt.
 * ConnectionEditorTests covers defaults for a missing file, blank arguments, credentials stored
 * out of plain sight, legacy values and error cases. LoggerTests checks the log line layout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The daemon's port is fixed and ConnectionEditor.set writes connect.conf.tmp in the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
    /// <summary>
    /// Runs the built ProxyDaemon.exe in a folder of its own, through tinyproxy with BasicAuth to an
    /// echo server on loopback.
    /// </summary>
    public class ProxyDaemonTests : IDisposable
    {
        const string ProxyPort = "8311";
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// Port 0 lets the OS pick a free port, which EchoAddress reads back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener destination = new TcpListener(IPAddress.Loopback, 0);
        readonly Process tinyproxy;
        readonly Process daemon;

        public ProxyDaemonTests()
        {
            // tinyproxy listens on loopback only and refuses clients without user/pass; the
            // relative path works because Start sets the working folder to dir.
            File.WriteAllText(Path.Combine(dir, "tinyproxy.conf"), "Port " + ProxyPort + "\nListen 127.0.0.1\nBasicAuth user pass\n");
            // -d keeps tinyproxy in the foreground, so the Kill in Dispose stops it.
            tinyproxy = Start("tinyproxy", "-d -c tinyproxy.conf");
            destination.Start();
            // The echo thread is a background thread; it ends when destination.Stop makes
            // AcceptSocket throw SocketException.
            new Thread(Echo) { IsBackground = true }.Start();
            // The daemon starts last, after tinyproxy and the echo listener are up, with dir as
            // its working folder, where Configure and Log expect its connect.conf and
            // DaemonLog.txt.
            daemon = Start("mono", "\"" + typeof(ProxyDaemon).Assembly.Location + "\"");
        }

        public void Dispose()
        {
            daemon.Kill();
            tinyproxy.Kill();
            destination.Stop();
            Directory.Delete(dir, true);
        }

        Process Start(string program, string arguments)
        {
            // Both outputs are redirected and read asynchronously with no handler, so the child
            // never blocks on a full pipe and its lines are dropped.
            Process process = Process.Start(new ProcessStartInfo(program, arguments)
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        void Echo()
        {
            try
            {
                while (true)
                    using (Socket client = destination.AcceptSocket())
                    {
                        // Each client gets one Receive of at most 100 bytes, one reply and a
                        // close, so the text Exchange sends must arrive in a single read.
                        byte[] buffer = new byte[100];
                        int count = client.Receive(buffer);
                        client.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, count)));
                    }
            }
            catch (SocketException) { }
        }

        string EchoAddress
        {
            get { return "127.0.0.1:" + ((IPEndPoint)destination.LocalEndpoint).Port; }
        }

        void Configure(string final, string password)
        {
            // Waits until the daemon has written its own connect.conf, so this edit lands on the
            // file the daemon created.
            WaitFor(() => File.Exists(Path.Combine(dir, "connect.conf")));
            // Neither IE settings nor a direct connection, with proxy auth on, so every session
            // goes through tinyproxy with the given password.
            new ConnectionEditor(Path.Combine(dir, "connect.conf")).set("no", "no", "127.0.0.1:" + ProxyPort, final, "yes", "user", password);
        }

        string Log()
        {
            // FileShare.ReadWrite is needed because the daemon still holds the log open for
            // writing.
            using (FileStream log = new FileStream(Path.Combine(dir, "DaemonLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(log).ReadToEnd();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Gives up when tries reaches 100, after 99 sleeps of 100 ms, about ten seconds.
            for (int tries = 1; !condition(); tries++)
            {
                Assert.True(tries < 100);
                Thread.Sleep(100);
            }
        }

        static TcpClient Connect()
        {
            TcpClient client = null;
            // Retries until the daemon listens; a refused connection throws SocketException and
            // counts as not yet.
            WaitFor(() => { try { client = new TcpClient("127.0.0.1", ProxyDaemon.LOCAL_PORT); return true; } catch (SocketException) { return false; } });
            return client;
        }

        /// <summary>Sends the text through the daemon and returns what comes back within five seconds.</summary>
        static string Exchange(string text)
        {
            using (TcpClient client = Connect())
            {
                NetworkStream stream = client.GetStream();
                // ASCII uses one byte per character, so text.Length is the byte count.
                stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                // A stalled read throws after five seconds instead of hanging the test.
                stream.ReadTimeout = 5000;
                string received = "";
                byte[] buffer = new byte[100];
                // Collects text across several reads, since TCP may split the reply.
                while (!received.EndsWith("echo:" + text))
                    received += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                return received;
            }
        }

        [Fact]
        public void TunnelsClientBytesThroughTheProxyWithBasicAuth()
        {
            Configure(EchoAddress, "pass");

            // tinyproxy refuses a CONNECT without the stored credentials, so the echo proves they were sent.
            Assert.Equal("echo:hello", Exchange("hello"));
            string log = Log();
            // Log lines carry a four-letter severity followed by a comma and two spaces.
            Assert.Contains("INFO,  Starting daemon", log);
            Assert.Contains("INFO,  Connecting to proxy", log);
            Assert.Contains("DBUG,  Final: 127.0.0.1:", log);
        }

        [Fact]
        public void LogsFailedSessionsAndServesTheNextClient()
        {
            // A final address with no port makes the session fail with DestinationFormatException;
            // merely connecting starts the session.
            Configure("127.0.0.1", "pass");
            using (Connect())
                WaitFor(() => Log().Contains("*ERR,  DALSATRA.Ralritor.DisplayKey.Cradle.DestinationFormatException"));

            // With the wrong password tinyproxy refuses the CONNECT, and the daemon logs
            // FinalConnectionFailedException.
            Configure(EchoAddress, "wrong");
            using (TcpClient client = Connect())
            {
                WaitFor(() => Log().Contains("*ERR,  DALSATRA.Ralritor.DisplayKey.Cradle.FinalConnectionFailedException"));
                // The failed session's client is closed, not left waiting.
                client.GetStream().ReadTimeout = 5000;
                // Read returns 0 once the daemon has closed its side.
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }

            // A third session after two failed ones shows the daemon keeps accepting clients.
            Configure(EchoAddress, "pass");
            Assert.Equal("echo:again", Exchange("again"));
        }
    }

    public class ConnectionEditorTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file; the constructor deletes it so each test starts
        /// with no file.
        /// </summary>
        readonly string path = Path.GetTempFileName();

        public ConnectionEditorTests()
        {
            File.Delete(path);
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void NewFileGetsDefaultsAndBlankArgumentsKeepStoredValues()
        {
            // For a missing file, IE settings and direct connection default to on, auth to off,
            // and the proxy is unset.
            ConnectionEditor editor = new ConnectionEditor(path);
            Assert.True(editor.getUseIE());
            Assert.True(editor.getDirectConnect());
            Assert.False(editor.getUseAuth());
            Assert.Throws<ValueNotSetException>(() => editor.getProxy());

            editor.set("no", "no", "proxy.local:3128", "final.local:443", "yes", "some-user", "some-secret");
            // Blank arguments keep every stored value, though the file is still written again.
            editor.set("", "", "", "", "", "", "");

            Assert.False(editor.getUseIE());
            Assert.False(editor.getDirectConnect());
            Assert.Equal("proxy.local:3128", editor.getProxy());
            Assert.Equal("final.local:443", editor.getFinal());
            Assert.True(editor.getUseAuth());
            Assert.Equal("some-user", editor.getUsername());
            Assert.Equal("some-secret", editor.getPassword());
            string text = File.ReadAllText(path);
            // The stored username and password must not appear in the file as given.
            Assert.DoesNotContain("some-user", text);
            Assert.DoesNotContain("some-secret", text);
        }

        [Fact]
        public void ReadsLegacyAesAndClearTextCredentials()
        {
            // The username is a hex value read through the legacy AES path; the password is not
            // hex and is returned as it stands.
            File.WriteAllText(path, "useIE=no\ndirect=no\nproxy=p:1\nfinal=f:2\nuseAuth=yes\n"
                + "username=D909612C344A25CBBEB59697B964649D\npassword=clear-text\n");
            ConnectionEditor editor = new ConnectionEditor(path);

            Assert.Equal("legacy-user", editor.getUsername());
            Assert.Equal("clear-text", editor.getPassword());
        }

        [Fact]
        public void RefusesUnsetValuesBadYesNoAndMissingLabels()
        {
            // useIE is neither yes nor no, proxy holds "???", final is empty and there is no
            // useAuth line, one case for each assertion below.
            File.WriteAllText(path, "useIE=maybe\ndirect=no\nproxy=???\nfinal=\n");
            ConnectionEditor editor = new ConnectionEditor(path);

            Assert.Throws<ConfigFileFormatException>(() => editor.getUseIE());
            Assert.Throws<ValueNotSetException>(() => editor.getProxy());
            Assert.Throws<ValueNotSetException>(() => editor.getFinal());
            Assert.Throws<UndefinedLabelException>(() => editor.getUseAuth());
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void WritesDateTimeMlsPaddedKeyAndSeverity()
        {
            string path = Path.GetTempFileName();
            Logger logger = new Logger(path);
            logger.addEntry("ABCD", 42, Logger.Severity.Warning, "first");
            logger.addEntry("ABC", 7, Logger.Severity.Error, "second");
            logger.addBasicEntry(Logger.Severity.Critical, "third");
            logger.close();

            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            // Each line starts with weekday, month, two-digit day, year and time, each field
            // ending in a comma and two spaces.
            const string stamp = @"^\w{3} \w{3} \d{2} \d{4},  \d{2}:\d{2}:\d{2},  ";
            // A four-character key is written as is, the number padded to eight digits.
            Assert.Matches(stamp + "ABCD,  00000042,  WARN,  first$", lines[0]);
            // The three-character key is written as four question marks, and Error shows as *ERR.
            Assert.Matches(stamp + @"\?\?\?\?,  00000007,  \*ERR,  second$", lines[1]);
            // addBasicEntry leaves out the key and the number.
            Assert.Matches(stamp + "CRIT,  third$", lines[2]);
        }
    }
}
