using System.Data;
using System.Data.SqlClient;

namespace Util
{
	/// <summary>
	/// Generic queries over the database's tables and views.
	/// </summary>
	public static class ConsultaBD
	{
		/// <summary>
		/// Rows of vista whose column matches valor (equal when exacta, containing it otherwise),
		/// ordered by orden. An empty columnas selects every column; an empty filtro or agrupar
		/// adds nothing. ejecutarAntes (e.g. an "execute as") runs first in the same command and is
		/// reverted at its end. The connection is left closed, as it was given.
		/// </summary>
		public static DataTable BuscarCualquierColumna(string columna, string valor, string columnas, string filtro, string agrupar, string vista, string orden, bool exacta, string ejecutarAntes, SqlConnection conexion)
		{
			var sql = $"{ejecutarAntes};\nselect {(columnas == string.Empty ? "*" : columnas)} from {vista} where [{columna}] "
				+ (exacta ? "= @valor" : "like '%' + @valor + '%'")
				+ (filtro == string.Empty ? "" : $" and ({filtro})")
				+ (agrupar == string.Empty ? "" : $" group by {agrupar}")
				+ $" order by [{orden}];\nrevert;";
			using var comando = new SqlCommand(sql, conexion);
			comando.Parameters.AddWithValue("@valor", valor);
			var tabla = new DataTable();
			new SqlDataAdapter(comando).Fill(tabla);
			return tabla;
		}
	}
}
