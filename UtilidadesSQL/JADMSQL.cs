/*
 * Builds SQL Server connection strings from pieces returned by CriptoAES.OCO, wraps them in
 * connections that require encryption, and runs SELECT and non-query commands with optional
 * parameters. QuerySelect and ExNonQuery share one rule: each opens the given connection only if
 * it arrived closed, and closes it afterwards only in that case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Text;
using UtilidadesCripto;


namespace UtilidadesSQL
{
    public static class JADMSQL
    {
        //===DEF CADENA PARA CONECTAR A BD==============================================
        public static string DefCadenaConexion(int[] posi1, int[] posi2, int[] posi3, int[] posi4, int[] posi5)
        {
            // The five arrays give, in order, server, the value after the comma (which SqlClient
            // reads as the port), database, user and password.
            string cnx1 = "Server=" + CriptoAES.OCO(CriptoAES.dsplt, posi1) + ","
                + CriptoAES.OCO(CriptoAES.dsplt, posi2) + "; Database="
                + CriptoAES.OCO(CriptoAES.dsplt, posi3) + "; User Id="
                + CriptoAES.OCO(CriptoAES.dsplt, posi4) + "; Password="
                + CriptoAES.OCO(CriptoAES.dsplt, posi5);
            return cnx1;
        }

        public static SqlConnection CrearConexion(string cadenaBase)
        {
            // The builder parses cadenaBase and then overrides Encrypt, TrustServerCertificate and
            // ConnectTimeout, so those keys in the input are replaced. The server certificate must
            // validate, and the connection is returned unopened for the caller to own and dispose.
            var builder = new SqlConnectionStringBuilder(cadenaBase)
            {
                Encrypt = true,
                TrustServerCertificate = false,
                ConnectTimeout = 30
            };

            return new SqlConnection(builder.ConnectionString);
        }

        public static DataTable QuerySelect(SqlConnection cnn, string[] campos, string tabla, string condicion, string orderby, string ascodesc, string groupby, Dictionary<string, object> parametros = null)
        {
            string select = "*";
            // Only a single "*" element yields SELECT *; {"Id","Nombre"} yields "Id,Nombre". A
            // null campos throws here.
            if (!(campos.Length == 1 && campos[0] == "*"))
            {
                select = string.Join(",", campos);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append($"SELECT {select} FROM {tabla}");

            if (!string.IsNullOrWhiteSpace(condicion))
                sb.Append($" WHERE {condicion}");

            if (!string.IsNullOrWhiteSpace(groupby))
                sb.Append($" GROUP BY {groupby}");

            if (!string.IsNullOrWhiteSpace(orderby))
            {
                // Any value other than "desc" in any case, null included, becomes ASC.
                string orden = ascodesc?.ToUpper() == "DESC" ? "DESC" : "ASC";

                // The direction goes after the whole orderby text, so "Nombre, Id" with DESC gives
                // "ORDER BY Nombre, Id DESC", and only Id is descending.
                sb.Append($" ORDER BY {orderby} {orden}");
            }
            string query = sb.ToString();
            // A connection the caller already opened, for example one carrying a transaction,
            // stays open after the call.
            bool fueCerrada = cnn.State != ConnectionState.Open;
            try
            {
                using (SqlCommand cmd = new SqlCommand(query, cnn))
                {
                    if (parametros != null)
                    {
                        foreach (var par in parametros)
                        {
                            // Keys must match the names used in condicion, such as "@id"; null
                            // values are sent as DBNull.Value.
                            cmd.Parameters.AddWithValue(par.Key, par.Value ?? DBNull.Value);
                        }
                    }
                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        DataTable dt = new DataTable();
                        if (fueCerrada)
                            cnn.Open();
                        adapter.Fill(dt);
                        return dt;
                    }
                }
            }
            finally
            {
                // The State check covers an Open call that threw, leaving nothing to close.
                if (fueCerrada && cnn.State == ConnectionState.Open)
                    cnn.Close();
            }
        }
        public static int ExNonQuery(SqlConnection cnn, string query, Dictionary<string, object> parametros = null)
        {
            bool fueCerrada = cnn.State != ConnectionState.Open;

            try
            {
                using (SqlCommand cmd = new SqlCommand(query, cnn))
                {
                    if (parametros != null)
                    {
                        foreach (var par in parametros)
                        {
                            cmd.Parameters.AddWithValue(par.Key, par.Value ?? DBNull.Value);
                        }
                    }

                    if (fueCerrada)
                        cnn.Open();  // Solo abrimos si estaba cerrada

                    // Returns the count reported by ExecuteNonQuery, usually the number of
                    // affected rows.
                    return cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (fueCerrada && cnn.State == ConnectionState.Open)
                    cnn.Close();  // Solo cerramos si nosotros la abrimos
            }
        }
    }
}
