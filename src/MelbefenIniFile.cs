/*
 * Loads SMTP settings from the SMTP section of an ini file through IniFile and exposes them as
 * read-only properties for the mail code in Program.
 */
using System;

namespace Emails4Melbefen
{
    public class MelbefenIniFile
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool Authenticate { get; private set; }
        public bool TLS { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }


        public MelbefenIniFile()
        {
        }

        public void Load(string iniPath)
        {
            var iniFile = new IniFile(iniPath);

            Host = iniFile.Read("Host", "SMTP");
            var sPort = iniFile.Read("Port", "SMTP");
            // A blank Port leaves the value at 0, while a non-numeric one throws FormatException
            // out of Load.
            if (!string.IsNullOrWhiteSpace(sPort)) Port = int.Parse(sPort.Trim());
            // Only the exact string "1" counts as true; "true" or "yes" give false.
            Authenticate = iniFile.Read("Authenticate", "SMTP") == "1";
            TLS = iniFile.Read("TLS", "SMTP") == "1";

            Username = iniFile.Read("Username", "SMTP");
            Password = iniFile.Read("Password", "SMTP");
        }

        /// <summary>
        /// Shows the password only as its length, for example "secret" gives length=6, so the text
        /// can go into error logs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Host:{0}\r\nPort:{1}\r\nAuthenticate:{2}\r\nTLS:{3}\r\nUsername:{4}\r\nPassword: length={5}\r\n",
                Host, Port, Authenticate, TLS, Username, (Password ?? "").Length);
        }
    }
}
