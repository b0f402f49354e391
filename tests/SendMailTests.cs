/*
 * Tests drive SendMail the way a FoxPro caller would: they set its properties, call Send or an
 * Outlook method, and check the return code (0 on success, 1 on failure) together with cMessage
 * and cConnectionInfo. Two kinds of loopback server take the mail. netDumbster's SimpleSmtpServer
 * runs in-process for the login and failure cases. An aiosmtpd child process writes each message
 * to a maildir, which is read back with MimeKit to check headers, bodies and attachments. The
 * Outlook tests need no Outlook; one of them writes a registry key and removes it in a finally
 * block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace VFPFunctions.Tests
{
	// Each job of SendMail as a FoxPro program drives it, against real SMTP servers on 127.0.0.1.
	public class SendMailTests
	{
		private static SimpleSmtpServer StartServer()
		{
			// Each server gets its own random loopback port; tests read it back through
			// Configuration.Port.
			return Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
		}

		private static SendMail NewMail(int nPort, string cTo = "a@example.com")
		{
			// The defaults give one valid recipient, a non-ASCII subject and a non-ASCII body, so
			// each test sets only what it varies.
			return new SendMail { cServer = "127.0.0.1", nServerPort = nPort, cFrom = "Sender <sender@example.com>",
				cTo = cTo, cSubject = "Tárgy", cTextBody = "Szöveg" };
		}

		// Debian's aiosmtpd on a free port, storing what it receives into a maildir: netDumbster, run under Mono,
		// drops the connection on a multipart message.
		private sealed class Aiosmtpd : IDisposable
		{
			public readonly int nPort;
			private readonly string cDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			private readonly Process oProcess;

			public Aiosmtpd()
			{
				// Port 0 lets the OS choose a free port; the listener is stopped so that aiosmtpd
				// can bind the same port.
				var oListener = new TcpListener(IPAddress.Loopback, 0);
				oListener.Start();
				nPort = ((IPEndPoint) oListener.LocalEndpoint).Port;
				oListener.Stop();
				// The Mailbox handler stores each message as a file in the maildir at cDir, and
				// Take reads the files from its "new" subfolder.
				oProcess = Process.Start(new ProcessStartInfo("/usr/bin/python3",
					"-m aiosmtpd -n -l 127.0.0.1:" + nPort + " -c aiosmtpd.handlers.Mailbox " + cDir) { UseShellExecute = false });
				// This polls up to 100 times, 100 ms apart (about 10 seconds), until a connection
				// succeeds; if none does, the constructor still returns and the test fails later
				// at Send.
				for (int i = 0; i < 100; i++) {
					try {
						using (new TcpClient("127.0.0.1", nPort)) return;
					} catch (SocketException) {
						Thread.Sleep(100);
					}
				}
			}

			// The one message received since the last call.
			public MimeMessage Take()
			{
				// Single throws on zero or on several files, so each Send must be matched by
				// exactly one Take; deleting the file leaves the folder empty for the next one.
				string cFile = Directory.GetFiles(Path.Combine(cDir, "new")).Single();
				var oMessage = MimeMessage.Load(cFile);
				File.Delete(cFile);
				return oMessage;
			}

			public void Dispose()
			{
				oProcess.Kill();
				oProcess.WaitForExit();
			}
		}

		private static string TempFile(string cName, string cText)
		{
			// Each file goes into its own random directory, so its name stays exact, since
			// attachment file names are asserted.
			string cDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(cDir);
			File.WriteAllText(Path.Combine(cDir, cName), cText);
			return Path.Combine(cDir, cName);
		}

		[Fact]
		public void Send_DeliversRecipientsHeadersBodyAndAttachments()
		{
			string cText = TempFile("elso.txt", "első"), cPdf = TempFile("masodik.pdf", "%PDF-1.4");
			using (var oServer = new Aiosmtpd()) {
				// Two comma-separated recipients are given, the second with a display name; the CC
				// below has no space before "<".
				var oMail = NewMail(oServer.nPort, "a@example.com, Bob <bob@example.com>");
				oMail.cCC = "Carol<carol@example.com>";
				oMail.cBCC = "hidden@example.com";
				oMail.cReplyTo = "reply@example.com";
				oMail.cAttachment = cText + ";" + cPdf;

				Assert.Equal(0, oMail.Send());
				Assert.Contains("Kapcsolódva", oMail.cConnectionInfo);
				Assert.NotEqual("", oMail.cMessage);
				var oMessage = oServer.Take();
				Assert.Equal(new[] { "a@example.com", "bob@example.com" }, oMessage.To.Mailboxes.Select(o => o.Address));
				Assert.Equal("Bob", oMessage.To.Mailboxes.Last().Name);
				Assert.Equal("Carol", oMessage.Cc.Mailboxes.Single().Name);
				// No Bcc header goes out; the hidden address reaches the server only as an
				// envelope recipient, which aiosmtpd records in X-RcptTo.
				Assert.Contains("hidden@example.com", oMessage.Headers["X-RcptTo"]);
				Assert.Empty(oMessage.Bcc);
				Assert.Equal("reply@example.com", oMessage.ReplyTo.Mailboxes.Single().Address);
				// cReplyTo fills both Reply-To and Return-Receipt-To.
				Assert.Equal("reply@example.com", oMessage.Headers[HeaderId.ReturnReceiptTo]);
				Assert.Equal("Tárgy", oMessage.Subject);
				Assert.Equal("Szöveg", oMessage.TextBody.Trim());
				Assert.Equal(new[] { "elso.txt", "masodik.pdf" }, oMessage.Attachments.Select(o => o.ContentDisposition.FileName));
			}
		}

		[Fact]
		public void Send_HtmlInTextBodyGoesAsHtml_HtmlBodyBesideTextGivesBoth()
		{
			using (var oServer = new Aiosmtpd()) {
				var oMail = NewMail(oServer.nPort);
				// Markup in cTextBody alone is sent as an HTML body with no text part.
				oMail.cTextBody = "<html><body>Szia</body></html>";
				Assert.Equal(0, oMail.Send());
				var oHtmlOnly = oServer.Take();
				Assert.Null(oHtmlOnly.TextBody);
				Assert.Contains("Szia", oHtmlOnly.HtmlBody);

				oMail.cTextBody = "Sima";
				// With both bodies set, the message carries a text part and an HTML part.
				oMail.cHtmlBody = "<p>Gazdag</p>";
				Assert.Equal(0, oMail.Send());
				var oBoth = oServer.Take();
				Assert.Equal("Sima", oBoth.TextBody.Trim());
				Assert.Contains("Gazdag", oBoth.HtmlBody);
			}
		}

		/// <summary>
		/// High maps to "urgent" and Low to "non-urgent"; Bulk also maps to "non-urgent" and
		/// additionally adds Precedence: Bulk.
		/// </summary>
		[Theory]
		[InlineData("High", "urgent", null)]
		[InlineData("Low", "non-urgent", null)]
		[InlineData("Bulk", "non-urgent", "Bulk")]
		public void Send_SetsPriority(string cPriority, string cHeader, string cPrecedence)
		{
			using (var oServer = new Aiosmtpd()) {
				var oMail = NewMail(oServer.nPort);
				oMail.cPriority = cPriority;
				Assert.Equal(0, oMail.Send());
				var oMessage = oServer.Take();
				Assert.Equal(cHeader, oMessage.Headers[HeaderId.Priority]);
				Assert.Equal(cPrecedence, oMessage.Headers[HeaderId.Precedence]);
			}
		}

		[Fact]
		public void Send_LogsInWithUserNameAndPassword()
		{
			using (var oServer = StartServer()) {
				var oMail = NewMail(oServer.Configuration.Port);
				oMail.cUserName = "user";
				oMail.cPassword = "secret";
				Assert.Equal(0, oMail.Send());
				Assert.Contains("Hitelesítve", oMail.cConnectionInfo);
			}
		}

		[Fact]
		public void Send_Fails_OnNoRecipient_MissingAttachment_NoServer_SslToPlainServer()
		{
			int nPort;
			using (var oServer = StartServer()) {
				nPort = oServer.Configuration.Port;
				// "nem cím" has no address in it, so Send fails before it connects.
				var oMail = NewMail(nPort, "nem cím");
				Assert.Equal(1, oMail.Send());
				Assert.StartsWith("Nincs megadva érvényes címzett", oMail.cMessage);

				oMail = NewMail(nPort);
				oMail.cAttachment = "/nincs/ilyen.pdf";
				Assert.Equal(1, oMail.Send());
				Assert.StartsWith("Hibás levéltörzs vagy melléklet:", oMail.cMessage);

				oMail = NewMail(nPort);
				// An SSL handshake against the plain server fails at connection, so the server
				// counts no mail.
				oMail.lUseSSL = true;
				Assert.Equal(1, oMail.Send());
				Assert.Equal("A kapcsolódás nem sikerült", oMail.cConnectionInfo);
				Assert.Equal(0, oServer.ReceivedEmailCount);
			}
			// Once the using block disposes the server, nothing listens on nPort, so this Send
			// fails at connection.
			var oNoServer = NewMail(nPort);
			Assert.Equal(1, oNoServer.Send());
			Assert.StartsWith("SMTP kiküldésben hiba", oNoServer.cMessage);
		}

		[Fact]
		public void Send_LoadedMessageGetsNewHeadersPdfPartsAndEpilogue()
		{
			string cFirst = TempFile("elso.pdf", "%PDF-1.4"), cSecond = TempFile("masodik.pdf", "%PDF-1.4");
			using (var oServer = new Aiosmtpd()) {
				var oMail = NewMail(oServer.nPort, "new@example.com");
				// An empty return means success. The loaded headers are then replaced by the
				// mail's own properties, so To and Subject come from NewMail and X-Old disappears.
				Assert.Equal("", oMail.LoadBodyFromString("From: old@example.com\r\nTo: old@example.com\r\nSubject: Régi\r\n"
					+ "X-Old: 1\r\nMIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\nAz eredeti szöveg.\r\n"));
				// The space after the semicolon is trimmed when the path list is split.
				oMail.cAttachment = cFirst + "; " + cSecond;
				oMail.cAddedText = "Hozzáadott szöveg";
				Assert.Equal(0, oMail.Send());

				var oMessage = oServer.Take();
				Assert.Equal("new@example.com", oMessage.To.Mailboxes.Single().Address);
				Assert.Equal("Tárgy", oMessage.Subject);
				Assert.Null(oMessage.Headers["X-Old"]);
				var oMixed = Assert.IsType<Multipart>(oMessage.Body);
				Assert.Contains("Az eredeti szöveg.", ((TextPart) oMixed[0]).Text);
				Assert.Equal(new[] { "elso.pdf", "masodik.pdf" }, oMixed.Skip(1).Select(o => ((MimePart) o).FileName));
				Assert.True(oMixed.Skip(1).All(o => o.ContentType.IsMimeType("application", "pdf")));
				// cAddedText goes into the epilogue of the multipart, after its last part.
				Assert.Contains("Hozzáadott szöveg", oMixed.Epilogue);

				// the loaded message goes again, e.g. to the next recipient, with the same two PDF parts
				oMail.cTo = "next@example.com";
				Assert.Equal(0, oMail.Send());
				var oAgain = Assert.IsType<Multipart>(oServer.Take().Body);
				// Three parts (the text plus the two PDFs) show that the attachments are not added
				// a second time on the resend.
				Assert.Equal(3, oAgain.Count);
			}
			// For a missing file, LoadBody returns an error text that names the file.
			Assert.Contains("ilyen.eml", new SendMail().LoadBody("/nincs/ilyen.eml"));
		}

		[Fact]
		public void OutlookShouldRun_StartsTheProgramRegisteredUnderAppPaths()
		{
			const string cKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
			string cScript = TempFile("outlook.sh", ""), cRan = cScript + ".ran";
			// The script only creates a marker file, which proves that OutlookShouldRun started
			// the registered program.
			File.WriteAllText(cScript, "#!/bin/sh\ntouch '" + cRan + "'\n");
			Process.Start("chmod", "+x " + cScript).WaitForExit();
			using (var oKey = Registry.LocalMachine.CreateSubKey(cKey)) {
				// A null name sets the key's default value, which holds the program path.
				oKey.SetValue(null, cScript);
			}
			try {
				Assert.Equal(0, new SendMail().OutlookShouldRun());
				// The program starts without being awaited, so the test waits up to about 10
				// seconds for the marker file.
				for (int i = 0; i < 100 && !File.Exists(cRan); i++) Thread.Sleep(100);
				Assert.True(File.Exists(cRan));
			} finally {
				Registry.LocalMachine.DeleteSubKeyTree(cKey);
			}
		}

		[Fact]
		public void OutlookCalls_WithoutOutlook_EndInTheirOwnMessage()
		{
			// Without Outlook, each call fails with its own message naming Outlook: the account
			// list returns an empty string and the other calls return 1.
			var oMail = new SendMail("me@example.com");
			Assert.Equal("", oMail.OutlookAccountList());
			Assert.Contains("Outlook", oMail.cMessage);
			Assert.Equal(1, oMail.CheckIsOutlookAccountExists("me@example.com"));
			Assert.Contains("Outlook", oMail.cMessage);
			Assert.Equal(1, oMail.SendWithOutlook());
			Assert.Contains("Outlook", oMail.cMessage);
		}
	}
}
