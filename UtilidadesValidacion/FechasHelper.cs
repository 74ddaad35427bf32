using System;

namespace UtilidadesValidacion
{
    /// <summary>
    /// FechasHelper: Utilidades para la manipulación y conversión de fechas.
    /// </summary>
    public static class FechasHelper
    {
        /// <summary>
        /// Convierte un objeto <see cref="DateTime"/> a su representación en formato Unix Timestamp.
        /// </summary>
        /// <param name="date">Fecha y hora a convertir.</param>
        /// <returns>Valor entero largo que representa el tiempo transcurrido desde el 1 de enero de 1970 (UTC) en segundos.</returns>
        public static long DateTimeToInt(DateTime date)
        {
            // A DateTime with Kind Unspecified is treated as local time by ToUniversalTime, so it
            // is shifted by the machine's offset before conversion.
            var dateOffset = new DateTimeOffset(date.ToUniversalTime());
            // Sub-second parts are truncated, so converting back loses milliseconds.
            return dateOffset.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Convierte un valor de tiempo Unix Timestamp a objeto <see cref="DateTime"/> en zona horaria local.
        /// </summary>
        /// <param name="unixTimestamp">Valor numérico del tiempo en segundos desde la época Unix (1 de enero de 1970).</param>
        /// <returns>Objeto <see cref="DateTime"/> ajustado a la zona horaria del sistema local.</returns>
        public static DateTime IntToDateTime(long unixTimestamp)
        {
            // The result has Kind Local and depends on the machine's time zone, e.g. 0 gives
            // 1969-12-31 21:00 at UTC-3.
            return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).LocalDateTime;
        }
    }
}
