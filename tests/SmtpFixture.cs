using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace MainProject.Tests
{
	// The SmtpServer package hosted in-process: Port takes anyone, AuthPort requires a login.
	public class SmtpFixture : IDisposable
	{
		public const string Refused = "refused@example.com";
		public const string User = "joe";
		public const string Pass = "secret";

		public readonly List<(MimeMessage Message, List<string> Envelope)> Received = new List<(MimeMessage, List<string>)>();
		public readonly List<string> Users = new List<string>();
		public readonly int Port, AuthPort;
		readonly CancellationTokenSource stop = new CancellationTokenSource();

		public SmtpFixture()
		{
			Port = FreePort();
			AuthPort = FreePort();
			ServiceProvider services = new ServiceProvider();
			services.Add(new Store(this));
			services.Add(new Filter());
			services.Add(new Authenticator(this));
			ISmtpServerOptions options = new SmtpServerOptionsBuilder()
				.ServerName("localhost")
				.Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication(true))
				.Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, AuthPort)).AllowUnsecureAuthentication(true).AuthenticationRequired(true))
				.Build();
			_ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose() => stop.Cancel();

		class Store : MessageStore
		{
			readonly SmtpFixture smtp;
			public Store(SmtpFixture smtp) => this.smtp = smtp;

			public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
			{
				MimeMessage message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
				lock (smtp.Received)
					smtp.Received.Add((message, transaction.To.Select(m => m.User + "@" + m.Host).ToList()));
				return Task.FromResult(SmtpResponse.Ok);
			}
		}

		class Filter : MailboxFilter
		{
			public override Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancellationToken) =>
				Task.FromResult(to.User + "@" + to.Host != Refused);
		}

		class Authenticator : UserAuthenticator
		{
			readonly SmtpFixture smtp;
			public Authenticator(SmtpFixture smtp) => this.smtp = smtp;

			public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
			{
				bool accepted = user == User && password == Pass;
				if (accepted)
					lock (smtp.Users)
						smtp.Users.Add(user);
				return Task.FromResult(accepted);
			}
		}
	}
}
