/*
 * Sends plain-text mail through one SMTP client that the static constructor sets up from
 * configuration, before the first call to sendMail. The sender setting holds the address and
 * password joined by a colon. The recipient setting is a semicolon-separated list: its first entry
 * becomes the To address and any later entries become CC addresses.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace EvdeRex
{
    public class Mailer
    {
        private static SmtpClient mailClient;
        private static String mailServerName;
        private static string mailFrom;
        private static String[] mailTo;
        private static string subject = "Test mail";
        private static string accountPsw;
        static Mailer()
        {
            mailClient = null;
            mailServerName = null;
            mailFrom = null;
            mailTo = null;
            subject = "Test mail";
            accountPsw = null;
            CfgManager cfgManager = CfgManager.getInstance();
            mailServerName = cfgManager.MailServerName;

            String[] addressAndPsw = cfgManager.MailFrom.Split(new char[] { ':' }, 2);
            mailFrom = addressAndPsw[0];
            accountPsw = addressAndPsw[1];
            // A null or blank recipient setting leaves mailTo null, which turns sendMail into a
            // no-op.
            if (cfgManager.MailTo != null && cfgManager.MailTo.Trim().Length != 0)
            {
                mailTo = cfgManager.MailTo.Split(';');
            }
            subject = cfgManager.MailSubject;

            // SMTP port 25, switched to TLS (STARTTLS) before the credentials are sent.
            mailClient = new SmtpClient(mailServerName, 25);
            mailClient.UseDefaultCredentials = false;
            mailClient.EnableSsl = true;
            mailClient.Credentials = new NetworkCredential(mailFrom, accountPsw);
        }

        public static void sendMail(string msgBody)
        {
            if (mailTo == null || mailTo.Length == 0) {
                return;
            }
            // The using block disposes the message once Send returns or throws.
            using (var mailMsg = new MailMessage(mailFrom, mailTo[0], subject, msgBody))
            {
                if (mailTo.Length > 1)
                {
                    for (int i = 1; i < mailTo.Length; i++)
                    {
                        // Empty entries are skipped, as from a trailing separator: "a;b;" splits
                        // into "a", "b" and "".
                        if (mailTo[i] == null || mailTo[i].Trim().Length == 0)
                        {
                            continue;
                        }
                        MailAddress address = new MailAddress(mailTo[i]);
                        mailMsg.CC.Add(address);
                    }
                }
                mailClient.Send(mailMsg);
            }
        }
    }
}
