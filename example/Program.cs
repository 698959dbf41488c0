/*
 * Builds one Email from the environment, then runs OAuth validation, sending, fetching and token
 * clearing in that order, each wrapped by Paso. A step that throws prints its error and sets exit
 * code 1, but the later steps still run. So a failed send still lets GetEmails and ClearTokens run
 * against the same Email and its EmailConfig.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Util;
using Util.Ejemplo;

// Runs the library's four jobs in turn with key=value arguments: para, asunto, mensaje, html and
// adjuntos (lists separated by commas) for EnviarEmail; de, buscarAsunto, buscarMensaje, sinLeer
// and desde as the filters of GetEmails.
var argumentos = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
// Split with a limit of 2 keeps any later '=' inside the value, so asunto=a=b gives "a=b". An
// absent key reads as "".
string Argumento(string nombre) => argumentos.TryGetValue(nombre, out var valor) ? valor : "";
// Empty entries are dropped, so "a,,b" gives two items and an absent argument gives an empty
// array.
string[] Lista(string nombre) => Argumento(nombre).Split(',', StringSplitOptions.RemoveEmptyEntries);

var email = Configuracion.CrearEmail();

async Task Paso(string trabajo, Func<Task> paso)
{
	Console.WriteLine($"== {trabajo}");
	try { await paso(); }
	catch (Exception e)
	{
		// Appends the inner exception's message in parentheses only when there is one.
		Console.WriteLine($"{trabajo} lanzó: {e.Message}{(e.InnerException == null ? "" : $" ({e.InnerException.Message})")}");
		Environment.ExitCode = 1;
	}
}

await Paso("ValidarConexionOAuth", async () => Console.WriteLine($"Token: {await email.ValidarConexionOAuth()}"));

await Paso("EnviarEmail", async () =>
{
	// Each attachment path is read fully into memory, and only its file name travels with the
	// message.
	var mensaje = new EmailMensaje
	{
		De = new MailAddress(email.EmailConfig.UsuarioMail),
		Para = Lista("para").Select(p => new MailAddress(p)).ToList(),
		Asunto = Argumento("asunto"),
		Mensaje = Argumento("mensaje"),
		Mensaje_HTML = Argumento("html"),
		Adjuntos = Lista("adjuntos").Select(a => new EmailAdjunto { NombreArchivo = Path.GetFileName(a), Adjunto = File.ReadAllBytes(a) }).ToList()
	};
	await email.EnviarEmail(mensaje);
	Console.WriteLine($"Enviado a {string.Join(", ", mensaje.Para)}");
});

await Paso("GetEmails", async () =>
{
	var desde = Argumento("desde");
	// Only the exact text "true" turns on the unread filter. An empty desde is passed as null
	// instead of an empty string.
	var mensajes = await email.GetEmails("INBOX", Argumento("de"), Argumento("buscarAsunto"), Argumento("buscarMensaje"),
		Argumento("sinLeer") == "true", desde == "" ? null : desde);
	Console.WriteLine($"{mensajes.Count} mensaje(s)");
	foreach (var m in mensajes)
	{
		// Falls back to the HTML body when the plain text is null.
		Console.WriteLine($"De: {m.De}\nPara: {string.Join(", ", m.Para)}\nAsunto: {m.Asunto}\nFecha: {m.Fecha}\nTexto: {m.Mensaje ?? m.Mensaje_HTML}");
		foreach (var a in m.Adjuntos)
			Console.WriteLine($"Adjunto: {a.NombreArchivo} ({a.Adjunto.Length} bytes)");
	}
});

await Paso("ClearTokens", () =>
{
	email.ClearTokens();
	Console.WriteLine("Tokens borrados");
	// The step is synchronous, so it hands Paso an already completed task.
	return Task.CompletedTask;
});
