/*
 * Reads a control file whose first line holds SMTP account settings and whose later lines each
 * describe one email, then sends those emails and writes a log file named in the settings line.
 * Main picks the control file path and hands it to EmailTxt, which does all the work. For each
 * email line, EmailTxt builds a MailMessage by setting the sender, subject, body, attachments and
 * recipients in that order. The first step that throws is logged, and the loop moves on to the
 * next line. SMTP send failures are logged and processing continues, but any other unhandled
 * exception ends the run in the outer catch.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace mailsend
{
    [StandardModule()]
    sealed class Module1
    {
        [STAThread()]
        public static void Main()
        {
            // Used when no argument is given; the leading backslash makes the path start at the
            // root of the current drive.
            string EmailTxtFile = "\\Emails\\Email.Txt";
            if (My.MyProject.Application.CommandLineArgs.Count > 0)
            {
                // Only the first argument is read; any further arguments are ignored.
                EmailTxtFile = My.MyProject.Application.CommandLineArgs[0];
            }

            EmailTxt(EmailTxtFile);
        }

        /// <summary>
        /// Expects the control file to hold a "~"-separated settings line, then one "|"-separated
        /// line per email; errors are reported on the console and in the log rather than thrown to
        /// the caller.
        /// </summary>
        public static void EmailTxt(string EmailTxtFile)
        {

            string LogFile = null;
            try
            {
                string data = null;
                string[] wtexts = null;
                using System.IO.StreamReader sr = new System.IO.StreamReader(EmailTxtFile);
                data = sr.ReadLine();
                // The header line is split on "~" into five fields: account, password, server,
                // port and log path. If there are fewer fields, indexing throws and the outer
                // catch reports the error.
                wtexts = Strings.Split(data, "~");
                string[] columns = new string[] { };
                string username = wtexts[0];
                string password = wtexts[1];
                string smtpserver = wtexts[2];
                // A non-numeric port throws here, before the log file is opened, so the failure
                // only shows on the console.
                int PortNumber = Conversions.ToInteger(wtexts[3]);
                // The writer below opens this path with append set to false, so each run
                // overwrites the previous log.
                LogFile = wtexts[4];

                using System.IO.StreamWriter LogFileWriter = new System.IO.StreamWriter(LogFile, false);

                // Peek returns -1 at end of stream, so the loop reads every remaining line after
                // the settings line.
                while (sr.Peek() > -1)
                {
                    data = sr.ReadLine();
                    // Any extra "|" splits the line further, so a "|" inside the body cuts it
                    // short; columns after the fourth are ignored. The length check below silently
                    // skips blank lines and any line of five characters or fewer, such as "a|b|c".
                    columns = Strings.Split(data, "|");
                    // first column has receiver email ids separated by ~
                    // second column has attachment file names separated by ~
                    // third column has subject content
                    // fourth column has body text

                    if (data.Length > 5)
                    {
                        // process email  
                        using System.Net.Mail.MailMessage SmtpMessage = new System.Net.Mail.MailMessage();
                        // Mono's MailMessage.Dispose leaves the attachments open, so their files
                        // are closed through the collection too, on every path out of this email.
                        using System.Net.Mail.AttachmentCollection SmtpAttachments = SmtpMessage.Attachments;

                        try
                        {
                            // The account name from the settings line doubles as the From address,
                            // so every email on this run fails this step if it is not a valid
                            // address.
                            SmtpMessage.From = new System.Net.Mail.MailAddress(username);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("sender id is not valid " + username.ToString());
                            LogFileWriter.WriteLine("sender id is not valid " + username.ToString());
                            // Leaving through continue disposes the message and its attachment
                            // collection before the next line is read.
                            continue;
                        }

                        try
                        {
                            // A line with fewer than three columns throws an index error here and
                            // is skipped.
                            SmtpMessage.Subject = columns[2];
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("subject column is not valid " + data);
                            LogFileWriter.WriteLine("subject column is not valid " + data);
                            continue;
                        }

                        try
                        {
                            // Each "^" becomes a line break, so "Hi^Thanks" is sent as two lines.
                            string msgbody = columns[3].Replace("^", Environment.NewLine);
                            SmtpMessage.Body = msgbody;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("mail body is not valid " + data);
                            LogFileWriter.WriteLine("mail body is not valid " + data);
                            continue;
                        }


                        try
                        {
                            // A blank or whitespace-only second column means the email is sent
                            // with no attachments.
                            if (columns[1].Trim().Length > 0)
                            {
                                // attachments available
                                var attachments = Strings.Split(columns[1], "~");
                                {
                                    for (int filecnt = 0; filecnt < attachments.Length; filecnt++)
                                    {
                                        // Names are trimmed before the existence check and before
                                        // attaching, so "a.pdf ~ b.pdf" finds both files.
                                        if (System.IO.File.Exists(Strings.Trim(attachments[filecnt])))
                                        {
                                            LogFileWriter.WriteLine("attaching " + attachments[filecnt]);
                                            System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(Strings.Trim(attachments[filecnt]));
                                            LogFileWriter.WriteLine("attached " + attachments[filecnt]);
                                            SmtpMessage.Attachments.Add(attachment);
                                            LogFileWriter.WriteLine("attached in mymail " + attachments[filecnt]);
                                        }
                                        else
                                        {
                                            // A missing file is only logged, and the email is
                                            // still sent without it.
                                            LogFileWriter.WriteLine("file not found " + attachments[filecnt]);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any attachment that was already opened is released when the message
                            // and collection are disposed on continue.
                            Console.WriteLine("attachments not valid " + columns[1].ToString());
                            LogFileWriter.WriteLine("attachments not valid " + columns[1].ToString());
                            continue;
                        }


                        // check the multiple receivers email ids
                        try
                        {
                            // Attachments are opened before the recipients are checked, so a line
                            // with bad recipients still opens its files first.
                            var receivers = Strings.Split(columns[0], "~");
                            bool IsItemAdded = false;
                            {
                                for (int rc = 0; rc < receivers.Length; rc++)
                                {
                                    string rid = receivers[rc];
                                    if (rid.Contains("@"))
                                    {
                                        SmtpMessage.To.Add(Strings.Trim(receivers[rc]));
                                        IsItemAdded = true;
                                    }
                                }
                            }

                            // The email is skipped only when no entry was added at all.
                            if (IsItemAdded == false)
                            {
                                Console.WriteLine("Receiver Email id not valid " + columns[0].ToString());
                                LogFileWriter.WriteLine("Receiver Email id not valid " + columns[0].ToString());
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Receiver Email id not valid " + columns[0].ToString());
                            LogFileWriter.WriteLine("Receiver Email id not valid " + columns[0].ToString());
                            continue;
                        }

                        // send message
                        try
                        {
                            // A new client is created for each email, always with SSL on and with
                            // the credentials from the settings line.
                            var SmtpClient = new System.Net.Mail.SmtpClient(smtpserver);
                            SmtpClient.Port = PortNumber;
                            SmtpClient.Credentials = new System.Net.NetworkCredential(username, password);
                            SmtpClient.EnableSsl = true;
                            // This console line is printed before the send, but the log line below
                            // is written only after the send succeeds.
                            Console.WriteLine("Sending email to " + columns[0].ToString() + "  " + columns[2]);
                            SmtpClient.Send(SmtpMessage);
                            LogFileWriter.WriteLine("Email Sent " + columns[0].ToString() + " " + columns[2]);
                        }
                        catch (System.Net.Mail.SmtpException ex)
                        {
                            // Only SmtpException is handled here; other exceptions from Send reach
                            // the outer catch and stop the remaining lines.
                            Console.WriteLine("Email Sending Failed " + columns[0].ToString());
                            LogFileWriter.WriteLine("Email Sending Failed " + columns[0]);
                        }
                    }
                }
                // These close calls run on a normal finish. After an outer exception the using
                // declarations close both streams, so the log keeps the lines written before it.
                sr.Close();
                LogFileWriter.Close();
            }
            catch (Exception ex)
            {
                // Every failure outside the per-email handlers ends up here. Only an input file that
                // is not there is reported as missing; any other failure prints its own message.
                if (System.IO.File.Exists(EmailTxtFile))
                {
                    Console.WriteLine("Unable to process " + EmailTxtFile + " " + ex.Message);
                }
                else
                {
                    Console.WriteLine("Unable to find " + EmailTxtFile);
                }
            }
        }
    }
}
