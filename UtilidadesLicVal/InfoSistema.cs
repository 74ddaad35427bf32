using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace UtilidadesLicVal
{
    // Información del sistema usada para la licencia
    public static class InfoSistema
    {
        // Importa la función GetVolumeInformation de Windows
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool GetVolumeInformation(
            string lpRootPathName,
            StringBuilder lpVolumeNameBuffer,
            int nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// Recupera la unidad del sistema instalado
        /// </summary>
        /// <returns>string</returns>
        public static string GetLetraSistema()
        {
            // Obtener el directorio del sistema actual
            string systemDirectory = Path.GetPathRoot(Environment.SystemDirectory);

            // Obtener la letra de la unidad sin la barra al final
            return systemDirectory.TrimEnd('\\');
        }

        /// <summary>
        /// Obtiene el número de serie de la unidad del volumen dado
        /// </summary>
        /// <param name="letraUnidad"></param>
        /// <returns>string</returns>
        public static string GetSerialVolumen(string letraUnidad)
        {
            // Any failure, including a null letraUnidad or the native call being unavailable,
            // yields an empty string, the same as a failed call.
            try
            {
                // Llamar a GetVolumeInformation usando la letra de la unidad recuperada
                uint serialNumber, maxComponentLength, fileSystemFlags;
                // Each buffer's capacity is passed as its size, so the native call writes no more
                // than that.
                StringBuilder volumeNameBuffer = new StringBuilder(261);
                StringBuilder fileSystemNameBuffer = new StringBuilder(261);

                // Input already ending in a backslash is passed unchanged; GetLetraSistema trims
                // its trailing backslash, so its output takes the other branches. On success the
                // serial is uppercase hex without padding, e.g. 0x00AB12CD gives "AB12CD".
                if (GetVolumeInformation(
                        letraUnidad.EndsWith("\\") ? letraUnidad : letraUnidad.Contains(':') ? letraUnidad + "\\\\" : letraUnidad + ":\\\\",
                        volumeNameBuffer,
                        volumeNameBuffer.Capacity,
                        out serialNumber,
                        out maxComponentLength,
                        out fileSystemFlags,
                        fileSystemNameBuffer,
                        fileSystemNameBuffer.Capacity))
                {
                    // Formatear el número de serie en hexadecimal
                    return serialNumber.ToString("X");
                }
                else
                {
                    // Devolver vacío si no se puede recuperar la información del volumen
                    return String.Empty;
                }
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Recuperar el nombre  de la máquina
        /// </summary>
        /// <returns>string</returns>
        public static string GetNombreEquipo()
        {
            return Environment.MachineName;
        }

        public static string GetOS()
        {
            // Free-form text whose format varies by platform and runtime.
            return RuntimeInformation.OSDescription;
        }


    }
}
