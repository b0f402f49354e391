/*
 * Sends one email over SMTP with MailKit, or through a running Outlook client, using settings a
 * COM caller puts on public properties before calling Send or SendWithOutlook. Both send methods
 * return 0 on success and 1 on failure, and leave the error or server text in cMessage and the
 * connection state in cConnectionInfo. A message loaded through LoadBody or LoadBodyFromString is
 * kept in oBody and used instead of the text body. Send works on a copy of it, so the same loaded
 * message can be reused for several sends. The Outlook helpers (OutlookShouldRun,
 * OutlookAccountList, CheckIsOutlookAccountExists) can be called first to start Outlook and check
 * the account that cUserName names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using MimeKit;
using MimeKit.Utils;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Exception = System.Exception;

namespace VFPFunctions
{
    /// <summary>
    /// The auto-dual class interface and ProgId let both late-bound and early-bound COM clients
    /// create the class and call its public members.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("VFPFunctions.SendMail")]
    public class SendMail
    {
        #region  ---  Properties

		public string cServer { get; set; }	
		public int nServerPort { get; set; }
		
		private string _cUserName;
		/// <summary>
		/// Assigning any value while nAuthenticate is 0 raises the mode to 1, even an empty string.
		/// Setting nAuthenticate afterwards still overrides the mode, and an existing mode of 2 is
		/// kept.
		/// </summary>
		public string cUserName {
			get { return _cUserName; }
			set {
				if (nAuthenticate == 0)
				{
					nAuthenticate = 1;
				}
				_cUserName = value;
			}
		}
		
		public string cPassword { get; set; }

		
		public bool lUseSSL { get; set; }	
		
		public int nConnectionTimeout { get; set; }
				
		/// <summary>
		/// Send handles only 0 and 1 (basic login, with 1 also requiring authentication when a user
		/// name is set) and 2 (STARTTLS plus OAuth2 with ownOAuth2Token).
		/// </summary>
		public int nAuthenticate { get; set; }
		/// <summary>
		/// Read only by the mode-2 branch of Send, which returns 1 while this is null.
		/// </summary>
		private string ownOAuth2Token { get; set; }
			
		
		public string cFrom { get; set; }
		public string cReplyTo { get; set; }
		public string cTo { get; set; }
		public string cCC { get; set; }
		public string cBCC { get; set; }
		
		public string cAttachment { get; set; }
		public string cSubject { get; set; }
		
		/// <summary>
		/// Holds the MimeMessage parsed by LoadBody or LoadBodyFromString, or null. While non-null,
		/// both send methods take the body from it and ignore cTextBody and cHtmlBody.
		/// </summary>
		object oBody { get; set; }
		public string cTextBody { get; set; }
		public string cHtmlBody { get; set; }
		/// <summary>
		/// Used only by Send when a message is loaded and cAttachment is non-empty; it becomes the
		/// epilogue of the multipart/mixed root.
		/// </summary>
		public string cAddedText { get; set; }
		
		public bool lReadReceipt { get; set; }
		/// <summary>
		/// Send recognises "Normal", "High", "Low" and "Bulk"; any other value is sent as normal
		/// priority.
		/// </summary>
		public string cPriority { get; set; }

		public string cMessage { get; set; }
		public string cConnectionInfo { get; set; }
		/// <summary>
		/// Passed to the protocol logger for "smtp.log" in the working directory: true appends each
		/// session to the file, false rewrites it on every Send.
		/// </summary>
		public bool lAppendLog { get; set; }
        #endregion

        #region  ---  Methods

        /// <summary>
        /// Sets the defaults: port 587, a 30-second timeout and a read receipt on. _cUserName is
        /// set directly, so the setter does not raise nAuthenticate again. cServer, cHtmlBody,
        /// cAddedText and ownOAuth2Token are not touched, so ClearErrors keeps them.
        /// </summary>
        private void Init()
		{
			nConnectionTimeout = 30;
			nServerPort		= 587;
			lUseSSL			= false;
			_cUserName		= "";
			cPassword		= "";
			nAuthenticate	= 0;
			
			oBody		= null;
			cTextBody	= "";
			cSubject	= "";
			cFrom		= "";
			cReplyTo	= "";
			cTo			= "";
			cCC			= "";
			cBCC		= "";
			cAttachment = "";
			cPriority   = "Normal";
			lReadReceipt= true;
			cMessage	= "";
			cConnectionInfo = "";
			lAppendLog = false;
		}
		public SendMail()
		{
			Init();
		}
		/// <summary>
		/// Init runs first so the defaults are in place. The user name then goes through the
		/// property setter, which leaves nAuthenticate at 1.
		/// </summary>
		public SendMail(string server, int port, string username, string password, Boolean useSSL)
		{
			Init();
			this.cServer = server;
			this.nServerPort = port;
			this.cUserName = username;
			this.cPassword = password;
			this.lUseSSL = useSSL;
		}
		public SendMail(string userName)
		{
			Init();
			this.cUserName = userName;
		}
		
		
		/// <summary>
		/// Returns "" on success or the parse exception's text. On failure oBody is set to null, so
		/// a previous message is not sent by mistake.
		/// </summary>
		public string LoadBody(string existingMIMEfilePath) {

			try{
				oBody = MimeKit.MimeMessage.Load(existingMIMEfilePath);
			} catch (Exception ex) {
				oBody = null;
				return ex.Message;
			}
			return "";
		}
		
		
		/// <summary>
		/// The StreamWriter is flushed but not disposed, because disposing it would also close the
		/// MemoryStream before the parser reads it. Rewinding to position 0 lets the load start
		/// from the first byte.
		/// </summary>
		private static Stream GenerateStreamFromString(string s)
		{
		    var stream = new MemoryStream();
		    var writer = new StreamWriter(stream);
		    writer.Write(s);
		    writer.Flush();
		    stream.Position = 0;
		    return stream;
		}

		
		public string LoadBodyFromString(string mimeString) {

			try{
				oBody = MimeKit.MimeMessage.Load(GenerateStreamFromString(mimeString));
			} catch (Exception ex) {
				oBody = null;
				return ex.Message;
			}
			return "";
		}
		/// <summary>
		/// Connects, authenticates according to nAuthenticate, builds a fresh MimeMessage from the
		/// properties or a copy of oBody, sends it and disconnects. Each failure stage sets
		/// cMessage and returns 1. Anything not caught locally lands in the outer catch.
		/// </summary>
		public int Send(){
			bool lErrorHappened = false;
			
			try
			{
				using(var smtpClient = new SmtpClient(new ProtocolLogger("smtp.log", this.lAppendLog))){
					smtpClient.DeliveryStatusNotificationType = DeliveryStatusNotificationType.Full;
					// The property is in seconds and MailKit expects milliseconds, so the default
					// of 30 becomes 30000.
					smtpClient.Timeout = nConnectionTimeout * 1000;  
					smtpClient.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;  
					// The server certificate is accepted only when the TLS stack reports no policy
					// errors at all.
					smtpClient.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
					
					// In modes 0 and 1, lUseSSL selects implicit TLS from the first byte.
					// Otherwise Auto is tried, which upgrades with STARTTLS when the server offers
					// it. Only handshake and protocol errors are caught here; socket or DNS errors
					// go to the outer catch.
					if (nAuthenticate == 0 || nAuthenticate == 1) {
						// SSL kapcsolat eseten az elso fele parja mukodik csak
						if (lUseSSL) {
							try{
								smtpClient.Connect(cServer, nServerPort, SecureSocketOptions.SslOnConnect);
							} catch (SslHandshakeException ex) {
								cMessage = "SslHandshakeException: " + ex.Message;
							} catch (SmtpProtocolException ex) {
								cMessage = "SmtpProtocolException: " + ex.Message;
							}
						} else {
							// non SSL kaputza
							try{
								smtpClient.Connect(cServer, nServerPort, SecureSocketOptions.Auto);
							} catch (SslHandshakeException ex) {
								cMessage = "SslHandshakeException: " + ex.Message;
							} catch (SmtpProtocolException ex) {
								cMessage = "SmtpProtocolException: " + ex.Message;
							}
							
							// A plain unencrypted connection is the last attempt when Auto left
							// the client disconnected.
							if (!smtpClient.IsConnected) {
								try{
									smtpClient.Connect(cServer, nServerPort, SecureSocketOptions.None);
								} catch (SmtpProtocolException ex) {
									cMessage = "SmtpProtocolException on None: " + ex.Message;
									return 1;
								}
							}
						}

						// cMessage still holds the text of the last caught connect exception, and
						// cConnectionInfo reports the failure.
						if (!smtpClient.IsConnected) {
							cConnectionInfo = "A kapcsolódás nem sikerült";
							return 1;
						}
						
						if (!cUserName.Equals("")) {
							try{
								// Removing XOAUTH2 stops MailKit from offering the password as an
								// OAuth2 token, so a user name and password pair is tried only
								// with the other advertised mechanisms.
								smtpClient.AuthenticationMechanisms.Remove("XOAUTH2"); // nem tudja a basicon kívül mást is
								smtpClient.Authenticate(cUserName, cPassword);
							} catch (Exception ex) {
								// The failure is classified by the server or library message text
								// only, and every branch returns 1 without sending.
								if (ex.Message.Contains("unexpectedly disconnected")) {		// Auth2 kell akkor ez van visszaadva tipikusan
									cMessage = "A felhasználónév jelszó páros érvénytelen: " + ex.Message;
								} else if (ex.Message.Contains("basic authentication is disabled")
								           	|| ex.Message.Contains("5.7.8 Username and Password not accepted")) {
									cMessage = "OAuth2 nem támogatott: " + ex.Message;
								} else {
									cMessage = "Bejelentkezéskor hiba: " + ex.Message;
								}
								return 1;
							}
						}
					} else if (nAuthenticate == 2) {
						// Mode 2 always uses STARTTLS and ignores lUseSSL. A connect exception
						// here is not caught locally and goes to the outer catch.
						smtpClient.Connect(cServer, nServerPort, SecureSocketOptions.StartTls);
						if (!smtpClient.IsConnected) {
							cConnectionInfo = "A kapcsolódás nem sikerült";
							return 1;
						}
						
						if (this.ownOAuth2Token == null) {
							cMessage = "Nincs megadva a Google OAuth2 Token (mert nem tudjuk támogatni az OAuth2-es protokollt)!";
							cConnectionInfo = "A autentikáció nem sikerült";
							return 1;
						}
						
						var oauth2 = new SaslMechanismOAuth2(cUserName, this.ownOAuth2Token);
						smtpClient.Authenticate(oauth2);
					}

					
					// Joins the client's state flags with "; ". For example, an authenticated TLS
					// 1.2 session gives "Hitelesítve; Kapcsolódva; Titkosítva; Biztonságos:
					// Tls12".
					cConnectionInfo = "";
					if (smtpClient.IsAuthenticated) cConnectionInfo += "Hitelesítve";
					if (smtpClient.IsConnected) {
						if (!cConnectionInfo.Equals("")) cConnectionInfo += "; ";
						cConnectionInfo = cConnectionInfo + "Kapcsolódva";
					}
					if (smtpClient.IsEncrypted) {
						if (!cConnectionInfo.Equals("")) cConnectionInfo += "; ";
						cConnectionInfo = cConnectionInfo + "Titkosítva";
					}
					if (smtpClient.IsSecure) {
						if (!cConnectionInfo.Equals("")) cConnectionInfo += "; ";
						cConnectionInfo = cConnectionInfo + "Biztonságos: " + smtpClient.SslProtocol.ToString();
					}
					if (smtpClient.IsSigned) {
						if (!cConnectionInfo.Equals("")) cConnectionInfo += "; ";
						cConnectionInfo = cConnectionInfo + "Aláírva";
					}


					// Mode 1 requires a successful login whenever a user name is set. Mode 0 lets
					// an unauthenticated session go on to send.
					if (nAuthenticate == 1 && !cUserName.Equals("") && !smtpClient.IsAuthenticated) {
						smtpClient.Disconnect(true);
						cMessage = "A felhasználónév jelszó páros érvénytelen!";
						return 1;
					}
					
					long maxMessageSize = smtpClient.MaxSize;
					smtpClient.DeliveryStatusNotificationType = DeliveryStatusNotificationType.Full;
					MimeKit.MimeMessage message = null;
					
					
					// Writing the loaded message out and parsing it back gives an independent
					// copy, so changes below never reach oBody. Clearing the top-level headers
					// drops its From, To, Subject and Date, which are then rebuilt from the
					// properties.
					try {
						if (this.oBody == null) {
							message = new MimeKit.MimeMessage();
						} else {
							// másolatot küldünk, hogy a betöltött levél a következő küldésre is megmaradjon
							using (var copy = new MemoryStream()) {
								((MimeKit.MimeMessage) this.oBody).WriteTo(copy);
								copy.Position = 0;
								message = MimeKit.MimeMessage.Load(copy);
							}
							message.Headers.Clear();
						}
					} catch(Exception ex) {
						smtpClient.Disconnect(true);
						cMessage = "Hiba a levéltörzsben: " + ex.Message;
						return 1;
					}
					
					try {
						message.From.Clear();
						// Entries in cFrom that lack an '@' or a '.' are dropped without error by
						// MailboxAddressList.
						message.From.AddRange(MailboxAddressList(cFrom));
						
						message.To.Clear();
						message.To.AddRange(MailboxAddressList(cTo));
						// At least one To address must survive parsing; otherwise the original cTo
						// text is echoed in cMessage.
						if (message.To.Count == 0) {
							cMessage = "Nincs megadva érvényes címzett: '" + cTo + "'";
							return 1;
						}
						
						message.Cc.Clear();
						message.Cc.AddRange(MailboxAddressList(cCC));
						message.Bcc.Clear();
						message.Bcc.AddRange(MailboxAddressList(cBCC));
						message.ReplyTo.Clear();
						// A Return-Receipt-To header is added only when lReadReceipt is set and
						// cReplyTo yields an address, and it uses the first reply-to address only.
						if (!cReplyTo.Equals("")) {
							message.ReplyTo.AddRange(MailboxAddressList(cReplyTo));
							if (lReadReceipt && message.ReplyTo.Count > 0) {
								message.Headers[HeaderId.ReturnReceiptTo] = message.ReplyTo[0].ToString();
							}
						}
					} catch(Exception ex) {
						smtpClient.Disconnect(true);
						cMessage = "Hibás címadatok: " + ex.Message;
						return 1;
					}
					 
					 
					// "High" maps to Urgent, while "Low" and "Bulk" both map to NonUrgent. "Bulk"
					// also sets a Precedence: Bulk header and an Organization header that carries
					// the current short date.
					switch (cPriority) {
						case "Normal":
							message.Priority = MessagePriority.Normal;
							break;
						case "High":
							message.Priority = MessagePriority.Urgent;
							break;
						case "Low":
							message.Priority = MessagePriority.NonUrgent;
							break;
						case "Bulk":
							message.Priority = MessagePriority.NonUrgent;
							message.Headers[HeaderId.Organization]= "Hirlevel " + DateTime.Now.ToShortDateString();
							message.Headers[HeaderId.Precedence] = "Bulk";
							break;
						default:
							message.Priority = MessagePriority.Normal;
							break;
					}
					 
					// An empty cSubject leaves the subject unset. Because a loaded message's
					// headers were cleared, such a message is then sent with no subject.
					if (!cSubject.Equals("")) message.Subject = cSubject;
					
					message.Date = DateTime.Now;
					 
					// Without a loaded message, cTextBody counts as HTML only if it contains both
					// "<html>" and "</html>" exactly, and a non-empty cHtmlBody replaces the HTML
					// part. For example, cTextBody "Hi" with cHtmlBody "<b>Hi</b>" gives a text
					// part plus an HTML alternative.
					if (this.oBody == null) {
						try {
							var bodyBuilder = new BodyBuilder();
							if (cTextBody.Contains("<html>") && cTextBody.Contains("</html>")) {
								bodyBuilder.HtmlBody = cTextBody;
							} else {
								bodyBuilder.TextBody = cTextBody;
							}
						
							if (cHtmlBody != null && !cHtmlBody.Equals("")) bodyBuilder.HtmlBody = cHtmlBody;
							if (!cAttachment.Equals("")) {
								// cAttachment is split on ',' and ';' and each name is trimmed.
								// The builder reads each file and picks its content type.
								foreach (var fileName in cAttachment.Split(new char[] {',', ';'})) {
									bodyBuilder.Attachments.Add(fileName.Trim());
								}
							}
							message.Body = bodyBuilder.ToMessageBody();
						} catch(Exception ex) {
							smtpClient.Disconnect(true);
							cMessage = "Hibás levéltörzs vagy melléklet: " + ex.Message;
							return 1;
						}
					} else {
						// With a loaded message, files are added to the existing multipart/mixed
						// root if there is one. Otherwise the current body is wrapped in a new
						// mixed part. With no attachments, the loaded body goes out unchanged.
						if (!cAttachment.Equals("")) {
							try {
								Multipart multi;
								var mixed = message.Body as Multipart;
								if (mixed != null && mixed.ContentType.IsMimeType ("multipart", "mixed")) {
									multi = mixed;
								} else {
									multi = new Multipart("mixed");
									multi.Add(message.Body);
									message.Body = multi;
								}
						
								if (cAddedText != null) {
									multi.Epilogue = cAddedText;
								}
						
								var fileNames = this.cAttachment.Split(new char[] {',', ';'});
								for (int i = 0; i < fileNames.Length; i++) {
									// Every file is labelled application/pdf whatever its
									// extension, and is sent base64-encoded under its bare file
									// name.
									var attachment = new MimePart("application", "pdf") {
										Content = new MimeContent(File.OpenRead(fileNames[i].Trim()), ContentEncoding.Default),
										FileName = Path.GetFileName(fileNames[i].Trim()),
										ContentTransferEncoding = ContentEncoding.Base64
									};
									multi.Add(attachment);
								}
							} catch(Exception ex) {
								message.Dispose();
								smtpClient.Disconnect(true);
								cMessage = "Hibás levéltörzs vagy melléklet korrekció: " + ex.Message;
								return 1;
							}
						}
					}
					
					
					message.Headers[HeaderId.XMailer] = "VFPSendMail";
					
					// Re-encodes the parts where needed so the whole message fits 7-bit transport
					// with lines of at most 78 characters.
					message.Prepare(EncodingConstraint.SevenBit, 78);
					
					cMessage = "";
					try {
						// On success cMessage receives the server's final reply text rather than
						// staying empty.
						cMessage = smtpClient.Send(message);
						smtpClient.Disconnect(true);
					} catch(Exception ex) {
						lErrorHappened = true;
						smtpClient.Disconnect(true);
						// The exception source is put before the message so the caller can tell
						// which component failed.
						cMessage = "" + ex.Source + ": " + ex.Message;
					}
					
					
					message.Dispose();
					
				}
				
				
			}
			catch (Exception ex) {
				// Catches everything not handled inside, such as socket, DNS or mode-2 connect
				// errors. The extra hint is appended only when the text mentions an unexpected
				// disconnect.
				lErrorHappened = true;
				cMessage = "SMTP kiküldésben hiba: " + ex.Message;
				if (ex.Message.Contains("unexpectedly disconnected")) {
					cMessage += " Ez jellemzően OAUth2-es protokollt igénylő szervereknél fordul elő (amit mi nem támogatunk).";
				}
			}
			
			if (lErrorHappened) {
				return 1;
			} else {
				return 0;
			}
		}
		
        /// <summary>
        /// Used by all three Outlook methods when the "Outlook.Application" ProgID is not
        /// registered.
        /// </summary>
        private const string OutlookApplicationCOMNotExists =
            "A Microsoft Outlook nem érhető el a rendszerén, vagy nem támogatja a szükséges funkciókat. Kérjük, ellenőrizze, hogy az Outlook telepítve van-e, és hogy nem az új Outlook verziót használja, amely nem támogatja a klasszikus integrációt.";

        /// <summary>
        /// Returns two ';'-terminated entries per account, the display name and then the SMTP
        /// address indented by two spaces. For example, one account gives "Work;  user@host;". On
        /// any failure, cMessage gets the reason and the entries collected so far are returned.
        /// </summary>
        public string OutlookAccountList()
		{
			cMessage = "";
			var accountNames = "";
			
			try {
                Type outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookAppType == null)
                {
                    cMessage = OutlookApplicationCOMNotExists;
                    return accountNames;
                }

                // Creating the COM object through its ProgID either attaches to a running Outlook
                // or lets COM start one.
                var outlookApplication = Activator.CreateInstance(outlookAppType) as Microsoft.Office.Interop.Outlook.Application;
                if (outlookApplication == null)
                {
                    cMessage = "Nem sikerült példányosítani az Outlook alkalmazást.";
                    return accountNames;
                }

                Accounts accounts = outlookApplication.Session.Accounts;
    			if (accounts == null)
    			{
    				cMessage = "Microsoft Outlook fiókok nem találhatóak.";
    				return accountNames;
    			}
    			
    			foreach (Account account in accounts)
    			{
    				accountNames += account.DisplayName + ";";
    				accountNames += "  " + account.SmtpAddress + ";";
    			}
    			
    			return accountNames;
            }
            catch (COMException ex) {
            	cMessage = "Outlook-al kapcsolatos COM hiba: " + ex.Message;
				return accountNames;
            }
            catch (Exception ex) {
            	cMessage = "Outlook fiók ellenőrzésben hiba: " + ex.Message;
				return accountNames;
            }
		}

		/// <summary>
		/// Returns 0 when an account's display name or SMTP address equals the trimmed argument
		/// exactly (case-sensitive). Otherwise it returns 1 with the reason in cMessage.
		/// </summary>
		public int CheckIsOutlookAccountExists(string checkedName)
		{
			cMessage = "";
			
			try {
				Type outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
				if (outlookAppType == null)
				{
					cMessage = OutlookApplicationCOMNotExists;
					return 1;
				}

				var outlookApplication = Activator.CreateInstance(outlookAppType) as Microsoft.Office.Interop.Outlook.Application;
				if (outlookApplication == null)
				{
					cMessage = "Nem sikerült példányosítani az Outlook alkalmazást.";
					return 1;
				}

				var accounts = outlookApplication.Session.Accounts;
                if (accounts == null)
                {
                    cMessage = "Microsoft Outlook fiókok nem találhatóak.";
                    return 1;
                }
                
                // Keresés fiók név alapján
                Account targetAccount = null;
                foreach (Account account in accounts)
                {
                    if (account.DisplayName.Equals(checkedName.Trim()) || 
                        account.SmtpAddress.Equals(checkedName.Trim()))
                    {
                        targetAccount = account;
                        break;
                    }
                }
                
                if (targetAccount == null)
                {
                    cMessage = $"A megadott '{checkedName.Trim()}' Outlook fiók nem található!";
                    return 1;
                }
                
                return 0;
			} catch (COMException ex) {
            	cMessage = "Outlook-al kapcsolatos COM hiba: " + ex.Message;
				return 1;
            }
            catch (Exception ex) {
            	cMessage = "Outlook fiók ellenőrzésben hiba: " + ex.Message;
				return 1;
            }
		}
		
		/// <summary>
		/// Builds an Outlook MailItem, sends it from the account whose display name or SMTP address
		/// matches the trimmed cUserName (not cFrom), and returns 0 on success or 1 with cMessage
		/// set.
		/// </summary>
		public int SendWithOutlook(){
			bool successfullySent = false;
			cMessage = "";

			try {
				Type outlookAppType = Type.GetTypeFromProgID("Outlook.Application");
				if (outlookAppType == null)
				{
					cMessage = OutlookApplicationCOMNotExists;
					return 1;
				}

				var outlookApplication = Activator.CreateInstance(outlookAppType) as Microsoft.Office.Interop.Outlook.Application;
				if (outlookApplication == null)
				{
					cMessage = "Nem sikerült példányosítani az Outlook alkalmazást.";
					return 1;
				}
				
				MailItem oMsg = outlookApplication.CreateItem(OlItemType.olMailItem) as MailItem;

                var accounts = outlookApplication.Session.Accounts;
                if (accounts == null)
                {
                    cMessage = "Microsoft Outlook fiókok nem találhatóak.";
                    return 1;
                }
                
                // Outlook fiók keresése név vagy email cím alapján
                Account targetAccount = null;
                foreach (Account account in accounts)
                {
                    if (account.DisplayName.Equals(cUserName.Trim()) || 
                        account.SmtpAddress.Equals(cUserName.Trim()))
                    {
                        targetAccount = account;
                        break;
                    }
                }
                
                if (targetAccount == null)
                {
                    cMessage = $"A megadott '{cUserName.Trim()}' Outlook fiók nem található!";
                    return 1;
                }
                
                // Fiók beállítása
                oMsg.SendUsingAccount = targetAccount;
				 
				try {
					if (this.oBody == null) {
						// The same "<html>" and "</html>" test as in Send decides between an HTML
						// and a plain body.
						if (cTextBody.Contains("<html>") && cTextBody.Contains("</html>")) {
                            oMsg.BodyFormat = OlBodyFormat.olFormatHTML;
							oMsg.HTMLBody = cTextBody;
						} else {
                            oMsg.BodyFormat = OlBodyFormat.olFormatPlain;
							oMsg.Body = cTextBody;
						}
					} else {
                        
                        // MimeKit MimeMessage-ből adatok kinyerése
                        var mimeMessage = (MimeKit.MimeMessage) this.oBody;

                        // Levéltörzs beállítása
                        if (!string.IsNullOrEmpty(mimeMessage.HtmlBody))
                        {
                            oMsg.HTMLBody = mimeMessage.HtmlBody;
                            oMsg.BodyFormat = OlBodyFormat.olFormatHTML;
                        }
                        else
                        {
                            oMsg.Body = mimeMessage.TextBody;
                            oMsg.BodyFormat = OlBodyFormat.olFormatPlain;
                        }
                        
                        // Mellékletek hozzáadása
                        foreach (var attachment in mimeMessage.Attachments)
                        {
                            if (attachment is MimeKit.MimePart mimePart)
                            {
                                // Ideiglenes fájl létrehozása
                                string tempFolder = Path.GetFullPath(Path.GetTempPath());
                                // Path.GetFileName keeps only the last name segment. The prefix
                                // and length test then rejects any name that resolves outside the
                                // temp folder or to the folder itself, as an empty name does.
                                string tempFilePath = Path.GetFullPath(Path.Combine(tempFolder, Path.GetFileName(attachment.ContentDisposition.FileName)));
                                if (!tempFilePath.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase)
                                    || tempFilePath.Length <= tempFolder.Length)
                                {
                                    throw new IOException("Érvénytelen mellékletnév: '" + attachment.ContentDisposition.FileName + "'");
                                }
                                
                                using (var fileStream = File.Create(tempFilePath))
                                {
                                    mimePart.Content.DecodeTo(fileStream);
                                }
                                
                                // The attachment is copied into the item by value and keeps the
                                // name it had in the loaded message.
                                oMsg.Attachments.Add(tempFilePath, OlAttachmentType.olByValue, Type.Missing, mimePart.FileName);
                            }
                        }
					} 
				} catch(Exception ex) {
					cMessage = "Hiba a levéltörzsben: " + ex.Message;
					return 1;
				}
				
				oMsg.Subject = cSubject;
				 
				try {
					Recipients addrTos = oMsg.Recipients;
					// The whole cTo string is passed as a single entry, and ResolveAll then
					// matches it against Outlook's address books.
					addrTos.Add(cTo);
					addrTos.ResolveAll();
					if (addrTos.Count == 0) {
						cMessage = "Nincs megadva érvényes címzett: '" + cTo.Trim() + "'";
						return 1;
					}
					
					if (!cFrom.Equals("")) {
						Recipient selectedOutlookAccount = oMsg.Session.CreateRecipient(cFrom);
						// cFrom takes effect only when it resolves and differs from the sending
						// account's address; it then becomes the Sender and a reply recipient.
						if (selectedOutlookAccount.Resolve() && !oMsg.SendUsingAccount.SmtpAddress.Equals(selectedOutlookAccount.Address)) {
							oMsg.Sender = selectedOutlookAccount.AddressEntry;
							oMsg.ReplyRecipients.Add(selectedOutlookAccount.Address);
						}
					}
					
					// CC and BCC are assigned as raw strings, so their separators are left to
					// Outlook's own parsing.
					oMsg.CC = cCC;
					oMsg.BCC = cBCC;
				} catch(Exception ex) {
					cMessage = "Hibás címadatok: " + ex.Message;
					return 1;
				} 
				 
				try {
					if (!cAttachment.Equals("")) {
						// Files listed in cAttachment are added as well, after any attachments
						// taken from a loaded message.
						foreach (var fileName in cAttachment.Split(new char[] {',', ';'})) {
							oMsg.Attachments.Add(fileName.Trim(), OlAttachmentType.olByValue);
						}
					}
				} catch(Exception ex) {
					cMessage = "Melléklet hiba: " + ex.Message;
					return 1;
				}
				 
				// Display opens the message window before Send submits the item.
				oMsg.Display();
				
				// Valóban elküldjük az üzenetet
			    oMsg.Send();
				successfullySent = true;
			} catch(Exception ex) {
				// This COM error code in the text is reported as Outlook running at a different
				// privilege level than this process.
				if (ex.Message.Contains("CO_E_SERVER_EXEC_FAILURE")) {
					cMessage = "Az elindított Outlook más jogosultsági szinttel van futtatva, mint a program!";
				} else {
					cMessage = "Outlook-nak átadáskor hiba: " + ex.Message;
				}
				successfullySent = false;
			}

			if (successfullySent) {
				return 0;
			} else {
				return 1;
			}
		}

		
		/// <summary>
		/// Returns 0 when an OUTLOOK process already exists or one could be started, and 1
		/// otherwise with the reason in cConnectionInfo. The App Paths registry entry is tried
		/// first, then four fixed Office16 install folders, and the first existing executable is
		/// started without waiting for it to finish loading.
		/// </summary>
		public int OutlookShouldRun() {
			cConnectionInfo = "";
			
			try {
				if (Process.GetProcessesByName("OUTLOOK").Length == 0) {
					using(var inKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE")) {
				        var path = inKey?.GetValue(null) as string;
				        if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
				        	Process.Start(path);
				        	return 0;
				        }
				    }

				    var expandedPaths = new[] {
					    @"%ProgramFiles%\Microsoft Office\root\Office16\OUTLOOK.EXE",
					    @"%ProgramFiles(x86)%\Microsoft Office\root\Office16\OUTLOOK.EXE",
					    @"%ProgramFiles%\Microsoft Office\Office16\OUTLOOK.EXE",
					    @"%ProgramFiles(x86)%\Microsoft Office\Office16\OUTLOOK.EXE"
				    }; 
				    foreach (string path in expandedPaths) { 
					    string expanded = Environment.ExpandEnvironmentVariables(path); 
					    if (File.Exists(expanded)) {
							Process.Start(expanded);
							return 0;
				        }
				    }
				    
				    
				    cConnectionInfo = "Az Outlook telepítési helyét nem találtam. Kérem kézzel indítsa el!";
				    return 1;
				}

			} catch (Exception ex) {
				cConnectionInfo = "Az Outlook indítása nem sikerült: " + ex.Message;
				return 1;
			}

			return 0;
		}
		
		
		/// <summary>
		/// Runs the full Init, so besides the messages it also resets addresses, bodies,
		/// attachments, credentials, the authentication mode and the loaded message.
		/// </summary>
		public void ClearErrors(){
			Init();
		}
		
		/// <summary>
		/// Splits on ',' and ';' and keeps only entries that contain both '@' and '.'. An entry
		/// ending in '&gt;' is split into the text before '&lt;' as the display name and the text
		/// between '&lt;' and '&gt;' as the address. Any other kept entry becomes an address with
		/// an empty name.
		/// </summary>
		private List<MailboxAddress> MailboxAddressList(string emailCimek){
			List<MailboxAddress> mailboxAddressList = new List<MailboxAddress>();
			foreach (var emailAddress in emailCimek.Split(new char[] {',', ';'})) {
				if (emailAddress.Contains("@") && emailAddress.Contains(".")) {
					if (emailAddress.Trim().EndsWith(">")) {
						// When '<' is at index 0 or missing, IndexOf yields 0 or -1 and the name
						// becomes empty. With '<' missing, the value then runs from index 0 up to
						// '>'.
						string emailName = emailAddress.Substring(0, (emailAddress.IndexOf('<')>0 ? emailAddress.IndexOf('<') : 0)).Trim();
						string emailValue = emailAddress.Substring(emailAddress.IndexOf('<')+1, emailAddress.IndexOf('>')-emailAddress.IndexOf('<')-1).Trim();
						mailboxAddressList.Add(new MailboxAddress(emailName, emailValue));
					} else {
						mailboxAddressList.Add(new MailboxAddress("", emailAddress.Trim()));
					}
				}
			}
			return mailboxAddressList;
		}
		

        #endregion
    }
}
