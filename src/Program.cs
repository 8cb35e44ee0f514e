/*
 * Sends email over SMTP using settings taken from command-line arguments, either as one message or
 * as one message per line of a delimited file. Main first passes every argument to ImportaDato,
 * which fills the static fields below, and only then shows help or sends. For most keys a later
 * argument simply overwrites an earlier one, but list keys append. In CSV mode each line is split
 * into fields, and Sostituisci puts them into {N} placeholders in the sender, subject, body,
 * recipients and attachment paths. When a body file is loaded, IncludiImgHtml replaces the sources
 * of its local images with inline data URIs.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace MainProject
{
	class Program
	{
		static string oggetto  = "";
		static string mittente = "";
		static string emailMittente = "";
		/// <summary>
		/// Recipient lists. Each to= (or a=), cc= or ccn= argument appends one entry, so repeating
		/// a key adds more recipients instead of replacing the earlier ones.
		/// </summary>
		static List<string> A      = new List<string>();
		static List<string> Cc     = new List<string>();
		static List<string> Ccn    = new List<string>();
		/// <summary>
		/// Attachment paths as given, which may still contain {N} placeholders to be filled from a
		/// CSV line.
		/// </summary>
		static List<string> Allegati = new List<string>();
		static string testo = "";
		/// <summary>
		/// A non-empty value switches Main from single-message mode to one message per CSV line.
		/// </summary>
		static string csvFile = "";
		static char csvSep = ',';
		/// <summary>
		/// csvLine is the zero-based index of the first line to process; csvLen 0 means process
		/// through to the end of the file.
		/// </summary>
		static int  csvLine = 0;
		static int  csvLen = 0;
		static string user = "";
		static string pass = "";
		static string server = "";
		static int port = 25;
		/// <summary>
		/// Seconds; converted to milliseconds when assigned to SmtpClient.Timeout.
		/// </summary>
		static int timeout = 10;
		/// <summary>
		/// Seconds to wait after each message is sent; ImportaDato limits it to 0..3600.
		/// </summary>
		static int attesaTraMessaggi = 0;

		static bool showHelp = false;

		public static void Main(string[] args)
		{
			if ( args.Length==0)
				showHelp = true;
			
			// Parsing stops at the first argument ImportaDato rejects. It has already printed the
			// reason, so Main returns without sending anything.
			for (int ix = 0; ix < args.Length; ix++)
			   if (!ImportaDato(args[ix]))
			   	return;

			if (showHelp)
			{
				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
				string strAppName = "";
				if (assembly != null)
				{
				  System.Diagnostics.FileVersionInfo fvi =
				  System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
				  // Builds a header such as "Name v1.2.3" from the product name and the file
				  // version of the running assembly.
				  strAppName = string.Format("{0} v{1:0}.{2:0}.{3:0}", fvi.ProductName, fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart);
				}

				Console.WriteLine(strAppName  +" utility by Jane Doe");
				Console.WriteLine("The software is licensed under GPL v3\n");

				ConsoleColor colDef = ConsoleColor.DarkYellow;
				ConsoleColor colVal = ConsoleColor.White;

				Console.ForegroundColor = colDef;
				Console.Write("server=");
				Console.ForegroundColor = colVal;
				Console.Write("mail.server.com or mail.server.com:25\n");
				Console.ForegroundColor = colDef;
				Console.Write("port=");
				Console.ForegroundColor = colVal;
				Console.Write("number ( default is 25 )\n");
				Console.ForegroundColor = colDef;
				Console.Write("timeout=");
				Console.ForegroundColor = colVal;
				Console.Write("seconds ( default 10 )\n");
				Console.ForegroundColor = colDef;
				Console.Write("wait=");
				Console.ForegroundColor = colVal;
				Console.Write("seconds ( default 0 )\n");
				Console.WriteLine("");

				Console.ForegroundColor = colDef;
				Console.Write("from=");
				Console.ForegroundColor = colVal;
				Console.Write("sender@server.com\n");
				Console.ForegroundColor = colDef;
				Console.Write("fromName=");
				Console.ForegroundColor = colVal;
				Console.Write("Sender Name\n");
				Console.ForegroundColor = colDef;
				Console.Write("to=");
				Console.ForegroundColor = colVal;
				Console.Write("recipient@server.com\n");
				Console.ForegroundColor = colDef;
				Console.Write("cc=");
				Console.ForegroundColor = colVal;
				Console.Write("cc-recipient@server.com\n");
				Console.ForegroundColor = colDef;
				Console.Write("ccn=");
				Console.ForegroundColor = colVal;
				Console.Write("ccn-recipient@server.com\n");
				Console.ForegroundColor = colDef;
				Console.Write("subject=");
				Console.ForegroundColor = colVal;
				Console.Write("Subject of email\n");
				Console.WriteLine("");
				Console.ForegroundColor = colDef;
				Console.Write("text=");
				Console.ForegroundColor = colVal;
				Console.Write("body of email (plain text or html)\n");
				Console.ForegroundColor = colDef;
				Console.Write("file=");
				Console.ForegroundColor = colVal;
				Console.Write("file with body of email (plain text or html)\n");
				Console.ForegroundColor = colDef;
				Console.Write("attach=");
				Console.ForegroundColor = colVal;
				Console.Write("file (plain text or html)\n");
				Console.WriteLine("");
				Console.ForegroundColor = colDef;
				Console.Write("user=");
				Console.ForegroundColor = colVal;
				Console.Write("username\n");
				Console.ForegroundColor = colDef;
				Console.Write("pass=");
				Console.ForegroundColor = colVal;
				Console.Write("password\n");
				Console.WriteLine("");

				Console.ForegroundColor = colDef;
				Console.Write("csv=");
				Console.ForegroundColor = colVal;
				Console.Write("file ( placeholder is {N} , index is zero-based )\n");
				Console.ForegroundColor = colDef;
				Console.Write("csvsep=");
				Console.ForegroundColor = colVal;
				Console.Write("delimiter ( default is comma )\n");
				Console.ForegroundColor = colDef;
				Console.Write("csvline=");
				Console.ForegroundColor = colVal;
				Console.Write("starting line number ( zero based, default is 0 )\n");
				Console.ForegroundColor = colDef;
				Console.Write("csvlen=");
				Console.ForegroundColor = colVal;
				Console.Write("number of messages ( 0 means to the end )\n");

				Console.ResetColor();
			}
			else
			{
				// Single-message mode: all fields are used as given, and any {N} text is sent
				// literally.
				if (string.IsNullOrEmpty(csvFile))
				{
					using (SmtpClient smtp = new SmtpClient())
					{
						using (MailMessage mailMessage = new MailMessage())
						{
							// The checks sit inside the using blocks, so returning early still
							// disposes the client and the message.
							if (string.IsNullOrEmpty(emailMittente))
							{
								Console.WriteLine("Missing FROM argument");
								return;
							}

							if (string.IsNullOrEmpty(server))
							{
								Console.WriteLine("Missing SERVER argument");
								return;
							}

							try
							{
							  if (string.IsNullOrEmpty(mittente))
								  mittente = emailMittente.Substring(0, emailMittente.IndexOf('@'));

							  MailAddress FROM = new MailAddress( emailMittente, mittente );

							  smtp.Host = server;
							  smtp.Port = port;

							  // Credentials are set only when user= was given; otherwise the
							  // client keeps its default credential settings.
							  if (!string.IsNullOrEmpty(user))
							  {
							     smtp.UseDefaultCredentials = false;
							     smtp.Credentials = new NetworkCredential(user, pass);
							  }

							  mailMessage.From = FROM;
							  mailMessage.Subject = oggetto;
							  // The body is always marked as HTML, even when it is plain text.
							  mailMessage.IsBodyHtml = true;
							  mailMessage.Body = testo;

							  for (int ix = 0; ix < A.Count; ix++)
							    mailMessage.To.Add(A[ix]);

							  for (int ix = 0; ix < Cc.Count; ix++)
							    mailMessage.CC.Add(Cc[ix]);

							  for (int ix = 0; ix < Ccn.Count; ix++)
							    mailMessage.Bcc.Add(Ccn[ix]);

							  // Attachment paths are checked again here, and any path that no
							  // longer exists is skipped without an error.
							  for (int ix = 0; ix < Allegati.Count; ix++)
							    if (File.Exists(Allegati[ix]))
							      mailMessage.Attachments.Add(new Attachment(Allegati[ix]));

							  smtp.Timeout = timeout * 1000;
							  smtp.Send(mailMessage);
							  Console.WriteLine( "OK" );
							}
							catch (Exception ex)
							{
							  Console.WriteLine( "ERROR" );
							  Console.WriteLine(ex.Message);
							}

							// Polls every 10 ms until the wait deadline. In this mode it only
							// delays the exit of the program.
							long wait_end = DateTime.Now.AddSeconds(attesaTraMessaggi).Ticks;
							while (wait_end>DateTime.Now.Ticks)
								Thread.Sleep(10);

						}
					}
				}
				else
				{
					// The whole file is read before the server and sender checks. Its existence
					// was already checked by ImportaDato.
					string[] righe = File.ReadAllLines(csvFile);

					bool errore = false;

					if (string.IsNullOrEmpty(server))
					{
						Console.WriteLine("Missing SERVER argument");
					}
					else
					if (string.IsNullOrEmpty(emailMittente))
					{
						Console.WriteLine("Missing FROM argument");
					}
					else
					{
						int iMax = righe.Length;
						if (csvLen>0)
						   if (csvLine + csvLen <= righe.Length)
						   	iMax = csvLine + csvLen;

						for (int ixr = csvLine; ixr < iMax; ixr++)
						{
							string riga = righe[ixr];

							// Comment lines starting with '#' and blank lines are skipped, but
							// they still count toward the line index and the csvlen range.
							if (riga.StartsWith("#", StringComparison.InvariantCultureIgnoreCase) ||
							    string.IsNullOrWhiteSpace(riga))
								continue;

							// Splits on the single separator character with no quote handling, so
							// a separator inside a field splits that field too.
							string[] valori = riga.Split(csvSep);

							using (SmtpClient smtp = new SmtpClient())
							{
								using (MailMessage mailMessage = new MailMessage())
								{
									try
									{
									  // Placeholders are filled for each line, so every row can
									  // have its own sender. A display name that comes out empty
									  // falls back to the local part of the address.
									  string fromEmail = Sostituisci(emailMittente, ref valori);
									  string fromName  = Sostituisci(mittente, ref valori);
									  if (string.IsNullOrEmpty(fromName))
										  fromName = fromEmail.Substring(0, fromEmail.IndexOf('@'));

									  MailAddress FROM = new MailAddress( fromEmail, fromName );

									  smtp.Host = server;
									  smtp.Port = port;

									  if (!string.IsNullOrEmpty(user))
									  {
									     smtp.UseDefaultCredentials = false;
									     smtp.Credentials = new NetworkCredential(user, pass);
									  }

									  mailMessage.From = FROM;
									  mailMessage.Subject = Sostituisci(oggetto, ref valori);
									  mailMessage.IsBodyHtml = true;
									  mailMessage.Body = Sostituisci(testo, ref valori);

									  for (int ix = 0; ix < A.Count; ix++)
									    mailMessage.To.Add(Sostituisci(A[ix], ref valori));

									  for (int ix = 0; ix < Cc.Count; ix++)
									    mailMessage.CC.Add(Sostituisci(Cc[ix], ref valori));

									  for (int ix = 0; ix < Ccn.Count; ix++)
									    mailMessage.Bcc.Add(Sostituisci(Ccn[ix], ref valori));

									  // The path is substituted once for the existence check and
									  // again for the attachment; both calls give the same string.
									  for (int ix = 0; ix < Allegati.Count; ix++)
									    if (File.Exists(Sostituisci(Allegati[ix], ref valori)))
									      mailMessage.Attachments.Add(new Attachment(Sostituisci(Allegati[ix], ref valori)));

									  smtp.Timeout = timeout * 1000;
									  smtp.Send(mailMessage);
									  // The carriage return makes each progress message overwrite
									  // the previous one on the same console line.
									  Console.Write( "\rMessage " + ixr + " OK" );
									}
									catch (Exception ex)
									{
									  Console.WriteLine( "\nERROR on line " + ixr + " : " + riga );
									  Console.WriteLine(ex.Message);
									  errore = true;
									  break;
									}

									// The wait follows every successful message, including the
									// last one.
									long wait_end = DateTime.Now.AddSeconds(attesaTraMessaggi).Ticks;
									while (wait_end>DateTime.Now.Ticks)
										Thread.Sleep(10);

								}
							}
						}

						if (!errore)
						  Console.WriteLine( "\rOK, sent all messages!" );
					}


				}

			}
		}

		private static string Sostituisci(string sTesto, ref string[] dati)
		{
			//{N}
			for (int ix = 0; ix < dati.Length; ix++)
			{
				sTesto = sTesto.Replace("{"+ix+"}", dati[ix]);
			}

			return sTesto;

		}

		/// <summary>
		/// Matches each argument by a case-insensitive prefix and stores the text after it. It
		/// returns false only after printing an error for an invalid value. Unrecognized arguments
		/// are ignored and return true.
		/// </summary>
		private static bool ImportaDato(string dato)
		{

			if (dato=="/h" || dato=="/?" || dato=="--help")
			{
				showHelp = true;
				return true;
			}

			if (dato.StartsWith("subject=", StringComparison.InvariantCultureIgnoreCase))
			{
				// Each Substring offset equals the length of the prefix it strips, e.g. 8 for
				// "subject=".
				oggetto = dato.Substring(8);
				return true;
			}

			if (dato.StartsWith("fromName=", StringComparison.InvariantCultureIgnoreCase))
			{
				mittente = dato.Substring(9);
				return true;
			}

			if (dato.StartsWith("from=", StringComparison.InvariantCultureIgnoreCase))
			{
				emailMittente = dato.Substring(5);
				return true;
			}

			// "a=" is an alternative key for a To recipient.
			if (dato.StartsWith("a=", StringComparison.InvariantCultureIgnoreCase))
			{
				A.Add(dato.Substring(2));
				return true;
			}

			if (dato.StartsWith("to=", StringComparison.InvariantCultureIgnoreCase))
			{
				A.Add(dato.Substring(3));
				return true;
			}

			if (dato.StartsWith("cc=", StringComparison.InvariantCultureIgnoreCase))
			{
				Cc.Add(dato.Substring(3));
				return true;
			}

			if (dato.StartsWith("ccn=", StringComparison.InvariantCultureIgnoreCase))
			{
				Ccn.Add(dato.Substring(4));
				return true;
			}

			if (dato.StartsWith("user=", StringComparison.InvariantCultureIgnoreCase))
			{
				user = dato.Substring(5);
				return true;
			}

			if (dato.StartsWith("pass=", StringComparison.InvariantCultureIgnoreCase))
			{
				pass = dato.Substring(5);
				return true;
			}

			// "mail.x.com:587" sets server to "mail.x.com" and port to 587. A colon at index 0 is
			// not treated as a port separator. A later port= argument overrides the port given
			// here.
			if (dato.StartsWith("server=", StringComparison.InvariantCultureIgnoreCase))
			{
				server = dato.Substring(7);
				if (server.IndexOf(':')>0)
				{
					int porta = 0;
					if (int.TryParse(server.Substring(server.IndexOf(':') + 1), out porta) && porta > 0 && porta < 65535)
					{
						server = server.Substring(0, server.IndexOf(':'));
						port = porta;
						return true;
					}
					else
					{
						Console.WriteLine("ERROR" + Environment.NewLine + "PORT is not valid");
						return false;
					}

				}
				return true;
			}

			if (dato.StartsWith("port=", StringComparison.InvariantCultureIgnoreCase))
			{
				int porta = 0;
				// Accepts port numbers from 1 to 65534; any other value stops parsing.
				if (int.TryParse(dato.Substring(5), out porta) && porta > 0 && porta < 65535)
				{
					port = porta;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "PORT is not valid");
					return false;
				}
			}

			if (dato.StartsWith("timeout=", StringComparison.InvariantCultureIgnoreCase))
			{
				int sec = 0;
				// Zero and negative values are rejected, so timeout is always at least one second.
				if (int.TryParse(dato.Substring(8), out sec) && sec > 0)
				{
					timeout = sec;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "TIMEOUT is not a positive number");
					return false;
				}
			}

			if (dato.StartsWith("wait=", StringComparison.InvariantCultureIgnoreCase))
			{
				int sec = 0;
				if (int.TryParse(dato.Substring(5), out sec) && sec >= 0 && sec <= 3600)
				{
					attesaTraMessaggi = sec;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "WAIT is not a positive number [0..3600 seconds]");
					return false;
				}
			}

			if (dato.StartsWith("attach=", StringComparison.InvariantCultureIgnoreCase))
			{
				string s = dato.Substring(7);
				// An attachment path that does not exist is skipped silently, not treated as an
				// error. A path with a {N} placeholder is kept, and checked again once a CSV row fills it in.
				if (File.Exists(s) || s.Contains("{"))
				  Allegati.Add(s);
				return true;
			}

			// The body file is read right away, and relative image paths are resolved against that
			// file's directory. Only a body starting with '<' goes through image embedding.
			if (dato.StartsWith("file=", StringComparison.InvariantCultureIgnoreCase))
			{
				string s = dato.Substring(5);
				if (File.Exists(s))
				{
					string pathAssoluto = Path.GetDirectoryName(Path.GetFullPath(s));

					testo = File.ReadAllText(s);

					if (testo.StartsWith("<", StringComparison.InvariantCultureIgnoreCase))
					  testo = IncludiImgHtml(testo, pathAssoluto );

					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "FILE not found");
					return false;
				}
			}

			// Both prefixes are 5 characters long, so one Substring serves both. A later text=
			// replaces a body loaded from file=, and the other way round.
			if (dato.StartsWith("text=", StringComparison.InvariantCultureIgnoreCase) ||
			    dato.StartsWith("body=", StringComparison.InvariantCultureIgnoreCase))
			{
				testo = dato.Substring(5);
				return true;
			}

			// Only existence is checked here; the file is read later in Main.
			if (dato.StartsWith("csv=", StringComparison.InvariantCultureIgnoreCase))
			{
				string s = dato.Substring(4);
				if (File.Exists(s))
				{
					csvFile = s;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "CSV file not found");
					return false;
				}
			}

			if (dato.StartsWith("csvsep=", StringComparison.InvariantCultureIgnoreCase))
			{
				string s = dato.Substring(7);
				if (s.Length == 0)
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "CSV separator is missing");
					return false;
				}
				// Only the first character is used, e.g. "csvsep=;" gives ';'.
				csvSep = s[0];
				return true;
			}

			if (dato.StartsWith("csvline=", StringComparison.InvariantCultureIgnoreCase))
			{
				int numRiga = 0;
				// Zero is accepted, so the first line can be selected.
				if (int.TryParse(dato.Substring(8), out numRiga) && numRiga >= 0)
				{
					csvLine = numRiga;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "CSV line is not a positive number");
					return false;
				}
			}

			if (dato.StartsWith("csvlen=", StringComparison.InvariantCultureIgnoreCase))
			{
				int n = 0;
				if (int.TryParse(dato.Substring(7), out n) && n >= 0)
				{
					csvLen = n;
					return true;
				}
				else
				{
					Console.WriteLine("ERROR" + Environment.NewLine + "CSV length is not a positive number");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses the body as XML, so only well-formed markup is changed; any parse or file error
		/// returns the input unchanged. XmlResolver is set to null so that no external resources
		/// are resolved while loading. Each src attribute of an img element pointing to a readable
		/// png, jpg, jpeg or gif file becomes a base64 data URI, and the document is then
		/// reserialized.
		/// </summary>
		private static string IncludiImgHtml(string txt, string path)
		{
			if (!testo.StartsWith("<", StringComparison.InvariantCultureIgnoreCase))
				return txt;

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(txt);
				XmlNodeList nodi = doc.SelectNodes("//img/@src");

				for (int ix=0; ix < nodi.Count; ix++)
				{
					string fileToEmbed = nodi[ix].InnerText;

					// The path is tried as given first, then relative to the directory of the body
					// file.
					if (!File.Exists(fileToEmbed))
						fileToEmbed = Path.Combine(path, fileToEmbed);

					if (!File.Exists(fileToEmbed))
						continue;

					// The extension is compared in lowercase. Other image types keep their
					// original src.
					switch (Path.GetExtension(fileToEmbed).ToLower())
					{
						case ".png":
							nodi[ix].InnerText = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(fileToEmbed));
							break;
						case ".jpg":
						case ".jpeg":
							nodi[ix].InnerText = "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(fileToEmbed));
							break;
						case ".gif":
							nodi[ix].InnerText = "data:image/gif;base64," + Convert.ToBase64String(File.ReadAllBytes(fileToEmbed));
							break;

					}
				}

				return doc.InnerXml;
			}
			catch
			{
				return txt;
			}
		}
	}
}
