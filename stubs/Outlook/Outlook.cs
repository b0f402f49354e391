// Stand-in for Microsoft Outlook's COM interop types: only the types and members that SendMail.cs calls.
// Outlook itself is not here and nothing implements them; on Windows the real interop assembly is used.
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlItemType
	{
		olMailItem = 0
	}

	public enum OlBodyFormat
	{
		olFormatPlain = 1,
		olFormatHTML = 2
	}

	public enum OlAttachmentType
	{
		olByValue = 1
	}

	public interface Application
	{
		NameSpace Session { get; }
		object CreateItem(OlItemType ItemType);
	}

	public interface NameSpace
	{
		Accounts Accounts { get; }
		Recipient CreateRecipient(string RecipientName);
	}

	public interface Accounts : IEnumerable
	{
	}

	public interface Account
	{
		string DisplayName { get; }
		string SmtpAddress { get; }
	}

	public interface AddressEntry
	{
	}

	public interface Recipient
	{
		string Address { get; }
		AddressEntry AddressEntry { get; }
		bool Resolve();
	}

	public interface Recipients
	{
		int Count { get; }
		Recipient Add(string Name);
		bool ResolveAll();
	}

	public interface Attachments
	{
		void Add(object Source, object Type = null, object Position = null, object DisplayName = null);
	}

	public interface MailItem
	{
		NameSpace Session { get; }
		Account SendUsingAccount { get; set; }
		AddressEntry Sender { get; set; }
		OlBodyFormat BodyFormat { get; set; }
		string Body { get; set; }
		string HTMLBody { get; set; }
		string Subject { get; set; }
		string CC { get; set; }
		string BCC { get; set; }
		Recipients Recipients { get; }
		Recipients ReplyRecipients { get; }
		Attachments Attachments { get; }
		void Display();
		void Send();
	}
}
