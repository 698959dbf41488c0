/*
 * Drives Email end to end against the mail server and token table that stubs/run provides. Most
 * steps take a fresh instance from Configuracion.CrearEmail, so state passes between them only
 * through the database row, the token file store and the inbox. Two helpers build a message
 * addressed to the configured user and read back the saved access token. The tests cover consent
 * and refresh, sending, filtered fetching with unread state, clearing tokens, MIME building and
 * error wrapping.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Util.Ejemplo;
using Xunit;

namespace Util.Tests
{
	/// <summary>
	/// The jobs through Email as the example joins it, under stubs/run. One class, so the tests
	/// run one at a time over the one inbox and token table.
	/// </summary>
	public class EmailTests
	{
		/// <summary>
		/// Addressing the configured user makes the message land in the inbox that is read back.
		/// The second recipient is why Para counts 2 later.
		/// </summary>
		static EmailMensaje Mensaje(string asunto, string texto, string html = "") => new EmailMensaje
		{
			De = new MailAddress(Environment.GetEnvironmentVariable("CORREO_USUARIO")),
			Para = new List<MailAddress> { new MailAddress(Environment.GetEnvironmentVariable("CORREO_USUARIO")), new MailAddress("otro@correo.local") },
			Asunto = asunto,
			Mensaje = texto,
			Mensaje_HTML = html
		};

		/// <summary>
		/// A fresh Email means AccessToken can come only from the stored row, and it stays null
		/// when there is none.
		/// </summary>
		static string TokenGuardado()
		{
			var email = Configuracion.CrearEmail();
			email.getTokens();
			return email.EmailConfig.AccessToken;
		}

		[Fact]
		public async Task ValidarConexionOAuth_SinTokenPasaPorConsentimientoYLuegoRefrescaAunDesdeElAlmacen()
		{
			// Clearing both the row and the file store leaves no token at all, so the first
			// validation must go through consent.
			Configuracion.CrearEmail().ClearTokens();
			var almacen = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "google-filedatastore");
			if (Directory.Exists(almacen))
				Directory.Delete(almacen, true);

			var primero = await Configuracion.CrearEmail().ValidarConexionOAuth();
			Assert.Equal(primero, TokenGuardado());

			// With a row stored, the second call must return a new token rather than reuse the
			// saved one.
			var segundo = await Configuracion.CrearEmail().ValidarConexionOAuth();
			Assert.NotEqual(primero, segundo);
			Assert.Equal(segundo, TokenGuardado());

			// Without a stored row, the broker's own store is used; its token has expired by now.
			var archivo = Path.Combine(almacen, "Google.Apis.Auth", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user");
			// Moving both issue times two hours back makes the file-store token stale, and
			// clearing the row next leaves that store as the only source.
			var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(archivo));
			foreach (var campo in new[] { "Issued", "IssuedUtc" })
				json[campo] = DateTime.UtcNow.AddHours(-2);
			File.WriteAllText(archivo, json.ToJsonString());
			Configuracion.CrearEmail().ClearTokens();

			var tercero = await Configuracion.CrearEmail().ValidarConexionOAuth();
			Assert.NotEqual(segundo, tercero);
			Assert.Equal(tercero, TokenGuardado());
		}

		[Fact]
		public async Task EnviarEmail_LlegaConAsuntoResponderAHtmlYAdjuntos()
		{
			var email = Configuracion.CrearEmail();
			// The GUID makes the subject search match only this run's message. The text is empty,
			// so the HTML body is used.
			var mensaje = Mensaje($"Envio {Guid.NewGuid():N}", "", "<p>Hola</p>");
			mensaje.ResponderA.Add(new MailAddress("respuestas@correo.local"));
			mensaje.Adjuntos.Add(new EmailAdjunto { NombreArchivo = "datos.bin", Adjunto = new byte[] { 0, 1, 2, 255 } });
			// Expected back as an embedded message part, whose subject is checked below.
			mensaje.Adjuntos.Add(new EmailAdjunto { NombreArchivo = "reenviado.eml", Adjunto = System.Text.Encoding.ASCII.GetBytes("Subject: Reenviado\r\n\r\nHola\r\n") });
			await email.EnviarEmail(mensaje);

			using var imap = new ImapClient();
			await imap.ConnectAsync(email.EmailConfig.ServidorEntrante, email.EmailConfig.PuertoEntrante, SecureSocketOptions.SslOnConnect);
			// Authenticates with the AccessToken that EnviarEmail left in EmailConfig.
			await imap.AuthenticateAsync(new SaslMechanismOAuth2(email.EmailConfig.UsuarioMail, email.EmailConfig.AccessToken));
			await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
			// Single fails if the subject matched no message or more than one.
			var llegado = await imap.Inbox.GetMessageAsync((await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(mensaje.Asunto))).Single());

			Assert.Equal(mensaje.Asunto, llegado.Subject);
			Assert.Equal("respuestas@correo.local", llegado.ReplyTo.Mailboxes.Single().Address);
			Assert.Equal("<p>Hola</p>", llegado.HtmlBody);
			var adjuntos = llegado.Attachments.ToList();
			Assert.Equal(2, adjuntos.Count);
			Assert.Equal("Reenviado", ((MimeKit.MessagePart)adjuntos[1]).Message.Subject);
			// Decoding the content checks that bytes 0 and 255 survive the transfer encoding.
			var adjunto = (MimeKit.MimePart)adjuntos[0];
			using var bytes = new MemoryStream();
			adjunto.Content.DecodeTo(bytes);
			Assert.Equal(new byte[] { 0, 1, 2, 255 }, bytes.ToArray());
		}

		[Fact]
		public async Task GetEmails_FiltrosConAndYLoLeidoNoVuelveConSinLeer()
		{
			var email = Configuracion.CrearEmail();
			var etiqueta = Guid.NewGuid().ToString("N");
			await email.EnviarEmail(Mensaje($"{etiqueta} uno", "alfa"));
			await email.EnviarEmail(Mensaje($"{etiqueta} dos", "beta"));

			// Subject and body filters combine with AND, so only "dos" matches.
			var filtrados = await email.GetEmails("INBOX", "", etiqueta, "beta", false, null);
			Assert.Equal($"{etiqueta} dos", Assert.Single(filtrados).Asunto);

			// As the assertions require, the earlier fetch of "dos" marked it read, which leaves
			// "uno" as the only unread match.
			var sinLeer = await email.GetEmails("INBOX", email.EmailConfig.UsuarioMail, etiqueta, "", true, DateTime.Today.AddDays(-1));
			var uno = Assert.Single(sinLeer);
			Assert.Equal($"{etiqueta} uno", uno.Asunto);
			Assert.Equal("alfa", uno.Mensaje.Trim());
			Assert.Equal(2, uno.Para.Count);

			// That fetch marked "uno" read too, so no unread message remains, while without the
			// flag both still return.
			Assert.Empty(await email.GetEmails("INBOX", "", etiqueta, "", true, null));
			Assert.Equal(2, (await email.GetEmails("INBOX", "", etiqueta, "", false, null)).Count);
		}

		[Fact]
		public async Task ClearTokens_BorraLaFilaGuardada()
		{
			await Configuracion.CrearEmail().ValidarConexionOAuth();
			Assert.NotNull(TokenGuardado());

			Configuracion.CrearEmail().ClearTokens();
			Assert.Null(TokenGuardado());
		}

		[Fact]
		public void CrearMensaje_HtmlSiLoHayYSiNoTexto_SiempreMultipartMixed()
		{
			// A null connection is enough, since building the MIME message needs no database.
			var email = new Email(new EmailConfig(), null);
			var mensaje = Mensaje("Asunto", "texto", "<b>html</b>");

			var conHtml = email.CrearMensaje(mensaje);
			Assert.Equal("multipart/mixed", conHtml.Body.ContentType.MimeType);
			Assert.Equal("<b>html</b>", conHtml.HtmlBody);
			// When HTML is present, the text body is left out entirely. The body is
			// multipart/mixed even without attachments.
			Assert.Null(conHtml.TextBody);

			mensaje.Mensaje_HTML = "";
			var soloTexto = email.CrearMensaje(mensaje);
			Assert.Equal("multipart/mixed", soloTexto.Body.ContentType.MimeType);
			Assert.Equal("texto", soloTexto.TextBody);
			Assert.Null(soloTexto.HtmlBody);
		}

		[Fact]
		public void GetTokens_SinFilaGuardadaDejaLaConfiguracionComoEstaba()
		{
			var email = Configuracion.CrearEmail();
			email.ClearTokens();
			// Preset values reveal whether getTokens overwrote them.
			email.EmailConfig.AccessToken = "anterior";
			email.EmailConfig.TokenTimestampUTC = new DateTime(2026, 1, 2);

			email.getTokens();

			Assert.Equal("anterior", email.EmailConfig.AccessToken);
			Assert.Equal(new DateTime(2026, 1, 2), email.EmailConfig.TokenTimestampUTC);
		}

		[Fact]
		public void ClearTokens_SinBaseDeDatosLanzaError()
		{
			var email = Configuracion.CrearEmail();
			// Only the static string changes. The next CrearEmail resets it from the environment,
			// so later tests are unaffected.
			S_ConexionBD.CadenaConexion = "Server=127.0.0.1,1;Database=DatosComunes;User Id=backend;Password=local;Encrypt=false;Connect Timeout=2";

			// Assert.Throws requires the exact type Exception, not a subclass.
			var error = Assert.Throws<Exception>(() => email.ClearTokens());
			Assert.Equal("Error al limpiar los tokens de usuario", error.Message);
		}
	}
}
