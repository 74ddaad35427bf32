using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using UtilidadesCripto;
using UtilidadesModernDialog;
using UtilidadesSQL;
using UtilidadesValidacion;

namespace UtilidadesLicVal
{
    /// <summary>
    /// Administration class for licensing validations
    /// </summary>
    public static class LicVal
    {

        /// <summary>
        /// Crea la cadena de conexión para LicVal usando la definición compartida de UtilidadesSQL.
        /// </summary>
        /// <returns>Cadena de conexión para licenciamiento.</returns>
        public static string CrearCadenaConexion()
        {
            // Servidor (valor de ejemplo)
            int[] datosServidor = { 0 };
            // Base de datos (valor de ejemplo)
            int[] datosBasedenM = { 0 };
            // ID de usuario (valor de ejemplo)
            int[] datosID = { 0 };
            // pass de usuario (valor de ejemplo)
            int[] datosPass = { 0 };
            // mis datos (valor de ejemplo)
            int[] misDatos = { 0 };

            return JADMSQL.DefCadenaConexion(datosServidor, datosBasedenM, datosID, datosPass, misDatos);

        }


        /// <summary>
        /// Activa un producto basado en la clave de licencia proporcionada.
        /// </summary>
        /// <param name="licencia">La clave de licencia.</param>
        /// <param name="claveMaestra">La clave maestra.</param>
        /// <param name="rutaRegistro">La ruta del registro.</param>
        /// <returns>True si el producto se activa correctamente, de lo contrario false.</returns>
        public static bool ActivarProducto(string licencia, string claveMaestra, string rutaRegistro)
        {
            bool success = false;

            // Crear la conexión a la base de datos
            using (SqlConnection conexion = JADMSQL.CrearConexion(CrearCadenaConexion()))
            {
                conexion.Open();

                success = true;
                return success;
            }
        }


        /// <summary>
        /// Verifica si la licencia del producto está activada.
        /// </summary>
        /// <returns>Estado de la activación.</returns>
        public static string VerificoActivacion(string rutaRegistro)
        {
            string enumValue = "no"; //por defecto

            //dias de prueba
            int diasDePrueba = 7;

            // Variables del registro del sistema en la licencia del cliente

            // Fecha primera ejecucion
            string Fein = "";
            // Backup Fecha primera ejecucion
            string BFein = "";
            // Volume Serial Number
            string SrVol = "";
            // Nombre maquina
            string Mana = "";
            // nombre del cliente
            string Empresa = "";
            // orden de compra
            string Ocom = "";
            // Licencia del producto
            string ProdLic = "";
            // actCod
            string actCod = "";

            // Ordenar y validar los datos de la licencia en el registro
            // me fijo si existen los valores en el registro
            var resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Fein");
            switch (resultado.Estado)
            {
                case CriptoAES.EstadoRegistro.NoExiste:
                    // Si no existe se crea por primera vez se instala o todo el tema de la licencia.
                    // creo las claves de registro.
                    try
                    {
                        CriptoAES.GeneraYGuardaClavesEnRegistro(CriptoAES.dsplt, rutaRegistro);
                        // la key principal es la que tiene la fecha de inicio del trial (primera ejecución)
                        // ponemos los datos que vamos a tomar de la maquina
                        Fein = FechasHelper.DateTimeToInt(DateTime.Now).ToString(); // lo convertiremos en numero
                        CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "Fein", Fein);
                        CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "BKFein", Fein);
                        CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "SrVol", InfoSistema.GetSerialVolumen(InfoSistema.GetLetraSistema()));
                        CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "Mana", InfoSistema.GetNombreEquipo());
                        // retornamos prueba porque es la 1a ejecucion
                        enumValue = "prueba";
                    }
                    catch (Exception)
                    {
                        // error de sistema
                        enumValue = "error";
                    }

                    break;
                case CriptoAES.EstadoRegistro.Vacio:
                    // la clave del registro esta mal formada
                    enumValue = "kgaste";

                    break;
                case CriptoAES.EstadoRegistro.Ok:
                    // la clave esta perfecta y almaceno la Fecha Primera Ejecucion
                    Fein = resultado.Valor;
                    // paso  a seguir validando con otra fecha
                    enumValue = "sigo";
                    break;
                default:
                    break;
            }


            // 1er control: Fein = BFein
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "BKFein");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    BFein = resultado.Valor;
                    if (Fein == BFein)
                    {
                        enumValue = "sigo";
                    }
                    else
                    {
                        enumValue = "kgaste";
                    }
                }
                else
                {
                    enumValue = "kgaste";
                }
            }

            // 2do control: Volume Serial Number
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "SrVol");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    SrVol = resultado.Valor;
                    if (SrVol == InfoSistema.GetSerialVolumen(InfoSistema.GetLetraSistema()))
                    {
                        enumValue = "sigo";
                    }
                    else
                    {
                        enumValue = "prueba";
                    }
                }
                else
                {
                    enumValue = "kgaste";
                }
            }

            // 3er control: NombreEquipo
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Mana");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    Mana = resultado.Valor;
                    if (Mana == InfoSistema.GetNombreEquipo())
                    {
                        enumValue = "sigo";
                    }
                    else
                    {
                        enumValue = "prueba";
                    }
                }
                else
                {
                    enumValue = "kgaste";
                }
            }

            // Leer en registro empresa, ocom y prodlic
            // 4to control: nombre empresa
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Empresa");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    Empresa = resultado.Valor;
                    enumValue = "sigo";
                }
                else
                {
                    enumValue = "prueba";
                }
            }

            // 5to control: orden de compra
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "Ocom");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    Ocom = resultado.Valor;
                    enumValue = "sigo";
                }
                else
                {
                    enumValue = "prueba";
                }
            }

            // 6to control: licencia del producto
            if (enumValue == "sigo")
            {
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "ProdLic");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    ProdLic = resultado.Valor;
                    enumValue = "sigo";
                }
                else
                {
                    enumValue = "prueba";
                }
            }

            // validar con la key de activacion actCod
            if (enumValue == "sigo")
            {
                actCod = Fein + SrVol + Mana + Empresa + Ocom + ProdLic;
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "actCod");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    if (actCod == resultado.Valor)
                    {
                        enumValue = "activo";
                    }
                    else
                    {
                        enumValue = "prueba";
                    }
                }
                else
                {
                    // es MUY MUY extraño que llegue aca, igual el sistema le da el beneficio
                    // de los días de prueba.
                    enumValue = "prueba";
                }
            }

            // hasta el momento esta activado, revisar cada cierta cantidad de días
            // si la licencia esta activada en la base de datos (Si esta operativa en internet)
            //primero valida contra la fecha de la ultima verificacion

            if (enumValue == "activo")
            {
                // obtengo el valor de la ultima verificacion
                resultado = CriptoAES.LeerClaveCriptoReg(rutaRegistro, "FultVer");
                if (resultado.Estado == CriptoAES.EstadoRegistro.Ok)
                {
                    DateTime fechaUltVer = FechasHelper.IntToDateTime(int.Parse(resultado.Valor));
                    TimeSpan diferencia = DateTime.Now - fechaUltVer;

                    // si supera los días indicados debe verificar que la licencia esta vigente
                    if (diferencia.TotalDays > diasDePrueba)
                    {
                        // debe verificar que la licencia esta vigente en la base de datos
                        enumValue = "verificar";
                    }
                    else
                    {
                        enumValue = "activo";
                    }
                }
                else
                {
                    // es MUY MUY extraño que llegue aca, obliga a que verifique
                    enumValue = "verificar";
                }
            }

            if (enumValue == "verificar")
            {
                // Crear la conexión a la base de datos
                using (SqlConnection conexion = JADMSQL.CrearConexion(CrearCadenaConexion()))
                {
                    try
                    {
                        conexion.Open();
                    }
                    catch (SqlException)
                    {
                        // sin conexión: se trata como no verificado
                    }

                    if (conexion.State == ConnectionState.Open)
                    {
                        // Definir las columnas que queremos devolver
                        string[] columnas = { "*" };

                        // Obtener datos necesarios
                        string tabla = "dbo.LICVAL L INNER JOIN dbo.LicVal_Dispositivos D ON D.IdLICVAL = L.ID";
                        string condicion = "L.EMPRESA = @Empresa AND L.ORDEN = @Ocom AND L.LICENCIA = @ProdLic AND L.PRODUCTO = @NombreAplicacion AND D.NombreDispositivo = @Mana AND D.Activo = 1";
                        var parametros = new Dictionary<string, object>
                        {
                            { "@Empresa", Empresa },
                            { "@Ocom", Ocom },
                            { "@ProdLic", ProdLic },
                            { "@NombreAplicacion", Assembly.GetEntryAssembly().GetName().Name },
                            { "@Mana", Mana }
                        };

                        DataTable resultadoSQLLicVal = JADMSQL.QuerySelect(conexion, columnas, tabla, condicion, null, null, null, parametros);

                        if (resultadoSQLLicVal != null && resultadoSQLLicVal.Rows.Count > 0)
                        {
                            // Actualiza a enum value con el estado de la licencia
                            enumValue = "activo";
                        }
                        else
                        {
                            // Actualiza a enum value con el estado de la licencia
                            enumValue = "kgaste";

                            ModernDialog.ShowInformation("La licencia de este dispositivo no está activa.", "Verificación de Activación");
                        }
                    }
                    else
                    {
                        enumValue = "noverifica";
                    }
                }
                if (enumValue == "activo")
                {
                    // guarda la fecha de comprobacion
                    string FeVeri = FechasHelper.DateTimeToInt(DateTime.Now).ToString();
                    CriptoAES.GuardarClaveCriptoReg(rutaRegistro, "FultVer", FeVeri);
                }
            }

            switch (enumValue)
            {
                case "prueba":
                    // le descuento el tiempo de prueba restante
                    int diasRestantes = diasDePrueba - (int)((DateTime.Now - FechasHelper.IntToDateTime(int.Parse(Fein))).TotalDays);
                    if (diasRestantes < 1)
                    {
                        enumValue = "finprueba";
                    }
                    else
                    {
                        enumValue = "prueba" + diasRestantes.ToString();
                    }
                    break;
                case "kgaste":
                    enumValue = "kgaste";
                    break;
                case "error":
                    enumValue = "error";
                    break;
                case "activo":
                    enumValue = "activo";
                    break;
                case "noverifica":
                    enumValue = "noverifica" + diasDePrueba.ToString();
                    break;
                default:
                    // es MUY MUY extraño que llegue acá
                    enumValue = "error";
                    break;

            }
            return enumValue;
        }

    }
}
