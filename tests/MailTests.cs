/*
 * Runs each SendMail overload of Functions against a local SMTP server and checks the saved
 * messages. SmtpServer is a class fixture, so xUnit starts one Python server for the class and
 * disposes it afterwards; Next reads messages by counting up its own number, so each sent message
 * must be taken in turn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Threading;
using Dorvara.Utilities.Database;
using Xunit;

namespace DatabaseTests {
	// Starts tests/smtp_server.py on 127.0.0.1:25, which saves each message as <n>.eml in a folder of its own.
	public class SmtpServer : IDisposable {
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "MailTests");
		readonly Process process;
		int count;

		public SmtpServer() {
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder, parent by parent, until smtp_server.py is found.
			while (!File.Exists(Path.Combine(dir, "smtp_server.py")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			Directory.CreateDirectory(Folder);
			process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "smtp_server.py") + "\" \"" + Folder + "\" 25") {
				UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the server prints "listening", so no mail goes out before it accepts
			// connections.
			Assert.Equal("listening", process.StandardOutput.ReadLine());
		}

		// The next message received, as saved: the envelope lines, then the data as sent.
		public string Next() {
			// Polls up to 100 times at 50 ms, about five seconds, then reads the file anyway,
			// which throws if it never came.
			var path = Path.Combine(Folder, ++count + ".eml");
			for (int i = 0; i < 100 && !File.Exists(path); i++)
				Thread.Sleep(50);
			return File.ReadAllText(path);
		}

		public void Dispose() {
			process.Kill();
			process.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	public class MailTests : IClassFixture<SmtpServer> {
		readonly SmtpServer server;

		public MailTests(SmtpServer server) {
			this.server = server;
		}

		// Checks the envelope, the headers named and the body as the server saved them.
		static void Check(string msg, string envelopeFrom, string envelopeTo, string body, params string[] headers) {
			Assert.StartsWith("X-Envelope-From: " + envelopeFrom + "\r\nX-Envelope-To: " + envelopeTo + "\r\n", msg);
			// head ends after the last header's CRLF, so every header, the last included, sits
			// between CRLFs; the body follows the blank line.
			var head = msg.Substring(0, msg.IndexOf("\r\n\r\n") + 2);
			foreach (var h in headers)
				Assert.Contains("\r\n" + h + "\r\n", head);
			Assert.Equal(body, msg.Substring(head.Length + 2));
		}

		[Fact]
		public void SendsEachOverloadToTheSmtpServer() {
			Functions.SendMail("ann@mail.example", "Hi", "one\ntwo", MailPriority.High);
			Check(server.Next(), "no-reply@mail.example", "ann@mail.example", "one\r\ntwo", "From: no-reply@mail.example", "To: ann@mail.example",
				"Subject: Hi", "Sender: \"no-reply\" <no-reply@mail.example>", "X-Priority: 1", "Content-Type: text/plain; charset=us-ascii");
			Functions.SendMail("desk", "bob@mail.example", "Re", "body", MailPriority.Normal);
			Check(server.Next(), "desk@mail.example", "bob@mail.example", "body", "From: no-reply@mail.example", "To: bob@mail.example",
				"Subject: Re", "Sender: \"Dorvara System\" <desk@mail.example>");
			Functions.SendMail("Shop", "shop@shop.example", "cy@mail.example", "Order", "a\nb", MailPriority.Low);
			Check(server.Next(), "shop@shop.example", "cy@mail.example", "a\r\nb", "From: shop@shop.example", "To: cy@mail.example",
				"Subject: Order", "Sender: \"Shop\" <shop@shop.example>", "X-Priority: 5");
			// With HTML on and three recipients, all three reach the envelope, but the third is
			// absent from the message from its Date header on.
			Functions.SendMail("Shop", "shop@shop.example", "News", "<p>x</p>\n<p>y</p>", true, MailPriority.Normal, "dan@mail.example", "eve@mail.example", "fay@mail.example");
			var msg = server.Next();
			Check(msg, "shop@shop.example", "dan@mail.example, eve@mail.example, fay@mail.example", "<p>x</p>\r\n<p>y</p>",
				"To: dan@mail.example", "Subject: News", "Content-Type: text/html; charset=us-ascii");
			Assert.DoesNotContain("fay", msg.Substring(msg.IndexOf("\r\nDate:")));
		}
	}
}
