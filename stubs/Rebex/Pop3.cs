// Stand-in for the paid Rebex POP3 library (Rebex.Net): only the members Pop3Protocol calls,
// handing the work on to MailKit's Pop3Client. Not Rebex's code.
using System;
using System.Collections.Generic;
using System.Net.Security;
using MailKit.Net.Pop3;
using MailKit.Security;
using Rebex.Mail;

namespace Rebex.Net
{
	public enum Pop3Security
	{
		Secure,
		Explicit
	}

	public enum Pop3ListFields
	{
		FullHeaders
	}

	public enum TlsVersion
	{
		All
	}

	public enum TlsCipherSuite
	{
		All
	}

	public class CertificateVerifier
	{
		/// <summary>
		/// Accepts only a certificate the machine trusts, issued to the server's name, which must be the CommonName.
		/// </summary>
		public static readonly CertificateVerifier Default = new CertificateVerifier();

		internal bool Verify(SslPolicyErrors errors, string serverName, string commonName)
		{
			return errors == SslPolicyErrors.None && string.Equals(serverName, commonName, StringComparison.OrdinalIgnoreCase);
		}
	}

	public class TlsParameters
	{
		public string CommonName { get; set; }
		public CertificateVerifier CertificateVerifier { get; set; }
		public TlsVersion Version { get; set; }
		public TlsCipherSuite AllowedSuites { get; set; }
	}

	public class TlsException : Exception
	{
		public TlsException(Exception inner)
			: base(inner.Message, inner)
		{
		}

		public string GetData(object key)
		{
			return this.InnerException.ToString();
		}
	}

	public class Pop3MessageInfo
	{
		public int SequenceNumber { get; internal set; }
		public string Subject { get; internal set; }
	}

	public class Pop3
	{
		private readonly Pop3Client client = new Pop3Client();

		public void Connect(string serverName, int serverPort)
		{
			this.client.Connect(serverName, serverPort, SecureSocketOptions.None);
		}

		public void Connect(string serverName, int serverPort, TlsParameters parameters, Pop3Security security)
		{
			this.client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
				parameters.CertificateVerifier.Verify(errors, serverName, parameters.CommonName);
			try
			{
				this.client.Connect(serverName, serverPort,
					security == Pop3Security.Explicit ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect);
			}
			catch (SslHandshakeException ex)
			{
				throw new TlsException(ex);
			}
		}

		public void Login(string userName, string password)
		{
			this.client.Authenticate(userName, password);
		}

		/// <summary>
		/// Lists the messages with their POP3 sequence numbers, from 1.
		/// </summary>
		public List<Pop3MessageInfo> GetMessageList(Pop3ListFields fields)
		{
			List<Pop3MessageInfo> list = new List<Pop3MessageInfo>();
			for (int i = 0; i < this.client.Count; i++)
			{
				// This stub ignores the fields and fills only the sequence number and subject,
				// unlike Rebex, where FullHeaders fills in the headers of each message.
				list.Add(new Pop3MessageInfo { SequenceNumber = i + 1, Subject = this.client.GetMessageHeaders(i)["Subject"] });
			}
			return list;
		}

		public MailMessage GetMailMessage(int sequenceNumber)
		{
			return new MailMessage(this.client.GetMessage(sequenceNumber - 1));
		}

		public void Delete(int sequenceNumber)
		{
			this.client.DeleteMessage(sequenceNumber - 1);
		}

		public void Disconnect()
		{
			this.client.Disconnect(true);
		}
	}
}
