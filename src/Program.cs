/*
 * Command-line tool that either tests an SMTP connection or sends one queued email row. Main picks
 * the mode from the argument count and the suffix of the first argument. MainSendmail reads the
 * row via Database, builds a MimeKit message, sends it with MailKit using settings from
 * MelbefenIniFile, then writes the send date or error details back to the same row. The SMTP
 * password comes from the command line, not from the ini file's Password. The result is returned
 * as the process exit code.
 */
using System;
using System.Runtime.InteropServices;

namespace Emails4Melbefen
{
    [ComVisible(true)]
    public class Program
    {
        /// <summary>
        /// Exit codes: 0 for success, 1 for any failure.
        /// </summary>
        private static int RESULT_OK = 0;
        private static int RESULT_ERROR = 1;

        public static int MainSendmail(string iniPath, string smtpPwd, int id, string dbString)
        {
            Database.ConnectionString = dbString;
            var itemMail = Database.GetItem(id);
            // Null covers both a missing row and a database error; nothing is written back in that
            // case.
            if (itemMail == null)
            {
                Console.WriteLine("Row " + id + " of eiEmails could not be read");
                return RESULT_ERROR;
            }

            var ini = new MelbefenIniFile();
            try
            {
                ini.Load(iniPath);
                var message = new MimeKit.MimeMessage();
                message.From.Add(new MimeKit.MailboxAddress(itemMail.emEmailFromName, itemMail.emEmailFrom));
                message.To.Add(new MimeKit.MailboxAddress(null, itemMail.emEmailTo));
                message.Subject = itemMail.emEmailSubject;

                // Replaces a null text with an empty one so the Replace call below does not throw.
                itemMail.emEmailText = itemMail.emEmailText ?? "";
                // Only CRLF pairs become line breaks and the text is not HTML-escaped, for example
                // "Hi\r\nBye" gives "<p>Hi<br>Bye</p>".
                var bodyPart = new MimeKit.TextPart("html")
                {
                    Text = "<p>" + itemMail.emEmailText.Replace("\r\n", "<br>") + "</p>"
                };

                using var multipart = new MimeKit.Multipart("mixed");
                multipart.Add(bodyPart);

                if (!string.IsNullOrEmpty(itemMail.emEmailFiles))
                {
                    // The field holds semicolon-separated paths, for example "a.pdf;b.txt;" gives
                    // a.pdf and b.txt. A path that cannot be opened throws into the catch below,
                    // so no mail is sent.
                    var files = itemMail.emEmailFiles
                        .TrimEnd(new []{';'})
                        .Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var filePath in files)
                    {
                        var attachment = new MimeKit.MimePart("application", "octet-stream")
                        {
                            Content = new MimeKit.MimeContent(System.IO.File.OpenRead(filePath), MimeKit.ContentEncoding.Default),
                            ContentDisposition = new MimeKit.ContentDisposition(MimeKit.ContentDisposition.Attachment),
                            ContentTransferEncoding = MimeKit.ContentEncoding.Base64,
                            FileName = System.IO.Path.GetFileName(filePath)
                        };

                        multipart.Add(attachment);
                    }
                }
                message.Body = multipart;

                // Send the email.
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    client.Connect(ini.Host, ini.Port, ini.TLS);
                    // Removing XOAUTH2 makes Authenticate pick a password-based mechanism.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");

                    if (ini.Authenticate)
                    {
                        client.Authenticate(ini.Username, smtpPwd);
                    }

                    client.Send(message);
                    client.Disconnect(true);
                }

                // Local time is stored. The result of UpdateItem is not checked, so OK is returned
                // even if the write fails.
                itemMail.emSendDate = DateTime.Now;
                itemMail.emIsError = false;
                Database.UpdateItem(itemMail);
                return RESULT_OK;

            }
            catch (Exception e)
            {
                // Builds the diagnostic text stored on the row: message, stack trace, the
                // arguments with passwords reduced to lengths, and the ini settings.
                itemMail.emIsError = true;
                itemMail.emErrorDesc = e.Message + "\r\n" + e.StackTrace;
                var dbArgs = new System.Data.SqlClient.SqlConnectionStringBuilder(dbString);
                dbArgs.Password = "<length=" + dbArgs.Password.Length + ">";
                itemMail.emErrorDesc += string.Format("\r\n\r\nArgs: MainSendmail(<{0}>,<length={1}>, <{2}>, <{3}> )", iniPath, (smtpPwd??"").Length, id, dbArgs);
                itemMail.emErrorDesc += "\r\n\r\nIniFile:\r\n";
                if(ini != null) itemMail.emErrorDesc += ini.ToString();
                Console.WriteLine(e.Message);
                Database.UpdateItem(itemMail);
                return RESULT_ERROR;
            }
        }

        /// <summary>
        /// Connects and optionally authenticates without sending anything, so it checks the ini
        /// settings and password on their own.
        /// </summary>
        public static int MainTestConnection(string iniPath, string smtpPwd)
        {
            
            var ini = new MelbefenIniFile();
            try
            {
                ini.Load(iniPath);

                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    client.Connect(ini.Host, ini.Port, ini.TLS);

                    if (ini.Authenticate)
                    {
                        client.Authenticate(ini.Username, smtpPwd);
                    }
                    client.Disconnect(true);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (ini != null) Console.WriteLine("\r\nIniFile:\r\n" + ini.ToString());
                return RESULT_ERROR;
            }
            return RESULT_OK;
        }


        static int Main(string[] args)
        {
            try
            {
                // The match ignores case and only checks the ending, so "test", "xtest" or
                // "smtptest" all select this mode.
                if (args.Length == 3 && args[0].ToLowerInvariant().EndsWith("test"))
                    return MainTestConnection(args[1], args[2]);
                // The id must parse as an int; a FormatException is caught below and yields an
                // error code.
                if (args.Length == 5 && args[0].ToLowerInvariant().EndsWith("send"))
                    return MainSendmail(args[1], args[2], int.Parse(args[3]), args[4]);

                Console.WriteLine("Bad argument count");
                // A first argument starting with "x" waits for a key press so the message stays
                // visible.
                if (args.Length>0 && args[0].ToLowerInvariant().StartsWith("x")) Console.ReadKey();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return RESULT_ERROR;
        }
    }
}
