/*
 * Window that activates or deactivates this program's licence on the current machine. It uses the
 * SQL tables LICVAL and LicVal_Dispositivos and values stored through CriptoAES under one
 * current-user registry key. The constructor reads the shared LicValStatus string to choose which
 * button is enabled and, when the licence is active, locks the fields. Activation matches a LICVAL
 * row, raises its count, upserts the device row, then writes the keys that
 * LicVal.VerificoActivacion later rebuilds and compares. Deactivation lowers the count, marks the
 * device inactive and deletes the whole key tree. Both paths start a new copy of the executable
 * and shut this one down.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using UtilidadesCripto;
using UtilidadesModernDialog;
using UtilidadesSQL;
using UtilidadesValidacion;

namespace UtilidadesLicVal
{
    /// <summary>
    /// Class FormLicVal.
    /// Implements the <see cref="System.Windows.Window" />
    /// Implements the <see cref="System.Windows.Markup.IComponentConnector" />
    /// </summary>
    /// <seealso cref="System.Windows.Window" />
    /// <seealso cref="System.Windows.Markup.IComponentConnector" />
    public partial class FormLicVal : Window
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="FormLicVal"/>.
        /// </summary>
        public FormLicVal()
        {
            // Must run first: the Txt* and Btn* controls are created by it, so touching them
            // earlier would fail.
            InitializeComponent();
            // The same machine name becomes NombreDispositivo in LicVal_Dispositivos during
            // activation and deactivation.
            TxtEsteEquipo.Text = InfoSistema.GetNombreEquipo();
            // The entry assembly name is sent as @producto, and VerificoActivacion sends it as
            // @NombreAplicacion, so LICVAL.PRODUCTO must hold exactly this name.
            TxtProducto.Text = Assembly.GetEntryAssembly().GetName().Name;
            TxtEstadoActivacion.Text = LicValStatus.LicenceStatus;
            // Only the exact text "Licencia Activa" counts as active; any other status, including
            // the default "Licencia Inactiva", enables activation and disables deactivation, so
            // the two buttons are never enabled together.
            BtnActivar.IsEnabled = !(LicValStatus.LicenceStatus == "Licencia Activa");
            BtnDesactivar.IsEnabled = LicValStatus.LicenceStatus == "Licencia Activa" ? true : false;

            if (LicValStatus.LicenceStatus == "Licencia Activa")
            {
                // si esta licenciado se rellenan los datos del registro
                TxtNombre.IsEnabled = false;
                // Nombre, Apellido, Empresa, Domicilio and Email stay empty when active;
                // deactivation needs only the order, licence and product fields.
                TxtApellido.IsEnabled = false;
                TxtEmpresa.IsEnabled = false;
                TxtDomicilio.IsEnabled = false;
                TxtEmail.IsEnabled = false;
                TxtOrdenCompra.IsEnabled = false;
                TxtLicencia.IsEnabled = false;
                // los datos deberán existir en el registro
                TxtOrdenCompra.Text = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Ocom").Valor;
                // Ocom and ProdLic are the keys BtnActivar_Click writes, and these two boxes are
                // what BtnDesactivar_Click uses to find the LICVAL row.
                TxtLicencia.Text = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "ProdLic").Valor;
            }

        }
        #region Botones

        /// <summary>
        /// Closes only this window; licence state and registry are untouched.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Maneja el evento Click del botón BtnActivar.
        /// </summary>
        /// <param name="sender">Origen del evento.</param>
        /// <param name="e">Los datos del evento <see cref="RoutedEventArgs"/>.</param>
        private void BtnActivar_Click(object sender, RoutedEventArgs e)
        {

            // Obtener los datos de los TBox del form
            string nombre = TxtNombre.Text;
            // The raw text is captured before validation and sent unchanged as parameters, so each
            // value must equal its column exactly for the lookup and the update to match.
            string apellido = TxtApellido.Text;
            string empresa = TxtEmpresa.Text;
            string domicilio = TxtDomicilio.Text;
            string email = TxtEmail.Text;
            string orden = TxtOrdenCompra.Text;
            string licencia = TxtLicencia.Text;
            string producto = TxtProducto.Text;

            // The && chain stops at the first failing box, so later boxes are not validated on
            // that click; any failure leads to the information dialog at the end.
            if (Validaciones.ValidarTextBox(TxtNombre, "alfanumspc", 0, 3, 50) &&
                Validaciones.ValidarTextBox(TxtApellido, "alfanumspc", 0, 3, 50) &&
                Validaciones.ValidarTextBox(TxtEmpresa, "alfanumspc", 0, 3, 100) &&
                Validaciones.ValidarTextBox(TxtDomicilio, "texto", 0, 3, 255) &&
                Validaciones.ValidarTextBox(TxtEmail, "email", 0, 3, 100) &&
                Validaciones.ValidarTextBox(TxtOrdenCompra, "licencia", 4, 24, 24) &&
                Validaciones.ValidarTextBox(TxtLicencia, "licencia", 4, 24, 24))
            {
                // The using block disposes the connection when it ends, on every branch inside it.
                using (SqlConnection conexion = JADMSQL.CrearConexion(LicVal.CrearCadenaConexion()))
                {
                    try
                    {
                        // A SqlException from Open is swallowed; the state check below turns it
                        // into the "no connection" error dialog. Other exception types still
                        // propagate.
                        conexion.Open();
                    }
                    catch (SqlException)
                    {
                        // se informa al usuario más abajo
                    }

                    // Only an open connection runs the queries; a closed one goes straight to the
                    // connection error.
                    if (conexion.State == ConnectionState.Open)
                    {

                        // Definir las columnas que queremos devolver
                        string[] columnas = { "*" };

                        // Definir la condición de búsqueda
                        string condicion = "NOMBRE = @nombre AND APELLIDO = @apellido AND EMPRESA = @empresa AND DOMICILIO = @domicilio AND EMAIL = @email AND ORDEN = @orden AND LICENCIA = @licencia AND PRODUCTO = @producto";

                        // Definir los parámetros de la consulta
                        var parametros = new Dictionary<string, object>
                        {
                            { "@nombre", nombre },
                            { "@apellido", apellido },
                            { "@empresa", empresa },
                            { "@domicilio", domicilio},
                            { "@email", email},
                            { "@orden", orden },
                            { "@licencia", licencia },
                            { "@producto", producto }
                        };

                        // Ejecutar la consulta SELECT
                        DataTable resultado = JADMSQL.QuerySelect(conexion, columnas, "LICVAL", condicion, null, null, null, parametros);

                        // Verificar si se encontraron registros
                        if (resultado.Rows.Count > 0)
                        {
                            // Obtener el valor de ACTIVADAS de la primera fila
                            DataRow fila = resultado.Rows[0];
                            // A null ACTIVADAS counts as 0. A null MAXIMO also becomes 0, which
                            // makes activadas < maximo false and shows the "no activations left"
                            // warning.
                            int activadas = (fila["ACTIVADAS"] != DBNull.Value) ? Convert.ToInt32(fila["ACTIVADAS"]) : 0;
                            int maximo = (fila["MAXIMO"] != DBNull.Value) ? Convert.ToInt32(fila["MAXIMO"]) : 0;
                            // Computed before the increment, hence the +1. Example: MAXIMO 5 and
                            // ACTIVADAS 2 give 5 - (2 + 1) = 2, shown as the remaining count in
                            // the success message.
                            int activasRestantes = maximo - (activadas + 1);
                            string nombreEquipo = InfoSistema.GetNombreEquipo();
                            // ID links this row to LicVal_Dispositivos.idLICVAL in the device
                            // lookup, insert and update.
                            int idLicVal = (fila["ID"] != DBNull.Value) ? Convert.ToInt32(fila["ID"]) : 0;

                            // Comparar activadas con MAXIMO
                            if (activadas < maximo)
                            {
                                // Si activadas es menor que MAXIMO, incrementar activadas y guardar en el Registro.
                                activadas++;
                                // One timestamp is used for both LICVAL.FECHAULTACTIVACION and the
                                // device's FechaActivacion, so the two rows agree.
                                DateTime fechaActivacion = DateTime.Now; // Obtener la fecha actual

                                // Actualizar LICVAL (Incluye fecha de activación)
                                string updateQuery = "UPDATE LICVAL SET ACTIVADAS = @activadas, FECHAULTACTIVACION = @fechaActivacion WHERE NOMBRE = @nombre AND APELLIDO = @apellido AND EMPRESA = @empresa AND DOMICILIO = @domicilio AND EMAIL = @email AND ORDEN = @orden AND LICENCIA = @licencia AND PRODUCTO = @producto";

                                // The WHERE clause repeats all eight matching fields instead of
                                // using ID. It sets ACTIVADAS to the value read above plus one.
                                var updateParametros = new Dictionary<string, object>
                                {
                                    { "@nombre", nombre },
                                    { "@apellido", apellido },
                                    { "@empresa", empresa },
                                    { "@domicilio", domicilio},
                                    { "@email", email},
                                    { "@orden", orden },
                                    { "@licencia", licencia },
                                    { "@producto", producto },
                                    { "@activadas", activadas },
                                    { "@fechaActivacion", fechaActivacion }
                                };

                                JADMSQL.ExNonQuery(conexion, updateQuery, updateParametros);

                                // Verificar que el dispositivo esté en la tabla de dispositivos
                                string[] columnasDispositivos = { "*" };
                                // A device is identified by the pair (licence ID, machine name),
                                // so the same machine under another licence is a separate row.
                                string condicionDispositivos = "idLICVAL = @idLicVal AND NombreDispositivo = @nombreEquipo";
                                var parametrosDispositivos = new Dictionary<string, object>
                                {
                                    { "@idLicVal", idLicVal },
                                    { "@nombreEquipo", nombreEquipo }
                                };

                                DataTable dispositivosResultado = JADMSQL.QuerySelect(conexion, columnasDispositivos, "LicVal_Dispositivos", condicionDispositivos, null, null, null, parametrosDispositivos);

                                // No row inserts the device; an existing row, such as one left
                                // inactive by deactivation, is updated instead. ACTIVADAS has
                                // already been raised in both cases.
                                if (dispositivosResultado.Rows.Count == 0)
                                {
                                    // Si el dispositivo no está registrado, agregarlo
                                    string insertarDispositivoQuery = "INSERT INTO LicVal_Dispositivos (idLICVAL, NombreDispositivo, FechaActivacion, Activo) VALUES (@idLicVal, @nombreEquipo, @fechaActivacion, @activo)";
                                    // New device rows start with Activo = true.
                                    // VerificoActivacion's join requires D.Activo = 1 for the
                                    // licence to count as active.
                                    var insertarDispositivoParametros = new Dictionary<string, object>
                                    {
                                        { "@idLicVal", idLicVal },
                                        { "@nombreEquipo", nombreEquipo },
                                        { "@fechaActivacion", fechaActivacion },
                                        { "@activo", true }
                                    };

                                    JADMSQL.ExNonQuery(conexion, insertarDispositivoQuery, insertarDispositivoParametros);
                                }
                                else
                                {
                                    // Si el dispositivo ya está registrado, actualizar su estado a activo
                                    updateQuery = "UPDATE LicVal_Dispositivos SET FechaActivacion = @fechaActivacion, Activo = @activo WHERE idLICVAL = @idLicVal AND NombreDispositivo = @nombreEquipo";
                                    // Reactivation refreshes the date and sets Activo back to true
                                    // on the existing row.
                                    var updateDispositivoParametros = new Dictionary<string, object>
                                    {
                                        { "@idLicVal", idLicVal },
                                        { "@nombreEquipo", nombreEquipo },
                                        { "@fechaActivacion", fechaActivacion },
                                        { "@activo", true }
                                    };

                                    JADMSQL.ExNonQuery(conexion, updateQuery, updateDispositivoParametros);
                                }


                                // leer llaves del registro, generadas en programa de inicio
                                var resultado1 = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Fein");
                                // Fein, SrVol and Mana are written by LicVal.VerificoActivacion on
                                // first run. If a read is not Ok, an empty string takes part in
                                // actCod instead.
                                string Fein = resultado1.Estado == CriptoAES.EstadoRegistro.Ok ? resultado1.Valor : "";
                                var resultado2 = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "SrVol");
                                string SrVol = resultado2.Estado == CriptoAES.EstadoRegistro.Ok ? resultado2.Valor : "";
                                var resultado3 = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Mana");
                                string Mana = resultado3.Estado == CriptoAES.EstadoRegistro.Ok ? resultado3.Valor : "";

                                // crear y guardar llaves de activacion dentro del registro
                                string Empresa = TxtEmpresa.Text;
                                // Empresa, Ocom and ProdLic are stored from the text boxes.
                                // VerificoActivacion reads them back, and the constructor shows
                                // Ocom and ProdLic when active.
                                CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "Empresa", Empresa);
                                string Ocom = TxtOrdenCompra.Text;
                                CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "Ocom", Ocom);
                                string ProdLic = TxtLicencia.Text;
                                CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "ProdLic", ProdLic);

                                // crear clave de registro
                                string actCod = Fein + SrVol + Mana + Empresa + Ocom + ProdLic;
                                // The concatenation order must match the one VerificoActivacion
                                // rebuilds from the registry. Any difference makes its comparison
                                // fail and yields "prueba" instead of "activo".
                                CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "actCod", actCod);

                                // Shown modally with this window as owner, so the restart below
                                // only runs after the user dismisses it.
                                ModernDialog.ShowSuccess($"Licencia activada correctamente. Quedan {activasRestantes} disponibles.\n\nLa aplicación se cerrará para completar la activación.\nLuego reinicie la aplicación y estará aplicada su licencia.", "Licencia", this);

                                //cambio el estado en formlicval
                                TxtEstadoActivacion.Text = "activado";

                                // Cerrar la aplicación y Reiniciar La aplicación
                                Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                                // Process.Start first launches a new instance from the same
                                // executable file; Shutdown then ends the current application.
                                Application.Current.Shutdown();

                            }
                            else
                            {
                                // Reached when the count has hit the maximum, for example 5 of 5;
                                // nothing is written to the database or the registry.
                                ModernDialog.ShowWarning("Ya no hay activaciones disponibles para esta licencia.", "Licencia", this);
                            }
                        }
                        else
                        {
                            // No LICVAL row matched all eight values, including the product name
                            // taken from the assembly.
                            ModernDialog.ShowError("No se encontró un registro que coincida con los datos proporcionados. Verifique la información e intente nuevamente.", "Licencia", this);
                        }

                    }
                    else
                    {
                        // Open failed or left the connection closed, so no query ran.
                        ModernDialog.ShowError("No se pudo establecer conexión con la base de datos.", "Licencia", this);
                    }
                }
            }
            else
            {
                // At least one box failed validation, so no connection was attempted.
                ModernDialog.ShowInformation("Verificar los datos en los campos marcados en rojo.", "Licencia", this);
            }
        }


        /// <summary>
        /// Desactiva la licencia del software.
        /// </summary>
        /// <param name="sender">El origen del evento.</param>
        /// <param name="e">Los datos del evento.</param>
        private void BtnDesactivar_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes proceeds; No and Cancel leave the database, registry and process untouched.
            if (ModernDialog.ShowQuestionYesNoCancel("¿Está seguro que desea desactivar la licencia en este equipo?", "Licencia", this) == DialogResultType.Yes)
            {
                using (SqlConnection conexion = JADMSQL.CrearConexion(LicVal.CrearCadenaConexion()))
                {
                    // Unlike activation, an exception from Open is not caught here; it leaves the
                    // method before the registry deletion and the restart.
                    conexion.Open();

                    if (conexion.State == ConnectionState.Open)
                    {

                        // Obtener datos necesarios
                        string orden = TxtOrdenCompra.Text;
                        // These boxes were filled from the registry by the constructor when the
                        // status was active, so the lookup uses the stored order and licence.
                        string licencia = TxtLicencia.Text;
                        string producto = TxtProducto.Text;

                        // Definir las columnas que queremos devolver
                        string[] columnas = { "*" };

                        // Definir la condición de búsqueda
                        string condicion = "ORDEN = @orden AND LICENCIA = @licencia AND PRODUCTO = @producto";

                        // Definir los parámetros de la consulta
                        var parametros = new Dictionary<string, object>
                        {
                            { "@orden", orden },
                            { "@licencia", licencia },
                            { "@producto", producto }
                        };

                        // Ejecutar la consulta SELECT
                        DataTable resultado = JADMSQL.QuerySelect(conexion, columnas, "LICVAL", condicion, null, null, null, parametros);

                        // Verificar si se encontraron registros
                        if (resultado.Rows.Count > 0)
                        {
                            // Obtener el valor de ACTIVADAS de la primera fila y restar 1
                            DataRow fila = resultado.Rows[0];
                            // With ACTIVADAS null or 0, the database is left unchanged, but the
                            // registry key is still deleted below.
                            int activadas = (fila["ACTIVADAS"] != DBNull.Value) ? Convert.ToInt32(fila["ACTIVADAS"]) : 0;
                            int idLicVal = (fila["ID"] != DBNull.Value) ? Convert.ToInt32(fila["ID"]) : 0;

                            // Comparar activadas con 0
                            if (activadas > 0)
                            {
                                // Si activadas es mayor que 0, restar 1
                                activadas--;

                                // Actualizar LICVAL
                                string updateQuery = "UPDATE LICVAL SET ACTIVADAS = @activadas WHERE ID = @idLicVal";
                                // Unlike activation, this update targets the row by ID.
                                var updateParametros = new Dictionary<string, object>
                                {
                                    { "@activadas", activadas },
                                    { "@idLicVal", idLicVal }
                                };

                                JADMSQL.ExNonQuery(conexion, updateQuery, updateParametros);

                                // Obtener el nombre del equipo
                                string nombreEquipo = InfoSistema.GetNombreEquipo();

                                // Actualizar LicVal_Dispositivos
                                updateQuery = "UPDATE LicVal_Dispositivos SET Activo = @activo WHERE idLICVAL = @idLicVal AND NombreDispositivo = @nombreEquipo";
                                // Only this machine's device row is marked inactive. The row is
                                // kept, so a later activation takes the update branch instead of
                                // inserting.
                                var updateDispositivoParametros = new Dictionary<string, object>
                                {
                                    { "@activo", false },
                                    { "@idLicVal", idLicVal },
                                    { "@nombreEquipo", nombreEquipo }
                                };

                                JADMSQL.ExNonQuery(conexion, updateQuery, updateDispositivoParametros);

                            }
                        }
                    }
                }

                // Borrar las claves del registro
                try
                {
                    // Removes the whole subkey tree under HKEY_CURRENT_USER, including Fein,
                    // BKFein, SrVol, Mana and actCod, so the next VerificoActivacion call finds no
                    // Fein and recreates the keys. ArgumentException, raised when the key is
                    // absent, is ignored.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(rutaRegistro);
                }
                catch (ArgumentException)
                {
                    // La clave no existe en el registro, no se requiere ninguna acción especial
                }

                // Shown even when no LICVAL row was found or the count was already 0.
                ModernDialog.ShowSuccess("Licencia desactivada correctamente.\n\nLa aplicación se cerrará para completar la desactivación.\nLuego reinicie la aplicación y estará desactivada su licencia.", "Licencia", this);

                // Cerrar la aplicación y Reiniciar La aplicación
                Process.Start(Process.GetCurrentProcess().MainModule.FileName);
                // The same restart sequence as activation: a new instance starts, then the current
                // application shuts down.
                Application.Current.Shutdown();
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER used by every registry read, write and delete in this
        /// window. It is static so the constructor and both handlers share the one path.
        /// </summary>
        private static string rutaRegistro = @"SOFTWARE\QUARORIO\RALSALIA";

        #endregion
    }
}
