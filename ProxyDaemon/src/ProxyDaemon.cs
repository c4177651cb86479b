using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
	public class ProxyDaemon
	{
        /// <summary>
        /// Both paths depend on an "InstallDir" entry in the application's configuration file.
        /// </summary>
        private static readonly string PROXY_CONFIG_PATH = ConfigurationManager.AppSettings["InstallDir"] + "/connect.conf";
        private static readonly string DAEMON_LOG_PATH = ConfigurationManager.AppSettings["InstallDir"] + "/DaemonLog.txt";
        public const int LOCAL_PORT = 8310;

        static Socket listenSocket;
        static Socket localSocket;
        static Socket proxySocket;

        public ConnectionEditor configEditor;
        public static Logger daemonLog;

        public ProxyDaemon(string configFile)
        {
            configEditor = new ConnectionEditor(configFile);
        }

        public static void Main()
        {
			// The ConnectionEditor constructor creates the config file with defaults if it is
			// missing.
			ProxyDaemon proxy = new ProxyDaemon( PROXY_CONFIG_PATH );
			Console.WriteLine( "PROXY DAEMON: initializing..." );
            daemonLog = new Logger( DAEMON_LOG_PATH );
            daemonLog.addBasicEntry( Logger.Severity.Info, "Starting daemon" );
			proxy.init();

			while( true )
			{
                // Any failure ends only the current session; it is logged and the loop accepts the
                // next client, with listenSocket left open.
                try
                {
                    string destination;
                    int port;

                    Console.WriteLine("Waiting for local connection...");
                    proxy.blockForConnection();
                    Console.WriteLine("Connected.  Determining final destination...");
                    proxy.determineDestination(out destination, out port);
                    Console.Write("Destination determined: ");
                    Console.WriteLine(destination + ":" + port.ToString());
                    Console.WriteLine("Connecting to proxy...");
                    daemonLog.addBasicEntry(Logger.Severity.Info, "Connecting to proxy");
                    proxy.connectToProxy();
                    Console.WriteLine("Setting up final destination...");
                    daemonLog.addBasicEntry(Logger.Severity.Debug, "Final: " + destination + ":" + port.ToString());
                    proxy.requestDestination(destination, port);

                    proxy.transferData();
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("Caught exception: " + e.ToString());
                    Console.WriteLine();
                    daemonLog.addBasicEntry(Logger.Severity.Error, e.ToString());
                }
                finally
                {
                    // Sockets are closed after every session, failed or not.
                    if (proxySocket != null) proxySocket.Close();
                    // Nulls are possible when a session fails before the socket was created.
                    if (localSocket != null) localSocket.Close();
                }
			}

		}  // Main()


        //Handles binding and start listening
        public void init()
        {
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            IPAddress localhost = IPAddress.Parse("127.0.0.1");
            IPEndPoint local = new IPEndPoint(localhost, LOCAL_PORT);
            listenSocket.Bind(local);
            // Up to 8 pending connections may queue while a session runs, since sessions are
            // handled one at a time.
            listenSocket.Listen(8);
        }

        public void blockForConnection()
        {
            localSocket = listenSocket.Accept(); //Block for connections
        }

        // for CONNECT method
        public void determineDestination(out string dest, out int port)
        {
            // Expects "host:port", for example "example.org:443", which gives dest "example.org"
            // and port 443. More or fewer than one colon throws DestinationFormatException, and a
            // non-numeric port makes int.Parse throw.
            string connectUrl = configEditor.getFinal();

            string[] destAndPort = connectUrl.Split(':');
            if (destAndPort.Length != 2)
                throw new DestinationFormatException();

            port = int.Parse(destAndPort[1]);
            dest = destAndPort[0];
        }

        public void connectToProxy()
        {
            proxySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            int proxyPort;
            IPAddress proxyAddress = getProxyAddress(out proxyPort);

            IPEndPoint proxyEndPoint = new IPEndPoint(proxyAddress, proxyPort);

            proxySocket.Connect(proxyEndPoint);
        }

        public IPAddress getProxyAddress(out int port)
        {
            string proxyFromConfigFile = configEditor.getProxy();

            string[] destAndPort = proxyFromConfigFile.Split(':');
            if (destAndPort.Length != 2)
                throw new ProxyFormatException();

            port = int.Parse(destAndPort[1]);

            // Uses the first address DNS returns for the proxy host.
            return Dns.GetHostByName(destAndPort[0]).AddressList[0];
        }

        public void requestDestination(string dest, int port)
        {
            int dataSize;

            // The proxy socket must already be connected by connectToProxy.
            string request = constructConnectRequest(dest, port);
            // request now needs to be translated to byte stream
            byte[] AuthReqBytes = System.Text.Encoding.ASCII.GetBytes(request);

            proxySocket.Send(AuthReqBytes, AuthReqBytes.Length, SocketFlags.None);

            Console.WriteLine("Waiting for response...");
            // get response
            byte[] serverResponse = new byte[1024];
            // A single Receive of at most 1024 bytes, large enough for the whole reply (tinyproxy's
            // is 70 bytes), so none of it is later relayed to the client.
            dataSize = proxySocket.Receive(serverResponse);

            // Decodes the whole 1024-byte buffer, not just dataSize bytes. Only the prefix is
            // tested below, so the unused zero bytes do not affect the check.
            String response = System.Text.Encoding.UTF8.GetString(serverResponse);
            // Only the status code, after the first space of the status line, must be "200".
            if (!response.Substring(response.IndexOf(' ') + 1).StartsWith("200"))
            {
                throw new FinalConnectionFailedException();
            }

            Console.WriteLine("Received {0} bytes", dataSize);
            Console.WriteLine(response);
        }

        public string constructConnectRequest(string dest, int port)
        {
            // prepare Authorization header if required
            string encodedAuth = "";
            // Each getUseAuth call rereads the config file.
            if (configEditor.getUseAuth())
            {
                string username = configEditor.getUsername();
                string password = configEditor.getPassword();
                encodedAuth = encodeAuthInfo(username, password);
            }

            // form CONNECT command to HTTP Proxy
            string request = "";
            request += "CONNECT " + dest + ":" + port.ToString() + " HTTP/1.1\r\n";
            if (configEditor.getUseAuth())
            {
                request += "Proxy-Authorization: " + encodedAuth + "\r\n";
            }

            request += "User-Agent: Mozilla/5.0 (X11; U; Linux i686; en-US; rv:1.7.6)\r\n";
            request += "Proxy-Connection: keep-alive\r\n";
            // Host carries only the name, without the port.
            request += "Host: " + dest + "\r\n\r\n";

            Console.WriteLine("\r\nSending:");
            // encodedAuth already begins with "Basic ", so the console shows "Proxy-Authorization:
            // Basic ********" instead of the credentials.
            Console.Write(encodedAuth.Length > 0 ? request.Replace(encodedAuth, "Basic ********") : request);

            return request;
        }

        // Prepare the Basic authentication value from username and password
        public string encodeAuthInfo(string userName, string password)
        {
            // For user "user" and password "pass" the result is "Basic dXNlcjpwYXNz". ASCII
            // encoding turns any non-ASCII character into '?'.
            string authentication = userName + ":" + password;

            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(authentication);

            return "Basic " + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Polls both sockets every 10 ms instead of blocking, moving at most 1024 bytes per
        /// direction per pass. Any traffic resets the countdown to 15000; each idle pass subtracts
        /// 10, so about 15 s without data in either direction ends the session. A peer that closes
        /// its side is not detected directly; the loop ends when the timer runs out.
        /// </summary>
        public void transferData()
        {
            int dataSize = 0;
            byte[] buffer = new byte[1024];
            int timeOut = 15000;
            int bytesClient = 0;
            int bytesProxy = 0;

            try
            {
                while (timeOut > 0)
                {
                    // send data from local client to remote server
                    dataSize = Math.Min(localSocket.Available, buffer.Length);
                    if (dataSize > 0)
                    {
                        Console.WriteLine("Forwarding {0} bytes from client", dataSize);
                        dataSize = localSocket.Receive(buffer, dataSize, SocketFlags.None);
                        bytesClient += dataSize;
                        // transfer the data
                        proxySocket.Send(buffer, dataSize, SocketFlags.None);
                        timeOut = 15000;
                    }

                    // retrieve data from remote server
                    dataSize = Math.Min(proxySocket.Available, buffer.Length);
                    if (dataSize > 0)
                    {
                        Console.WriteLine("Retrieving {0} bytes from server", dataSize);
                        // read the data
                        dataSize = proxySocket.Receive(buffer, dataSize, SocketFlags.None);
                        bytesProxy += dataSize;
                        // transfer the data
                        localSocket.Send(buffer, dataSize, SocketFlags.None);
                        timeOut = 15000;
                    }

                    timeOut -= 10;
                    Thread.Sleep(10);
                }
                Console.WriteLine("Timer expired.  Closing ports.");
                daemonLog.addBasicEntry(Logger.Severity.Info, "Timer expired");
            }
            catch (SocketException)
            {
                Console.WriteLine("Caught Socket Exception.  Closing ports");
                daemonLog.addBasicEntry(Logger.Severity.Error, "Socket exception");
            }
            finally
            {
                // Logged on every exit path, including after a socket error.
                daemonLog.addBasicEntry(Logger.Severity.Info, "Bytes from client: " + bytesClient + "; Bytes from proxy: " + bytesProxy);
            }
        }

	}  //class ProxyDaemon

    /// <summary>
    /// Thrown when the proxy setting is not "host:port".
    /// </summary>
    public class ProxyFormatException: System.Exception {}
    /// <summary>
    /// Thrown when the final setting is not "host:port".
    /// </summary>
    public class DestinationFormatException: System.Exception {}
    /// <summary>
    /// Thrown when the proxy's status code is not 200.
    /// </summary>
    public class FinalConnectionFailedException : System.Exception { }
}
