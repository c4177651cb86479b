/*
 * Reads and writes a line-based "label=value" settings file holding seven entries: useIE, direct,
 * proxy, final, useAuth, username and password. Every getter reopens the file and scans it through
 * getConfigValue, and the yes/no entries become booleans. Any other value throws
 * ConfigFileFormatException. Username and password are stored as uppercase hex of DPAPI-protected
 * bytes, using the machine name as entropy and machine scope. Decrypt also accepts an AES form,
 * and if both fail it returns the text unchanged. set rewrites all seven lines through a temporary
 * file, and a blank argument keeps the value already stored.
 */
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DALSATRA.Ralritor.DisplayKey.Cradle
{
	public class ConnectionEditor
	{
        /// <summary>
        /// Key and IV for the AES fallback in Decrypt; Encrypt never uses them.
        /// </summary>
        private static readonly byte[] nMasterKey = {
                                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        private static readonly byte[] nIV = {
                                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                        0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        private static Encoding CodePage = Encoding.UTF8;
        /// <summary>
        /// Ties DPAPI output to this computer's name, so a value protected on another machine fails
        /// Unprotect here and falls through to the AES path.
        /// </summary>
        private static byte[] AdditionalEntropy = CodePage.GetBytes(System.Environment.MachineName); 
        private static DataProtectionScope DPScope = System.Security.Cryptography.DataProtectionScope.LocalMachine;
        /// <summary>
        /// Marker written for a setting with no value; getConfigValue treats it like an empty value
        /// and throws ValueNotSetException.
        /// </summary>
        private const string EMPTY = "???";
        private const string YES = "yes";
        private const string NO = "no";

		private string filepath;

		public ConnectionEditor( string configFile )
		{
			filepath = configFile;

			// Every argument is non-blank, so set reads nothing from the missing file; username
			// and password are "???", which Encrypt writes back unchanged.
			if( !File.Exists( configFile ) )
			{
				set( YES, YES, EMPTY, EMPTY, NO, EMPTY, EMPTY );
			}
		}
		

		public bool getUseIE()
		{
			string configValue = getConfigValue( "useIE" );

			if( configValue == NO ) return false;
			if( configValue == YES ) return true;
				
			// Any text other than exactly "yes" or "no" lands here, including "Yes" or a value
			// with trailing spaces.
			throw new ConfigFileFormatException();
			
		}
		
		public bool getDirectConnect()
		{
			string configValue = getConfigValue( "direct" );

			if( configValue == NO ) return false;
			if( configValue == YES ) return true;
				
			throw new ConfigFileFormatException();
		}
		
		public string getProxy()
		{
			return getConfigValue( "proxy" );
		}
		
		public string getFinal()
		{
			return getConfigValue( "final" );
		}
		
		public bool getUseAuth()
		{
			string configValue = getConfigValue( "useAuth" );

			if( configValue == NO ) return false;
			if( configValue == YES ) return true;
				
			throw new ConfigFileFormatException();
		}
		
		public string getUsername()
		{
			// getConfigValue throws ValueNotSetException for an unset value before Decrypt runs,
			// so callers see the exception rather than "???".
			return Decrypt( getConfigValue( "username" ) );
		}
		
		public string getPassword()
		{
            return Decrypt ( getConfigValue( "password" ) );
		}

        /// <summary>
        /// Three attempts in order: DPAPI Unprotect of the hex bytes, then AES decryption with zero
        /// padding, then the input returned as-is, so a plain-text value in the file is passed
        /// through.
        /// </summary>
        public static string Decrypt( string encryptedText )
        {
            if (encryptedText == string.Empty || encryptedText == EMPTY) return EMPTY;

            try
            {
                //Decrypting using DPAPI
                byte[] intermediateBytes = ConvertHexStringToByteArray(encryptedText);
                byte[] plainTextBytes = ProtectedData.Unprotect(intermediateBytes, AdditionalEntropy, DPScope);
                return CodePage.GetString(plainTextBytes);
            }
            catch
            {
                try
                {
                    //Decrypting using AES
                    AesCryptoServiceProvider RijndaelCSP = new AesCryptoServiceProvider();
                    // Zero padding leaves trailing NUL bytes after decryption; the TrimEnd below
                    // removes them.
                    RijndaelCSP.Padding = PaddingMode.Zeros;
                    ICryptoTransform DecryptorTransform = RijndaelCSP.CreateDecryptor(nMasterKey, nIV);

                    byte[] inputBytes = ConvertHexStringToByteArray(encryptedText);
                    MemoryStream decryptionMemoryStream = new MemoryStream(inputBytes);
                    byte[] clearTextBytes = new byte[1024];

                    CryptoStream cs = new CryptoStream(decryptionMemoryStream, DecryptorTransform, CryptoStreamMode.Read);

                    // A single Read into a 1024-byte buffer, so at most 1024 decrypted bytes are
                    // returned.
                    int decryptedByteCount = cs.Read(clearTextBytes, 0, clearTextBytes.Length);
                    decryptionMemoryStream.Close();
                    cs.Close();

                    return CodePage.GetString(clearTextBytes, 0, decryptedByteCount).TrimEnd('\0');
                }
                catch
                {
                    return encryptedText;
                }
            }
        }

        /// <summary>
        /// A blank or "???" value stays "???", so an unset credential round-trips through the file
        /// as the unset marker.
        /// </summary>
        public static string Encrypt(string clearText)
        {
            if (clearText == string.Empty || clearText == EMPTY) return EMPTY;
            byte[] originalTextBytes = CodePage.GetBytes(clearText);
            byte[] encryptedTextBytes = ProtectedData.Protect(originalTextBytes, AdditionalEntropy, DPScope);

            return ConvertByteArrayToHexString(encryptedTextBytes, encryptedTextBytes.Length);
        }

        // Some data structure helper methods
        public static string ConvertByteArrayToHexString(byte[] data, int numberOfBytes)
        {
            // BitConverter gives "0A-FF" for {0x0A, 0xFF}; removing the dashes gives "0AFF".
            return BitConverter.ToString(data, 0, numberOfBytes).Replace("-", "").ToUpper();
        }

        /// <summary>
        /// Inverse of the method above: "0AFF" gives {0x0A, 0xFF}. An odd length throws
        /// ConfigFileFormatException, and a non-hex pair makes byte.Parse throw FormatException.
        /// Decrypt catches both.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ConfigFileFormatException();
            }
            byte[] bytes = new byte[hexString.Length / 2];
            int bytesIndex = 0;

            // For each character pair in the passed-in hex string...
            for (int index = 0; index < hexString.Length; index += 2)
            {
                // Extract the character pair
                string twoCharacterString = hexString.Substring(index, 2);
                // Convert the hex character pair into the byte value it represents,
                // and store it in the output array
                bytes[bytesIndex] = byte.Parse(twoCharacterString, NumberStyles.HexNumber);
                bytesIndex++;
            }
            return bytes;
        }
		
		/// <summary>
		/// Returns the text after '=' on the first line whose label matches exactly. Reaching end
		/// of file throws UndefinedLabelException. A value containing '=' splits into more than two
		/// parts and throws ConfigFileFormatException. Example: "final=host:443" gives "host:443".
		/// </summary>
		private string getConfigValue( string label )
		{
			string buffer = "";
			string[] parsedString = new string[2];

			StreamReader sr = new StreamReader( filepath );

			try {
				while( buffer != label )
				{
					buffer = sr.ReadLine();
					
					if( buffer == null )
						throw new UndefinedLabelException();
					
					parsedString  = buffer.Split('=');
					buffer = parsedString[0];
				}
			}
			finally {
				// Closes the reader whether the label was found or an exception was thrown.
				sr.Close();
			}
			
			if( parsedString.Length != 2 )
				throw new ConfigFileFormatException();
		    if (parsedString[1] == EMPTY || parsedString[1] == "")
		        throw new ValueNotSetException();

			return parsedString[1];
		}
		
		/// <summary>
		/// Pass "" to keep a field's current value. A missing useIE, direct or useAuth propagates
		/// its exception. An unset proxy, final, username or password becomes "???".
		/// </summary>
		public void set( string useIE, string direct, string proxy, string final,
							string useAuth, string username, string password )
		{
			// A relative name, resolved against the process's current directory rather than the
			// config file's directory.
			string tempFile = "connect.conf.tmp";

			//  read in current values if blank
			if( useIE == "" ) useIE = getConfigValue( "useIE" );
			
			if( direct == "" ) direct = getConfigValue( "direct" );
               
			if( proxy == "" )
			{
                try { proxy =  getProxy(); }
                catch (ValueNotSetException) { proxy = EMPTY; }
			}
			
			if( final == "" )
			{
				try { final = getFinal(); }
                catch (ValueNotSetException) { final = EMPTY; }
			}
			
			if( useAuth == "" ) useAuth = getConfigValue( "useAuth" );
			
			if( username == "" )
			{
				// The stored credential is decrypted here and re-encrypted on write, so a value
				// stored in the AES form is rewritten in DPAPI form.
				try { username = getUsername(); }
                catch (ValueNotSetException) { username = EMPTY; }
			}

			if( password == "" )
			{
                try { password = getPassword(); }
                catch (ValueNotSetException) { password = EMPTY; }
			}

			StreamWriter sw = File.CreateText( tempFile );

			sw.WriteLine( "useIE="    + useIE );
			sw.WriteLine( "direct="   + direct );
			sw.WriteLine( "proxy="    + proxy );
			sw.WriteLine( "final="    + final );
			sw.WriteLine( "useAuth="  + useAuth );
			sw.WriteLine( "username=" + Encrypt( username ) );
			sw.WriteLine( "password=" + Encrypt( password ) );
			sw.Flush();
			sw.Close();
			
			// The file is fully written and closed before this copy replaces the old config.
			File.Copy( tempFile, filepath, true ); // Overwrite if nessesary
			File.Delete( tempFile );
		}

	}  //class ConnectionEditor
	
	/// <summary>
	/// Thrown when a line or value does not match the expected layout.
	/// </summary>
	public class ConfigFileFormatException : System.Exception{}
	/// <summary>
	/// Thrown when the label is absent from the file.
	/// </summary>
	public class UndefinedLabelException : System.Exception{}
    /// <summary>
    /// Thrown when the label exists but its value is empty or "???".
    /// </summary>
    public class ValueNotSetException : System.Exception{}

} // namespace DALSATRA.Ralritor.DisplayKey.Cradle
