namespace UtilidadesLicVal
{
    // Estado de la licencia compartido por la aplicación
    public static class LicValStatus
    {

        // Valueproperty for info to display on form1, Estado de la Licencia
        public static string LicenceStatus { get; set; } = "Licencia Inactiva";

    }
}
