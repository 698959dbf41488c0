using System;

namespace Util.Ejemplo
{
	/// <summary>
	/// Joins the library as a back end would, from the settings that stubs/run exports.
	/// </summary>
	public static class Configuracion
	{
		/// <summary>
		/// A new Email with a new EmailConfig for CORREO_USUARIO and a connection from S_ConexionBD.
		/// </summary>
		public static Email CrearEmail()
		{
			S_ConexionBD.CadenaConexion = Environment.GetEnvironmentVariable("CORREO_CONEXION_BD");
			var config = new EmailConfig
			{
				ServidorEntrante = Environment.GetEnvironmentVariable("CORREO_SERVIDOR"),
				ServidorSaliente = Environment.GetEnvironmentVariable("CORREO_SERVIDOR"),
				PuertoEntrante = int.Parse(Environment.GetEnvironmentVariable("CORREO_PUERTO_IMAP")),
				PuertoSaliente = int.Parse(Environment.GetEnvironmentVariable("CORREO_PUERTO_SMTP")),
				SSLentrante = true,
				SSLsaliente = true,
				UsuarioMail = Environment.GetEnvironmentVariable("CORREO_USUARIO"),
				ClientID = Environment.GetEnvironmentVariable("CORREO_CLIENT_ID"),
				ClientSecret = Environment.GetEnvironmentVariable("CORREO_CLIENT_SECRET")
			};
			return new Email(config, S_ConexionBD.getConexion());
		}
	}
}
