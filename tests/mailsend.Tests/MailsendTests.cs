using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace mailsend.Tests
{
    /// <summary>
    /// Starts the stand-in for the mail server once for all tests, on a free loopback port with a
    /// folder of its own, and makes Mono trust its certificate.
    /// </summary>
    public sealed class MailServer : IDisposable
    {
        /// <summary>
        /// The solution folder, found by walking up from the test output folder until mailsend.slnx
        /// is present; if no folder up to the root holds it, GetDirectoryName yields null and
        /// Path.Combine throws.
        /// </summary>
        public readonly string Root;
        public readonly string Configuration;
        /// <summary>
        /// Where the server writes cert.pem and one .eml per message; it is shared by all tests, so
        /// Run compares its contents before and after.
        /// </summary>
        public readonly string Folder;
        public readonly int Port;
        private readonly Process Server;

        public MailServer()
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            Root = output.FullName;
            while (!File.Exists(Path.Combine(Root, "mailsend.slnx")))
            {
                Root = Path.GetDirectoryName(Root);
            }
            Folder = Directory.CreateTempSubdirectory("mailsend-server").FullName;
            // Binding to port 0 lets the system pick a free loopback port; the probe is stopped so
            // the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // bin/<configuration>/net10.0: the program and the stand-in are built in the same one.
            Configuration = output.Parent.Name;
            // Arguments are in the server's order: port, folder, user, password. The user and
            // password must match Header's defaults, or logins are refused.
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(Root, "stubs", "smtp", "bin", Configuration, "net10.0", "smtp.dll"), Port.ToString(), Folder, "me@example.com", "secret" }) { RedirectStandardOutput = true };
            start.Environment["OPENSSL_CONF"] = Path.Combine(Root, "stubs", "smtp", "openssl.cnf");
            Server = Process.Start(start);
            // Blocks until the server's first output line, which it prints once the endpoint is
            // bound, so no test connects too early.
            string line = Server.StandardOutput.ReadLine();
            Assert.StartsWith("listening", line);
            // The server wrote cert.pem before it started listening, so it exists here; waiting
            // for cert-sync means Mono trusts the certificate before any test runs.
            Process.Start("cert-sync", new[] { "--user", Path.Combine(Folder, "cert.pem") }).WaitForExit();
        }

        public void Dispose()
        {
            Server.Kill();
        }
    }

    public sealed class MailsendTests : IClassFixture<MailServer>
    {
        private readonly MailServer Server;
        /// <summary>
        /// xUnit builds a new test class instance per test, so each test gets its own folder for
        /// Email.Txt, attachments and mail.log.
        /// </summary>
        private readonly string WorkFolder = Directory.CreateTempSubdirectory("mailsend-run").FullName;

        public MailsendTests(MailServer Server)
        {
            this.Server = Server;
        }

        private string Header(string password = "secret", string account = "me@example.com", string port = null)
        {
            return account + "~" + password + "~localhost~" + (port ?? Server.Port.ToString()) + "~mail.log";
        }

        /// <summary>
        /// Runs mailsend under Mono in the work folder, as its users do, and returns what it
        /// printed, its log and the messages the server received during the run. The run may open
        /// few files, so that files it leaves open soon make it fail.
        /// </summary>
        private (string Printed, string Log, List<string> Delivered) Run(params string[] args)
        {
            var before = Directory.GetFiles(Server.Folder, "*.eml").ToHashSet();
            // prlimit caps the Mono process at 32 open file descriptors.
            var start = new ProcessStartInfo("prlimit", new[] { "--nofile=32", "mono", Path.Combine(Server.Root, "src", "bin", Server.Configuration, "net48", "mailsend.exe") }.Concat(args)) { RedirectStandardOutput = true, WorkingDirectory = WorkFolder };
            // Lets Mono resolve Windows-style paths, with backslashes and any letter case, on this
            // file system.
            start.Environment["MONO_IOMAP"] = "all";
            using Process mailsend = Process.Start(start);
            // Reading all output before waiting keeps a full pipe from stalling the process; the
            // run fails after 60 seconds.
            string printed = mailsend.StandardOutput.ReadToEnd();
            Assert.True(mailsend.WaitForExit(60000));
            string LogFile = Path.Combine(WorkFolder, "mail.log");
            // Null when mailsend never created its log, as when the header cannot be used.
            string log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : null;
            var delivered = Directory.GetFiles(Server.Folder, "*.eml").Where(f => !before.Contains(f)).Select(File.ReadAllText).ToList();
            return (printed, log, delivered);
        }

        private (string Printed, string Log, List<string> Delivered) Send(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(WorkFolder, "Email.Txt"), lines);
            return Run("Email.Txt");
        }

        private static string Find(List<string> delivered, string subject)
        {
            return Assert.Single(delivered, m => m.Contains("Subject: " + subject + "\r\n"));
        }

        [Fact]
        public void SendsEachEmailWithReceiversAttachmentsAndBody()
        {
            File.WriteAllText(Path.Combine(WorkFolder, "x.txt"), "first file");
            File.WriteAllText(Path.Combine(WorkFolder, "y.txt"), "second file");
            // Receivers and attachments are separated by "~ ", and ^ in the body becomes a line
            // break; an empty attachment field sends none.
            var result = Send(Header(), "a@x.org~ b@x.org|x.txt~ y.txt|Two files|Line one^Line two", "c@x.org||Plain|Just text");

            Assert.Equal(2, result.Delivered.Count);
            string first = Find(result.Delivered, "Two files");
            Assert.Contains("To: a@x.org, b@x.org\r\n", first);
            Assert.Contains("Line one\r\nLine two", first);
            Assert.Contains("filename=x.txt", first);
            Assert.Contains(Convert.ToBase64String("first file"u8.ToArray()), first);
            Assert.Contains("filename=y.txt", first);
            Assert.Contains(Convert.ToBase64String("second file"u8.ToArray()), first);
            string second = Find(result.Delivered, "Plain");
            Assert.Contains("To: c@x.org\r\n", second);
            Assert.Contains("Just text", second);
            Assert.Contains("Email Sent a@x.org~ b@x.org Two files", result.Log);
            Assert.Contains("Email Sent c@x.org Plain", result.Log);
        }

        [Fact]
        public void SkipsFaultyEmailsAndSendsTheRest()
        {
            File.WriteAllText(Path.Combine(WorkFolder, "x.txt"), "kept file");
            // From the second line on: a receiver that is not an address, a missing subject, a
            // missing body, a missing attachment that is still sent without it, and a line with
            // one field that is passed over silently.
            var result = Send(new[] { Header(),
                "nobody~ nowhere|| No receiver|body",
                "a@x.org|",
                "a@x.org||No body",
                "a@x.org|missing.txt|Missing file|body",
                "a@b.c" }
                // Skipped emails with an attachment each, more than the run may keep open.
                .Concat(Enumerable.Repeat("nobody|x.txt|Skipped|body", 40))
                .Append("d@x.org|x.txt|Good|body").ToArray());

            Assert.Contains("Receiver Email id not valid nobody~ nowhere", result.Log);
            // The trailing \n shows the log quotes the input line as written.
            Assert.Contains("subject column is not valid a@x.org|\n", result.Log);
            Assert.Contains("mail body is not valid a@x.org||No body", result.Log);
            Assert.Contains("file not found missing.txt", result.Log);
            Assert.DoesNotContain("a@b.c", result.Log);
            // Only Missing file and Good reach the server.
            Assert.Equal(2, result.Delivered.Count);
            Assert.DoesNotContain("filename=", Find(result.Delivered, "Missing file"));
            string good = Find(result.Delivered, "Good");
            Assert.Contains("To: d@x.org\r\n", good);
            Assert.Contains("filename=x.txt", good);
        }

        [Fact]
        public void RefusesASenderThatIsNotAnAddress()
        {
            var result = Send(Header(account: "me"), "a@x.org||One|body", "b@x.org||Two|body");

            // Splitting on the message gives one more piece than it occurs, so a count of 2 means
            // one message for each email.
            Assert.Equal(2, result.Log.Split("sender id is not valid me").Length - 1);
            Assert.Empty(result.Delivered);
        }

        [Fact]
        public void ReportsAFailedSendWhenTheLoginIsRefused()
        {
            var result = Send(Header(password: "wrong"), "a@x.org||One|body");

            Assert.Contains("Email Sending Failed a@x.org", result.Log);
            Assert.DoesNotContain("Email Sent", result.Log);
            Assert.Empty(result.Delivered);
        }

        [Fact]
        public void ReportsInputThatCannotBeRead()
        {
            // With no argument, mailsend looks for \Emails\Email.Txt.
            Assert.Contains("Unable to find nothere.txt", Run("nothere.txt").Printed);
            Assert.Contains("Unable to find \\Emails\\Email.Txt", Run().Printed);

            // A port that is not a number fails before the log is opened, so there is no log and
            // nothing is sent.
            var result = Send(Header(port: "smtp"), "a@x.org||One|body");
            Assert.Contains("Unable to process Email.Txt Conversion from string \"smtp\"", result.Printed);
            Assert.Null(result.Log);
            Assert.Empty(result.Delivered);

            // A failure after the log is opened keeps the lines written before it.
            File.WriteAllText(Path.Combine(WorkFolder, "x.txt"), "file");
            // Port 0 is only rejected when sending, after the attachment line has been logged.
            result = Send(Header(port: "0"), "a@x.org|x.txt|One|body");
            Assert.Contains("Unable to process Email.Txt", result.Printed);
            Assert.Contains("attaching x.txt", result.Log);
            Assert.Empty(result.Delivered);
        }
    }
}
