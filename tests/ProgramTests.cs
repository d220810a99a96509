/*
 * Runs the program end to end against two local servers. The static constructor sets up both
 * before any test runs: an SMTP server in this process that lets only user/secret log in and adds
 * each message it accepts to the shared Received list, and the SQL Server stub on a temporary
 * file. Each test queues rows through Dapper and calls the program's entry point by reflection
 * with console output captured. It then checks the exit code, the mail that arrived and the row's
 * status columns. Received is never cleared, and the send test asserts it holds exactly one
 * message.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Emails4Melbefen;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace Emails4Melbefen.Tests
{
    /// <summary>
    /// Runs the program's jobs against an SMTP server in this process that accepts user/secret
    /// and keeps what it receives, and against the SQL Server stand-in on a temporary file.
    /// </summary>
    public class ProgramTests
    {
        private static readonly List<MimeMessage> Received = new List<MimeMessage>();
        private static readonly string Ini = Path.GetTempFileName();
        /// <summary>
        /// Set once in the static constructor to a connection string for the stub's bound port; its
        /// password is also checked to stay out of the stored error text.
        /// </summary>
        private static readonly string Db;

        static ProgramTests()
        {
            // Binding to port 0 makes the system pick a free port; the listener is stopped right
            // away so the SMTP server can bind that same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication(true))
                .Build();
            var services = new ServiceProvider();
            // Only "user" with "secret" passes SMTP login; the INI file holds the right password,
            // yet the tests expect a run given a different password argument to fail.
            services.Add(new DelegatingUserAuthenticator((user, password) => user == "user" && password == "secret"));
            services.Add(new Store());
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
            File.WriteAllText(Ini, "[SMTP]\nHost=127.0.0.1\nPort=" + port + "\nAuthenticate=1\nTLS=0\nUsername=user\nPassword=secret\n");

            // Port 0 lets the stub take any free port, and the connection string below is built
            // from the port it actually bound.
            var standIn = SqlServerStandIn.StandIn.Start(0, Path.GetTempFileName());
            Db = "Data Source=127.0.0.1," + ((IPEndPoint)standIn.LocalEndpoint).Port + ";User ID=sa;Password=dbsecret";
            using var cnn = new SqlConnection(Db);
            // Runs the script eiEmails.sql, read relative to the working directory, on the empty
            // database before any test queues a row.
            cnn.Execute(File.ReadAllText("eiEmails.sql"));
        }

        private class Store : MessageStore
        {
            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // The raw message bytes are parsed with MimeKit so tests can inspect sender, body
                // and attachments; every message is answered OK.
                Received.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        private static (int code, string output) Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The entry point is called by reflection and its return value is cast to int,
                // which is the program's exit code; the second tuple item is everything it wrote
                // to Console.Out.
                return ((int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                // Restoring in finally keeps console output from staying redirected when the entry
                // point throws.
                Console.SetOut(console);
            }
        }

        private static string[] Queue(int id)
        {
            var files = new[] { Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllText(files[0], "first");
            File.WriteAllText(files[1], "second");
            using var cnn = new SqlConnection(Db);
            // The files field "a;;b;" holds an empty entry between the two paths and a trailing
            // separator; the send test expects exactly the two files as attachments, in order.
            cnn.Execute("INSERT INTO eiEmails (emId, emEmailFrom, emEmailFromName, emEmailTo, emEmailSubject, emEmailText, emEmailFiles) "
                + "VALUES (@emId, @emEmailFrom, @emEmailFromName, @emEmailTo, @emEmailSubject, @emEmailText, @emEmailFiles)",
                new TableEmailsItem
                {
                    emId = id, emEmailFrom = "from@example.com", emEmailFromName = "Sender", emEmailTo = "to@example.com",
                    emEmailSubject = "Subject " + id, emEmailText = "line 1\r\nline 2", emEmailFiles = files[0] + ";;" + files[1] + ";"
                });
            return files;
        }

        [Fact]
        public void TestJobAuthenticatesWithThePasswordArgument()
        {
            Assert.Equal(0, Run("/runTEST", Ini, "secret").code);
            Assert.Equal(1, Run("/runTEST", Ini, "wrong").code);
            var (code, output) = Run("test", Ini);
            Assert.Equal(1, code);
            Assert.Contains("Bad argument count", output);
        }

        [Fact]
        public void IniLoadReadsTheSmtpSectionOnly()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "[Other]\nHost=other\nPort=1\nAuthenticate=1\n[smtp]\n Host = mail.example.com \nPort=\nAuthenticate=true\nTLS=1\n");
            var ini = new MelbefenIniFile();
            ini.Load(path);
            // The [Other] values are ignored and [smtp] matches SMTP ignoring case. Host is
            // trimmed, the empty Port reads as 0, "true" for Authenticate reads as false, TLS=1
            // reads as true, and the missing Username reads as "".
            Assert.Equal(("mail.example.com", 0, false, true, ""), (ini.Host, ini.Port, ini.Authenticate, ini.TLS, ini.Username));
        }

        [Fact]
        public void SendJobMailsTheRowWithAttachmentsAndMarksItSent()
        {
            var files = Queue(1);
            Assert.Equal(0, Run("send", Ini, "secret", "1", Db).code);
            var mail = Assert.Single(Received);
            Assert.Equal(("\"Sender\" <from@example.com>", "to@example.com", "Subject 1"), (mail.From.ToString(), mail.To.ToString(), mail.Subject));
            // The CRLF in the row text is expected to become a br tag inside a single paragraph.
            Assert.Equal("<p>line 1<br>line 2</p>", mail.HtmlBody);
            Assert.Equal(files.Select(Path.GetFileName), mail.Attachments.Select(a => ((MimePart)a).FileName));
            var row = Database.GetItem(1);
            Assert.NotNull(row.emSendDate);
            Assert.False(row.emIsError);
        }

        [Fact]
        public void SendJobWithAWrongPasswordMarksTheRowFailed()
        {
            Queue(2);
            Assert.Equal(1, Run("send", Ini, "wrong-password", "2", Db).code);
            var row = Database.GetItem(2);
            Assert.True(row.emIsError);
            // "wrong-password" is 14 characters long, so the stored error shows only the
            // password's length, never the password itself or the database password.
            Assert.Contains("<length=14>", row.emErrorDesc);
            Assert.DoesNotContain("wrong-password", row.emErrorDesc);
            Assert.DoesNotContain("dbsecret", row.emErrorDesc);
            // No row with id 99 is queued, so the job is expected to return 1.
            Assert.Equal(1, Program.MainSendmail(Ini, "secret", 99, Db));
        }
    }
}
