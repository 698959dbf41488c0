/*
 * Sends and reads mail over SMTP and IMAP using OAuth2 (XOAUTH2) sign-in, and keeps the OAuth
 * tokens for the configured mailbox in a SQL Server database. GetAccessToken loads stored tokens
 * with getTokens and builds a Google credential. It checks the credential with a trial SMTP login,
 * and when that fails it runs interactive Google authorization and saves the result with
 * setTokens. EnviarEmail turns an EmailMensaje into a MimeMessage with CrearMensaje and sends it.
 * GetEmails searches the inbox, converts each match with its attachments, and marks it read. One
 * EmailConfig object is shared by all these methods, and its token fields are overwritten as
 * tokens are loaded, refreshed or re-authorized.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Util
{
	public class Email
	{
		EmailConfig config;

		/// <summary>
		/// The shared connection that getTokens passes to ConsultaBD and that setTokens opens and
		/// closes itself, so it has to be closed whenever setTokens starts.
		/// </summary>
		System.Data.SqlClient.SqlConnection conexionBD;
		public Email(EmailConfig configuracionServidorCorreo, System.Data.SqlClient.SqlConnection conexionBD)
		{
			this.config = configuracionServidorCorreo;
			// Both config and EmailConfig refer to the same object, so token updates written to
			// config are visible through the public property.
			EmailConfig = config;
			this.conexionBD = conexionBD;
		}

		public EmailConfig EmailConfig { get; }
		
		/// <summary>
		/// Each call first reloads tokens from the database, so stored values replace whatever
		/// config held before. It then either returns the stored access token (refreshed if stale)
		/// or one from a new interactive authorization.
		/// </summary>
		internal async Task<string> GetAccessToken()
		{
			string[] scopes = { "https://mail.google.com/" };
			ClientSecrets secretos = new ClientSecrets
			{
				ClientId = config.ClientID,
				ClientSecret = config.ClientSecret
			};

			// The flow supplies the client id and secret that the credential needs to refresh
			// itself with its refresh token.
			var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer()
			{
				ClientSecrets = secretos,
				Scopes = scopes,
				DataStore = new FileDataStore("Google.Apis.Auth", false)
			});

			// Must run before the TokenResponse below is built, because that token is made from
			// the config fields getTokens fills.
			getTokens();

			TokenResponse token = new TokenResponse
			{
				AccessToken = config.AccessToken,
				RefreshToken = config.RefreshToken,
				Scope = scopes[0],
				IssuedUtc = config.TokenTimestampUTC
			};

			UserCredential credencial = new UserCredential(flow, "user", token);

			// A stored token that cannot complete an SMTP login leads to the broker, which may ask
			// the user to sign in through a browser.
			if (!TestToken(credencial))
			{
				credencial = await GoogleWebAuthorizationBroker.AuthorizeAsync(secretos, scopes, "user", 
					System.Threading.CancellationToken.None);
				// The broker hands back its stored token as it is, even when expired.
				if (credencial.Token.IsStale)
					await credencial.RefreshTokenAsync(System.Threading.CancellationToken.None);

				// All token and client fields are written back to config and persisted, so the
				// next getTokens call reads these values.
				config.AccessToken = credencial.Token.AccessToken;
				config.RefreshToken = credencial.Token.RefreshToken;
				config.TokenTimestampUTC = credencial.Token.IssuedUtc;
				config.ClientID = secretos.ClientId;
				config.ClientSecret = secretos.ClientSecret;
				setTokens();
			}




			return credencial.Token.AccessToken;
		}

		/// <summary>
		/// Runs the full load, test and authorize cycle and returns the resulting access token.
		/// </summary>
		public async Task<string> ValidarConexionOAuth()
		{
			return await GetAccessToken();
		}
		/// <summary>
		/// Returns true only after a real SMTP connection and XOAUTH2 login succeed; any exception
		/// gives false. Because setTokens failures are caught here as well, a failed save also
		/// makes this return false, which sends GetAccessToken to interactive authorization.
		/// </summary>
		private bool TestToken(UserCredential credencial)
		{
			var valido = false;
			try
			{
				if (credencial.Token.IsStale)
				{
					// Blocks on the async refresh because this method is synchronous; a false
					// result leaves config untouched, and the login below then uses the old token.
					if (Task.Run(async () => await credencial.RefreshTokenAsync(System.Threading.CancellationToken.None)).Result)
					{
						config.AccessToken = credencial.Token.AccessToken;
						config.TokenTimestampUTC = credencial.Token.IssuedUtc;
						setTokens();
					}
				}

				using var client = new SmtpClient();
				client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
				client.Connect(config.ServidorSaliente, config.PuertoSaliente, SecureSocketOptions.StartTls);

				// Uses config.AccessToken, which the refresh above has already updated when it
				// succeeded.
				var oauth2 = new SaslMechanismOAuth2(config.UsuarioMail, config.AccessToken);
				client.Authenticate(oauth2);
				valido = true;
			}
			catch { }

			return valido;
		}	

		/// <summary>
		/// The SMTP connection is opened before the token is fetched, and GetAccessToken may open a
		/// second trial connection of its own. Exceptions from connecting, signing in or sending
		/// reach the caller.
		/// </summary>
		public async Task EnviarEmail(EmailMensaje email)
		{
			var mensaje = CrearMensaje(email);
			using var clientSmtp = new SmtpClient(); //se hace una referencia al cliente que manejara la interfase con el servidor
			clientSmtp.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
			clientSmtp.Connect(config.ServidorSaliente, config.PuertoSaliente, SecureSocketOptions.StartTls); //se le indica donde encontrar el servidor y a que puerto conectarse
			var accessToken = await GetAccessToken();
			var oauth2 = new SaslMechanismOAuth2(config.UsuarioMail, accessToken);
			clientSmtp.Authenticate(oauth2);
			clientSmtp.Send(mensaje);	 //se envia el mensaje
			clientSmtp.Disconnect(true);
		}

		/// <summary>
		/// Filters left null or empty are skipped, and the rest are joined with And. fechaDesde can
		/// be any value Convert.ToDateTime accepts, and sinLeer limits results to messages without
		/// the Seen flag.
		/// </summary>
		public async Task<List<EmailMensaje>> GetEmails(string nombreBandeja, string de, string asunto, string mensaje, bool sinLeer, object fechaDesde)
		{
			using var clientImap = new MailKit.Net.Imap.ImapClient();
			clientImap.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
			await clientImap.ConnectAsync(config.ServidorEntrante, config.PuertoEntrante, MailKit.Security.SecureSocketOptions.SslOnConnect);
			var accessToken = await GetAccessToken();
			var oauth2 = new SaslMechanismOAuth2(config.UsuarioMail, accessToken);
			await clientImap.AuthenticateAsync(oauth2);
			var inbox = clientImap.Inbox;
			// Read-write access is needed because each returned message is flagged Seen at the end
			// of the loop.
			await inbox.OpenAsync(MailKit.FolderAccess.ReadWrite);
			var queryToImap = new SearchQuery();
			if (!string.IsNullOrEmpty(de)) queryToImap = queryToImap.And( SearchQuery.FromContains(de));
			if (!string.IsNullOrEmpty(asunto)) queryToImap = queryToImap.And( SearchQuery.SubjectContains(asunto));
			if (!string.IsNullOrEmpty(mensaje)) queryToImap = queryToImap.And(new TextSearchQuery(SearchTerm.BodyContains, mensaje));
			if (fechaDesde != null) queryToImap = queryToImap.And(SearchQuery.DeliveredAfter(Convert.ToDateTime(fechaDesde)));
			if (sinLeer) queryToImap = queryToImap.And(SearchQuery.NotSeen);


			List<EmailMensaje> mensajes = new List<EmailMensaje>();

			var uids = await inbox.SearchAsync(queryToImap);  //buscar por los uids que cumplan con los criterios de busqueda
			foreach (var uid in uids)
			{
				var mimeMsg = await inbox.GetMessageAsync(uid); //obtener el mensaje por uid
				EmailMensaje emen = new EmailMensaje();
				// From.First() throws when the message has no sender, and the cast throws when the
				// first sender is a group rather than a mailbox.
				emen.De = new System.Net.Mail.MailAddress(((MailboxAddress)mimeMsg.From.First()).Address, ((MailboxAddress)mimeMsg.From.First()).Name);
				var paras = new List<System.Net.Mail.MailAddress>();
				foreach (MailboxAddress ad in mimeMsg.To.Mailboxes)
					paras.Add(new System.Net.Mail.MailAddress(ad.Address, ad.Name));
				emen.Para = paras;
				emen.Asunto = mimeMsg.Subject;
				// GetTextBody returns null when the message has no part in that format, so either
				// field can be null.
				emen.Mensaje = mimeMsg.GetTextBody(MimeKit.Text.TextFormat.Text); //solo texto
				emen.Mensaje_HTML= mimeMsg.GetTextBody(MimeKit.Text.TextFormat.Html); //solo texto en HTML
				// DateTimeOffset.DateTime keeps the sender's clock time and drops the offset.
				emen.Fecha = mimeMsg.Date.DateTime;

				List<EmailAdjunto> adjuntos = new List<EmailAdjunto>();
				
				List<MimeEntity> attachments = mimeMsg.Attachments.ToList<MimeEntity>();

				try
				{

					//buscar los mensaje embebidos
					foreach (MimePart part in mimeMsg.BodyParts.OfType<MimePart>())
					{
						if (part.ContentType.MimeType.Contains("application"))
						{
							if (part.ContentDisposition == null || !part.ContentDisposition.IsAttachment)
							{

								using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
								{
									await part.Content.DecodeToAsync(memory);
									adjuntos.Add(new EmailAdjunto { NombreArchivo = part.FileName, Adjunto = memory.ToArray() });
								}
							}
							
						}

					}
					
					
				}
				catch (Exception e)
				{
					Console.WriteLine($"{e.Message}\n{e.StackTrace}");
				}

				// A MimePart contributes its decoded content, and an attached message
				// (MessagePart) is written out whole. Any other entity is skipped. The file name
				// may be null.
				foreach (MimeEntity attachment in attachments)
				{
					using (var memory = new System.IO.MemoryStream())
					{
						string fileName;
						if (attachment is MimePart part)
						{
							await part.Content.DecodeToAsync(memory);
							fileName = part.FileName;
						}
						else if (attachment is MessagePart rfc822)
						{
							await rfc822.Message.WriteToAsync(memory);
							fileName = rfc822.ContentDisposition?.FileName ?? rfc822.ContentType.Name;
						}
						else continue;

						adjuntos.Add(new EmailAdjunto { NombreArchivo = fileName, Adjunto = memory.ToArray() });
					}
				}
				emen.Adjuntos = adjuntos;
				mensajes.Add(emen);

				// The message is flagged only after it has been converted, so a failure earlier in
				// the loop leaves it unseen. The true argument makes the flag change silent.
				await inbox.AddFlagsAsync(uid, MessageFlags.Seen,true);
			}

			await clientImap.DisconnectAsync(true);

			return mensajes;	
		}


		/// <summary>
		/// Takes the first row that ConsultaBD returns for the mailbox user and copies its three
		/// token columns into config. No row leaves config unchanged, and errors are only logged.
		/// </summary>
		internal void getTokens()
		{
			try
			{
				var tabla = ConsultaBD.BuscarCualquierColumna("Nombre Usuario", config.UsuarioMail,string.Empty, string.Empty, string.Empty, "DatosComunes.dbo.getUsuariosOauth", "Nombre Usuario",true,"execute as user='svc_correo'",this.conexionBD);
				if (tabla.Rows.Count > 0)
				{
					config.AccessToken = tabla.Rows[0]["Access Token"].ToString();
					config.RefreshToken = tabla.Rows[0]["Refresh Token"].ToString();
					// The timestamp is parsed back from its string form by Convert.ToDateTime,
					// using the current culture.
					config.TokenTimestampUTC = Convert.ToDateTime( tabla.Rows[0]["Timestamp UTC"].ToString());
				}
			}
			catch (Exception ex) 
			{
				Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
			}

		}
		/// <summary>
		/// Saves the user, client id, both tokens and the timestamp from config through a stored
		/// procedure, inside a transaction, under an impersonated database user. Any failure is
		/// logged and rethrown wrapped in a new Exception.
		/// </summary>
		internal void setTokens()
		{
			System.Data.SqlClient.SqlConnection conexion = null;
			System.Data.SqlClient.SqlTransaction transaccion = null;
			try
			{
				conexion = conexionBD;
				conexion.Open();
				transaccion = conexion.BeginTransaction();
				if (transaccion == null)
				{
					//Transaccion a nivel server

					S_ConexionBD.GetTransaccion(conexionBD);

				}

				System.Data.SqlClient.SqlCommand comando = new System.Data.SqlClient.SqlCommand();
				comando.Connection = conexion;
				comando.Transaction = transaccion;
				comando.CommandType = System.Data.CommandType.Text;
				// The impersonation has to come before the procedure call, and the revert below
				// has to run before the commit so the connection returns to its own identity.
				comando.CommandText = "execute as user='svc_correo'";
				comando.ExecuteNonQuery();
				comando.CommandType = System.Data.CommandType.StoredProcedure;
				comando.CommandText = "DatosComunes.dbo.setUsuariosOauth";
				comando.Parameters.Add("@NOMBREUSUARIO", System.Data.SqlDbType.VarChar).Value = config.UsuarioMail;
				comando.Parameters.Add("@CLIENTID", System.Data.SqlDbType.VarChar).Value = config.ClientID;
				comando.Parameters.Add("@ACCESSTOKEN", System.Data.SqlDbType.VarChar).Value = config.AccessToken;
				comando.Parameters.Add("@REFRESHTOKEN", System.Data.SqlDbType.VarChar).Value = config.RefreshToken;
				comando.Parameters.Add("@TIMESTAMPUTC", System.Data.SqlDbType.DateTime).Value = config.TokenTimestampUTC;
				comando.ExecuteNonQuery();
				comando.CommandType = System.Data.CommandType.Text;
				comando.CommandText = "revert";
				comando.ExecuteNonQuery();

				transaccion.Commit();
			}
			catch (System.Data.SqlClient.SqlException sql)
			{
				Console.WriteLine($"{sql.Message}\n{sql.StackTrace}");

				// Two specific server error numbers get their own messages; every other SQL error
				// gets the generic one.
				if (sql.Number == 2627)
					throw new Exception("Usuario de correo ya existe!", sql);
				if (sql.Number == 50000)
					throw new Exception(sql.Message, sql);
				throw new Exception("Error al guardar el token del usuario de correo", sql);
			}
			catch (Exception e)
			{
				Console.WriteLine($"{e.Message}\n{e.StackTrace}");

				throw new Exception("Error al guardar el token del usuario de correo", e);
			}
			finally
			{
				if (conexion != null)
					conexion.Close();
			}
		}
		/// <summary>
		/// Uses a fresh connection from S_ConexionBD instead of conexionBD, and runs a stored
		/// procedure that takes no parameters. Rollback failures are ignored, so the exception
		/// thrown is always built from the original error.
		/// </summary>
		public void ClearTokens()
		{
			System.Data.SqlClient.SqlConnection conexion = null;
			System.Data.SqlClient.SqlTransaction transaccion = null;

			try
			{
				conexion = S_ConexionBD.getConexion();
				conexion.Open();
				transaccion = conexion.BeginTransaction();
				System.Data.SqlClient.SqlCommand comando = new System.Data.SqlClient.SqlCommand();
				comando.Connection = conexion;
				comando.Transaction = transaccion;
				comando.CommandType = System.Data.CommandType.Text;
				comando.CommandText = "execute as user='svc_correo'";
				comando.ExecuteNonQuery();
				comando.CommandType = System.Data.CommandType.StoredProcedure;
				comando.CommandText = "DatosComunes.dbo.clearTokensOauth";
				
				comando.ExecuteNonQuery();

				transaccion.Commit();
			}
			catch (System.Data.SqlClient.SqlException sql)
			{
				try { transaccion.Rollback(); } catch { }
				Console.WriteLine(sql.Message);

				if (sql.Number == 2627)
					throw new Exception("Token ya existe!", sql);
				if (sql.Number == 50000)
					throw new Exception(sql.Message, sql);
				throw new Exception("Error al limpiar los tokens de usuario", sql);

			}
			catch (Exception e)
			{
				try { transaccion.Rollback(); } catch { }
				Console.WriteLine(e.Message);
				throw new Exception("Error al limpiar los tokens de usuario", e);
			}
			finally
			{
				if (conexion != null)
					conexion.Close();
			}
		}

		/// <summary>
		/// An HTML body is used whenever Mensaje_HTML is non-empty, which is safe because that
		/// getter turns null into an empty string; otherwise the plain text is used. The body is
		/// multipart/mixed even when there are no attachments. Para must not be null.
		/// </summary>
		internal MimeMessage CrearMensaje(EmailMensaje email)
		{
			MimeMessage msj = new MimeMessage();
			msj.From.Add(new MimeKit.MailboxAddress(email.De.DisplayName, email.De.Address));
			foreach (var pa in email.Para)
				msj.To.Add(new MimeKit.MailboxAddress(pa.DisplayName, pa.Address));
			foreach (var r in email.ResponderA)
				msj.ReplyTo.Add(new MimeKit.MailboxAddress(r.DisplayName, r.Address));
			msj.Subject = email.Asunto;
			MimeKit.TextPart cuerpo;
			if (email.Mensaje_HTML != String.Empty)
				cuerpo= new MimeKit.TextPart(MimeKit.Text.TextFormat.Html) { Text = email.Mensaje_HTML };
			else
				cuerpo = new MimeKit.TextPart(MimeKit.Text.TextFormat.Text) { Text = email.Mensaje };
			var multiparte = new MimeKit.Multipart("mixed");
			multiparte.Add(cuerpo);
			// AttachmentCollection builds each attachment part with a MIME type chosen from its
			// file name, and the parts are then moved into the multipart body.
			var adjuntos = new MimeKit.AttachmentCollection();
			foreach (var a in email.Adjuntos)
				adjuntos.Add(a.NombreArchivo, a.Adjunto);
			foreach (MimeKit.MimeEntity att in adjuntos)
				multiparte.Add(att);
			msj.Body = multiparte;
			return msj;
		}
	}
}
