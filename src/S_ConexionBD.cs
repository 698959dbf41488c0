using System.Data.SqlClient;

namespace Util
{
	/// <summary>
	/// Hands out connections and transactions to the DatosComunes server.
	/// </summary>
	public static class S_ConexionBD
	{
		/// <summary>
		/// Connection string of the server; set by the calling program before any job runs.
		/// </summary>
		public static string CadenaConexion { get; set; }

		/// <summary>
		/// A new, closed connection from CadenaConexion.
		/// </summary>
		public static SqlConnection getConexion()
		{
			return new SqlConnection(CadenaConexion);
		}

		/// <summary>
		/// Begins a transaction on the given open connection.
		/// </summary>
		public static SqlTransaction GetTransaccion(SqlConnection conexion)
		{
			return conexion.BeginTransaction();
		}
	}
}
