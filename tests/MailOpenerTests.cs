/*
 * Runs the mail-opener executable as a child process with its own temp folder, the stubs directory
 * put first on PATH and a preloaded library, then inspects the .eml drafts it leaves in the
 * maildrop folder. Each test builds its arguments, calls Run, and reads the results through Drafts
 * and HtmlBody. Dispose deletes the temp folder recursively afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace Bauzeitenplan.Tests
{
    public class MailOpenerTests : IDisposable
    {
        const string Exe = "BauzeitenplanMailOpener/bin/Debug/net48/BauzeitenplanMailOpener.exe";
        const string Notice = "<span id=\"mailNotice\" style=\"color:red\">Bitte nicht antworten</span>";

        /// <summary>
        /// xUnit creates a new instance for every test, so each fact gets a fresh folder and no
        /// drafts carry over between tests.
        /// </summary>
        readonly string temp = MonoProcess.NewFolder();
        string Maildrop => Path.Combine(temp, "maildrop");

        public void Dispose() => Directory.Delete(temp, true);

        // The README's start command: the mail-program and .eml-association stand-ins from stubs/.
        (int ExitCode, string Output) Run(params string[] args)
        {
            string stubs = Path.Combine(MonoProcess.Root, "stubs");
            return MonoProcess.Run(Exe, args, new Dictionary<string, string>
            {
                ["TMPDIR"] = temp,
                ["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["LD_PRELOAD"] = Path.Combine(stubs, "shellopen.so"),
            });
        }

        /// <summary>
        /// Returns the full text of every .eml in the maildrop in no guaranteed order, so tests
        /// match drafts by content rather than by position.
        /// </summary>
        string[] Drafts() => Directory.GetFiles(Maildrop, "*.eml").Select(File.ReadAllText).ToArray();

        // The decoded text of the draft's text/html part.
        static string HtmlBody(string eml)
        {
            // The part starts at the first "text/html"; its headers end at the first blank line,
            // and its content runs to the next line starting with "--" or to the end of the text.
            string part = eml.Substring(eml.IndexOf("text/html", StringComparison.OrdinalIgnoreCase));
            int start = part.IndexOf("\n\n") + 2, end = part.IndexOf("\n--", start);
            string content = part.Substring(start, (end < 0 ? part.Length : end) - start);
            // Only the part's own headers are searched for "base64"; otherwise the content is
            // returned as it stands.
            return part.Substring(0, start).Contains("base64")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(content))
                : content;
        }

        [Fact]
        public void WritesAndOpensOneDraftPerValidRecipient()
        {
            Directory.CreateDirectory(Maildrop);
            // The program must delete this leftover draft, which is checked after the run.
            File.WriteAllText(Path.Combine(Maildrop, "stale.eml"), "from an earlier run");
            string attachment = Path.Combine(temp, "Bauzeitenplan.pdf");
            File.WriteAllText(attachment, "plan");
            string body = "<p>Änderung &amp; neuer Termin</p>" + Notice;

            // Recipients are split on ';' and "kein Empfaenger" holds no address, so exactly two
            // drafts are expected; subject and body are URL-encoded and the fourth argument is
            // "0".
            var run = Run("polier@bau.de;kein Empfaenger;bauherr@bau.de", WebUtility.UrlEncode("Bauzeitenplan KW 12"),
                WebUtility.UrlEncode(body), "0", attachment);

            Assert.Equal(0, run.ExitCode);
            Assert.False(File.Exists(Path.Combine(Maildrop, "stale.eml")));
            string[] drafts = Drafts();
            Assert.Equal(2, drafts.Length);
            foreach (string recipient in new[] { "polier@bau.de", "bauherr@bau.de" })
            {
                string draft = Assert.Single(drafts, d => d.Contains("To: " + recipient + "\n"));
                Assert.Contains("Subject: Bauzeitenplan KW 12\n", draft);
                Assert.Contains("X-Unsent: 1\n", draft);
                Assert.DoesNotContain("From:", draft);
                Assert.Contains("filename=Bauzeitenplan.pdf", draft);
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("plan")), draft);
                // With "0" the notice span is gone and "&amp;" is decoded to "&"; Trim drops
                // surrounding line breaks.
                Assert.Equal("<p>Änderung & neuer Termin</p>", HtmlBody(draft).Trim());
                Assert.Contains("To: " + recipient + ", Subject: Bauzeitenplan KW 12", run.Output);
            }
        }

        [Fact]
        public void OtherVersionKeepsNoticeAndMissingAttachmentIsIgnored()
        {
            // With "1" the notice is kept, and a nonexistent attachment path still gives exit code
            // 0 and a draft with no attachment part.
            var run = Run("polier@bau.de", "Plan", WebUtility.UrlEncode("<p>Plan</p>" + Notice), "1",
                Path.Combine(temp, "missing.pdf"));

            Assert.Equal(0, run.ExitCode);
            string draft = Assert.Single(Drafts());
            Assert.Equal("<p>Plan</p>" + Notice, HtmlBody(draft).Trim());
            Assert.DoesNotContain("attachment", draft);
        }

        [Fact]
        public void FewerThanFourArgumentsExitWithOneAndNoDraft()
        {
            // Only three arguments are given, so the program must exit with code 1 and write no
            // draft.
            var run = Run("polier@bau.de", "Plan", "Text");

            Assert.Equal(1, run.ExitCode);
            Assert.Empty(Drafts());
        }
    }
}
