using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Web;

namespace BauzeitenplanMailOpener
{
    class Program
    {
        static string emlPath = Path.Combine(Path.GetTempPath(), "maildrop");

        static void Main(string[] args)
        {
            Directory.CreateDirectory(emlPath);

            // Drafts from earlier runs are cleared here rather than after opening, because the
            // mail program may still be reading this run's files.
            deleteOldFiles();

            // Expected arguments are recipients, subject, body, version type and an optional
            // attachment path. Fewer than four exits with code 1.
            if (args.Length < 4)
            {
                Environment.Exit(1);
            }

            // Always pass the recipient first and the subject as second arg! (notice used to position on the body.(Blindfenster for the "notice"))
            var recipients = args[0].Split(';').Where(x => IsValidMail(x)).ToList();
            var subject = HttpUtility.UrlDecode(args[1]);
            // The body is URL-decoded first, then HTML-decoded.
            var body = HttpUtility.HtmlDecode(HttpUtility.UrlDecode(args[2]));
            // Throws on a non-numeric fourth argument.
            var versionType = int.Parse(args[3]);
            string attachmentFile = null;



            // Only version 0 strips the notice span.
            if (versionType == 0) // is independent.
            {
                body = RemoveNoticeFromBody(body);
            }

            // The attachment is used only when exactly five arguments are given and the file
            // exists; otherwise it is ignored without error.
            if (args.Length == 5 && File.Exists(args[4]))
            {
                attachmentFile = args[4];
            }

            foreach (string recipient in recipients)
            {
                SendMail(recipient, subject, body, attachmentFile);
            }

            Environment.Exit(0);
        }

        private static string RemoveNoticeFromBody(string mailBody)
        {
           // Non-greedy match ending at the first </span>, so a nested span inside the notice
           // leaves part of it behind. Without Singleline, a notice spanning lines is not matched.
           return Regex.Replace(mailBody,  "<span id=\"mailNotice\" .*?>.*?</span>", string.Empty);
        }

        private static void deleteOldFiles()
        {
            DirectoryInfo emlDirectory = new DirectoryInfo(emlPath);

            try 
            {
                foreach (FileInfo file in emlDirectory.GetFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo subDirectory in emlDirectory.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
            }
            catch (Exception)
            {
                // skip deleting - no access rights or has no access to the file (\\.file.eml) seems to happen when a file is still inside the folder (somehow)
            }
        }

        private static bool IsValidMail(string mail)
        {
            try
            {
                // The 250 ms timeout bounds backtracking on long input; a timeout counts as
                // invalid.
                return Regex.IsMatch(mail,
                     @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                     @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                     RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        public static void SendMail(string recipient, string subject, string body, string attachmentFilename)
        {
            MailMessage mail = new MailMessage();

            // MailMessage needs a sender for the pickup-directory send to succeed; the line is
            // stripped from the file afterwards.
            mail.From = new MailAddress("info@prinolio.de");
            mail.Subject = subject;
            mail.IsBodyHtml = true;
            mail.Body = body;
            mail.To.Add(recipient);
            // X-Unsent: 1 makes mail programs that honor it open the .eml as an editable, unsent
            // draft instead of a received message.
            mail.Headers.Add("X-Unsent", "1");

            if (attachmentFilename != null)
            {
                mail.Attachments.Add(new Attachment(attachmentFilename));
            }


            Directory.CreateDirectory(emlPath);

            // Timestamp to the millisecond plus a Guid keeps names unique when several recipients
            // are written in the same run.
            string messageFile = Path.Combine(emlPath, "Notification_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmssfff") + Guid.NewGuid().ToString() + ".eml");


            SaveMailMessage(mail, messageFile);

            // The From line is removed after saving so the mail program opens the draft without a
            // fixed sender. Only a header line starting with "From:" is dropped; a folded
            // continuation line of that header would stay.
            RemoveSenderFromEml(messageFile);

            // Opens the file with the program registered for .eml. One draft window opens per
            // recipient.
            System.Diagnostics.Process.Start(messageFile);
        }

        public static void RemoveSenderFromEml(string filePath)
        {
            if (File.Exists(filePath))
            {
                var lines = File.ReadAllLines(filePath);
                List<string> newLines = new List<string>();
                bool inHeader = true;
                lines.ToList().ForEach(x => {
                    inHeader = inHeader && x.Length > 0;
                    if (!(inHeader && x.StartsWith("From:")))
                    {
                        newLines.Add(x);
                    }
                });
          
                File.WriteAllLines(filePath, newLines);
            }

            
        }

        public static void SaveMailMessage(MailMessage msg, string filePath)
        {
            using (FileStream str = new FileStream(filePath, FileMode.Create))
            {
                ToEMLStream(msg, str);

            }
        }

        public static void ToEMLStream(MailMessage msg, Stream str)
        {
            using (SmtpClient sc = new SmtpClient())
            {
                Guid messageID = Guid.NewGuid();
                var pickupDirectory = Path.Combine(emlPath, messageID.ToString());

                if (!Directory.Exists(pickupDirectory))
                {
                    Directory.CreateDirectory(pickupDirectory);
                }

                sc.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                sc.PickupDirectoryLocation = pickupDirectory;
                sc.Send(msg);

                // The pickup directory is unique per message (a new Guid folder), so after Send it
                // holds exactly the one .eml written for this message; Single() throws if that
                // ever fails.
                using (var pickupFile = new FileStream(Directory.GetFiles(pickupDirectory).Single(), FileMode.Open))
                    pickupFile.CopyTo(str);

                try
                {
                    Directory.Delete(pickupDirectory, true);
                }
                catch (Exception)
                {
                    // We'll just ignore the error, since the worst thing that can happen 
                    // is, that we don't clean up.
                    // Since, we're dealing with temporary files that
                    // hold in our system TEMP folder, we won't run out of space anytime soon.
                }
            }
        }

    }
}
