/*
 * Stores an AES key and IV per Windows user and uses them to keep encrypted string values under a
 * registry path in HKEY_CURRENT_USER. GeneraYGuardaClavesEnRegistro must run first: it draws
 * random characters from a master string, protects them with DPAPI for the current user and writes
 * them as Base64 values named AES_Key and AES_IV. RecuperaClaves reverses that step.
 * GuardarClaveCriptoReg and LeerClaveCriptoReg call it before encrypting or decrypting a named
 * value under the same path through Encriptar and Desencriptar. Reads report their outcome through
 * ResultadoRegistro and EstadoRegistro.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace UtilidadesCripto
{
    public static class CriptoAES
    {
        // --- Internos de token (no los usan tus clientes) ---
        private static string ArmaCadenaRandom(string fuente, int cantidad)
        {
            // Each output character is fuente[b % fuente.Length] for one cryptographic random byte
            // b. For example, with a 256-character source, byte 200 picks the 201st character.
            var chars = new char[cantidad];
            var bytes = new byte[cantidad];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
            for (int i = 0; i < cantidad; i++)
            {
                int idx = bytes[i] % fuente.Length;
                chars[i] = fuente[idx];
            }
            return new string(chars);
        }

        /// <summary>
        /// Builds a string from 1-based positions of cadena in the order given and silently skips
        /// positions outside 1..Length. For "ABCDE" and {2, 5, 9} it returns "BE", and a repeated
        /// position repeats its character.
        /// </summary>
        public static string OCO(string cadena, int[] posi)
        {
            var sb = new StringBuilder();
            foreach (var p in posi)
            {
                if (p < 1 || p > cadena.Length) continue;
                sb.Append(cadena[p - 1]);
            }
            return sb.ToString();
        }

        // --- Generación y recuperación (ejecución única por equipo) ---
        public static void GeneraYGuardaClavesEnRegistro(string cadenaMaestra, string rutaRegistro)
        {
            // A master string shorter than 256 characters is rejected before anything is generated
            // or written.
            if (cadenaMaestra.Length < 256)
                throw new ArgumentException($"La cadena maestra debe tener al menos 256 caracteres y tiene {cadenaMaestra.Length}.");

            string tokenKey = ArmaCadenaRandom(cadenaMaestra, 32);
            string tokenIv = ArmaCadenaRandom(cadenaMaestra, 16);

            // The tokens become key and IV through UTF-8. When the master string is all ASCII, the
            // 32-character token gives a 32-byte AES-256 key and the 16-character token a 16-byte
            // IV.
            byte[] keyBytes = Encoding.UTF8.GetBytes(tokenKey);
            byte[] ivBytes = Encoding.UTF8.GetBytes(tokenIv);

            // With DataProtectionScope.CurrentUser, only the same Windows user account can
            // unprotect these bytes.
            byte[] protectedKey = ProtectedData.Protect(keyBytes, null, DataProtectionScope.CurrentUser);
            byte[] protectedIv = ProtectedData.Protect(ivBytes, null, DataProtectionScope.CurrentUser);

            // CreateSubKey opens the key if it already exists, so a second run replaces the stored
            // pair, and values encrypted with the old pair no longer decrypt.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(rutaRegistro, true))
            {
                rk.SetValue("AES_Key", Convert.ToBase64String(protectedKey));
                rk.SetValue("AES_IV", Convert.ToBase64String(protectedIv));
            }
        }
        /// <summary>
        /// An absent subkey gives NoExiste, while a missing or blank value, bad Base64 or a failed
        /// unprotect all give Vacio. Callers should rely on key and iv only when Estado is Ok.
        /// </summary>
        public static ResultadoRegistro RecuperaClaves(string rutaRegistro, out byte[] key, out byte[] iv)
        {
            key = null;
            iv = null;

            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rutaRegistro))
            {
                if (rk == null)
                    return new ResultadoRegistro { Estado = EstadoRegistro.NoExiste };

                string b64Key = rk.GetValue("AES_Key")?.ToString();
                string b64Iv = rk.GetValue("AES_IV")?.ToString();

                if (string.IsNullOrWhiteSpace(b64Key) || string.IsNullOrWhiteSpace(b64Iv))
                    return new ResultadoRegistro { Estado = EstadoRegistro.Vacio };

                try
                {
                    byte[] protKey = Convert.FromBase64String(b64Key);
                    byte[] protIv = Convert.FromBase64String(b64Iv);

                    key = ProtectedData.Unprotect(protKey, null, DataProtectionScope.CurrentUser);
                    iv = ProtectedData.Unprotect(protIv, null, DataProtectionScope.CurrentUser);
                    return new ResultadoRegistro { Estado = EstadoRegistro.Ok };
                }
                catch
                {
                    // Any exception from decoding or unprotecting is reported as Vacio, the same
                    // as an empty value.
                    return new ResultadoRegistro { Estado = EstadoRegistro.Vacio };
                }
            }
        }


        // --- Encriptar/Desencriptar estándar (Base64) ---
        public static string Encriptar(string textoPlano, byte[] key, byte[] iv)
        {
            // Uses the Aes defaults of CBC with PKCS7 padding, so output is padded to 16-byte
            // blocks. For example, 5 ASCII characters encrypt to 16 bytes, which become 24 Base64
            // characters.
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cryptoStream))
                    {
                        sw.Write(textoPlano);
                    }
                    // ms is read only after the writer and CryptoStream are disposed, because
                    // disposing them writes the final padded block. ToArray still works on the
                    // closed MemoryStream.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Desencriptar(string textoEncriptado, byte[] key, byte[] iv)
        {
            // Invalid Base64 throws FormatException here. A key or IV different from the
            // encrypting pair makes decryption fail or return different text.
            byte[] buffer = Convert.FromBase64String(textoEncriptado);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var ms = new MemoryStream(buffer))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        // --- Guardar/Leer claves en registro usando tu scheme AES ---
        public static void GuardarClaveCriptoReg(string rutaRegistro, string nombreValor, string textoPlano)
        {
            var estado = RecuperaClaves(rutaRegistro, out var key, out var iv);
            // Without a usable stored key and IV, the method returns without writing and without
            // reporting it.
            if (estado.Estado != EstadoRegistro.Ok || key == null || iv == null) return;

            string cifrado = Encriptar(textoPlano, key, iv);

            // The value sits beside AES_Key and AES_IV under the same subkey, so a nombreValor
            // equal to either name would overwrite it.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(rutaRegistro, true))
                rk.SetValue(nombreValor, cifrado);
        }

        public static ResultadoRegistro LeerClaveCriptoReg(string rutaRegistro, string nombreValor)
        {
        
            var estado = RecuperaClaves(rutaRegistro, out var key, out var iv);
            // A failed key recovery is returned to the caller unchanged.
            if (estado.Estado != EstadoRegistro.Ok || key == null || iv == null) return estado;

            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rutaRegistro))
            {

                if (rk == null)
                    return new ResultadoRegistro { Estado = EstadoRegistro.NoExiste };

                string cifrado = rk.GetValue(nombreValor)?.ToString();
                if (string.IsNullOrEmpty(cifrado))
                    return new ResultadoRegistro { Estado = EstadoRegistro.Vacio };

                // Exceptions from Desencriptar are not caught here and reach the caller.
                string plano = Desencriptar(cifrado, key, iv);
                return new ResultadoRegistro { Estado = EstadoRegistro.Ok, Valor = plano };
            }



        }




        // Cadena maestra con 256 caracteres exactos (puedes cambiar el orden si quieres).
        public static string dsplt =
            "!A2bC3dE4fG5hI6jK7lM8nO9pQ0rS@tU#vW$xY%zZ^1aB&cD*eF(gH)iJ-kL_mN+oP=qR|sT[uV]wX{yY}zZ<" +
            "0A>2C?4E~5F`6G7H8I9J0K1L2M3N4O5P6Q7R8S9TZXCVBNMASDFGHJKLQWERTYUIOP0987654321><;}{][+=" +
            "_-)(*&^%$#@!~`|/.,qwertyuioplkjhgfdsazxcvbnmPOIUYTREWQLKJHGFDSAMNBVCXZ3465grdeFTh54127";


        // Resultado de lecturas de registro para distinguir casos
        public enum EstadoRegistro
        {
            NoExiste = 0,  // la clave del registro no existe
            Vacio = 1,  // existe pero no hay valor o está vacío
            Ok = 2   // leído correctamente
        }
        /// <summary>
        /// Valor is set only by LeerClaveCriptoReg on Ok; every other result leaves it null.
        /// </summary>
        public class ResultadoRegistro
        {
            public EstadoRegistro Estado { get; set; }
            public string Valor { get; set; }
        }



    }
}
