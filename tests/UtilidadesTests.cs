/*
 * Tests helpers from UtilidadesCripto, UtilidadesSQL and UtilidadesValidacion: a reversible string
 * transform with a key and IV, OCO position picking, connection string building and connection
 * creation in JADMSQL, and Unix time conversion in FechasHelper. No database is contacted; the
 * connection is only created and its settings read back.
 */
using Microsoft.Data.SqlClient;
using UtilidadesCripto;
using UtilidadesSQL;
using UtilidadesValidacion;

namespace RALSALIA.Tests
{
    public class UtilidadesTests
    {
        [Fact]
        public void Encriptar_and_Desencriptar_round_trip_with_a_fixed_key()
        {
            // A 32-byte key and a 16-byte IV built from counting sequences. Equal inputs give
            // equal output, and Desencriptar restores the text, including its non-ASCII letters.
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

            var cipher = CriptoAES.Encriptar("Empresa Ñandú S.A.", key, iv);

            Assert.NotEqual("Empresa Ñandú S.A.", cipher);
            Assert.Equal(cipher, CriptoAES.Encriptar("Empresa Ñandú S.A.", key, iv));
            Assert.Equal("Empresa Ñandú S.A.", CriptoAES.Desencriptar(cipher, key, iv));
        }

        [Fact]
        public void OCO_takes_one_based_positions_and_skips_those_out_of_range()
        {
            // Positions are 1-based and output follows the list order: 3 gives 'c' and 1 gives
            // 'a'. The positions 0, 9 and -1 fall outside 1..3 and are skipped.
            Assert.Equal("ca", CriptoAES.OCO("abc", new[] { 3, 0, 1, 9, -1 }));
        }

        [Fact]
        public void Connection_string_is_built_from_master_string_positions_and_forced_secure()
        {
            // Matches the 1-based lookup into dsplt that DefCadenaConexion uses for each position.
            char At(int position) => CriptoAES.dsplt[position - 1];

            var text = JADMSQL.DefCadenaConexion(new[] { 10, 11 }, new[] { 20 }, new[] { 30 }, new[] { 40 }, new[] { 50, 51 });

            // Characters for each part are joined in order, and the port part follows the server
            // after a comma.
            Assert.Equal($"Server={At(10)}{At(11)},{At(20)}; Database={At(30)}; User Id={At(40)}; Password={At(50)}{At(51)}", text);

            // The settings passed in are overridden: Encrypt becomes Mandatory,
            // TrustServerCertificate becomes false, and the timeout of 5 becomes 30. The database
            // name is kept, and the connection comes back unopened.
            using var connection = JADMSQL.CrearConexion("Server=localhost;Database=pruebas;Encrypt=False;TrustServerCertificate=True;Connect Timeout=5");
            var options = new SqlConnectionStringBuilder(connection.ConnectionString);
            Assert.Equal(SqlConnectionEncryptOption.Mandatory, options.Encrypt);
            Assert.False(options.TrustServerCertificate);
            Assert.Equal(30, options.ConnectTimeout);
            Assert.Equal("pruebas", options.InitialCatalog);
            Assert.Equal(System.Data.ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void Unix_time_round_trips_to_the_second()
        {
            var now = DateTime.Now;
            var seconds = FechasHelper.DateTimeToInt(now);

            Assert.Equal(new DateTimeOffset(now).ToUnixTimeSeconds(), seconds);
            // Sub-second ticks are dropped. For example, 12:00:00.7 returns as 12:00:00, read in
            // local time like the input.
            Assert.Equal(now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), FechasHelper.IntToDateTime(seconds));
        }
    }
}
