/*
 * Sends a plain-text email over SMTP using the host, port, SSL flag, optional credentials and
 * sender address held in an EmailSettings instance. Recipients come from semicolon-separated
 * lists, and date placeholders are expanded in both subject and body. Any failure is logged and
 * reported as a false return instead of an exception.
 */
using ADPermissionsReporter.Models.Database;
using System;
using System.Net;
using System.Net.Mail;

namespace ADPermissionsReporter.Utils
{
    public class EmailHelper
    {
        /// <summary>
        /// Plain settings holder. A null or empty Username means the SMTP client sends without
        /// explicit credentials.
        /// </summary>
        public class EmailSettings
        {
            public String SMTPAddress { get; set; }
            public Int32 Port { get; set; }
            public Boolean SSL { get; set; }
            public String Username { get; set; }
            public String Password { get; set; }
            public String FromEmail { get; set; }
        }

        /// <summary>
        /// Returns true only after Client.Send completes. Null arguments, bad addresses or SMTP
        /// errors are caught and logged, and give false.
        /// </summary>
        public static Boolean SendEmail(EmailSettings settings, String emailTo, String emailCC, String subject, String message, System.IO.Stream attachment = null, String attachmentName = null)
        {
            try
            {
                using (MailMessage Message = new MailMessage())
                {
                    Message.From = new MailAddress(settings.FromEmail);

                    foreach (String Address in emailTo.Split(';'))
                    {
                        if (!String.IsNullOrWhiteSpace(Address))
                        {
                            Message.To.Add(Address.Trim());
                        }
                    }

                    if (!String.IsNullOrEmpty(emailCC))
                    {
                        foreach (String Address in emailCC.Split(';'))
                        {
                            if (!String.IsNullOrWhiteSpace(Address))
                            {
                                Message.CC.Add(Address);
                            }
                        }
                    }

                    // %DATE% is replaced before %DATETIME% safely, because "%DATETIME%" does not
                    // contain the text "%DATE%". The short date and short date-time formats follow
                    // the current culture.
                    if (subject.Contains("%DATE%"))
                    {
                        subject = subject.Replace("%DATE%", DateTime.Today.ToString("d"));
                    }
                    if (subject.Contains("%DATETIME%"))
                    {
                        subject = subject.Replace("%DATETIME%", DateTime.Now.ToString("g"));
                    }
                    Message.Subject = subject;

                    if (message.Contains("%DATE%"))
                    {
                        message = message.Replace("%DATE%", DateTime.Today.ToString("d"));
                    }
                    if (message.Contains("%DATETIME%"))
                    {
                        message = message.Replace("%DATETIME%", DateTime.Now.ToString("g"));
                    }
                    Message.Body = message;
                    Message.IsBodyHtml = false;

                    using (SmtpClient Client = new SmtpClient(settings.SMTPAddress, settings.Port))
                    {
                        if (!string.IsNullOrEmpty(settings.Username))
                        {
                            Client.Credentials = new NetworkCredential(settings.Username, settings.Password);
                        }

                        Client.EnableSsl = settings.SSL;

                        if (attachment != null)
                        {
                            // The stream is rewound because a caller that has just written to it
                            // would leave its position at the end, and the attachment would then
                            // read no content.
                            attachment.Seek(0, System.IO.SeekOrigin.Begin);
                            Message.Attachments.Add(new Attachment(attachment, attachmentName));
                        }

                        Client.Send(Message);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalLogger.LogError(ex, "Unexpected error while sending email.");
                return false;
            }
        }
   }
}
