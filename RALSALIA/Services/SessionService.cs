/*
 * Moves review sessions between DataReviewResult and JSON files in a Sesiones folder beside the
 * application. Saving goes through ConvertToSessionState and then SaveSession. Reopening goes
 * through LoadSession and then ConvertToReviewResult. Both conversions hand over the same list and
 * file info objects rather than copies, so the review and the session share one set of rows. File
 * problems come back as messages through out parameters, not as exceptions.
 */
using System;
using System.IO;
using System.Text.Json;
using RALSALIA.Models;

namespace RALSALIA.Services
{
    /// <summary>
    /// Saves and loads review sessions as JSON files in the "Sesiones" folder under the
    /// application's base directory.
    /// </summary>
    public class SessionService
    {
        /// <summary>
        /// Used by both writing and reading. Indented output keeps a saved session readable as
        /// plain text.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public string GetSessionsDirectory()
        {
            // The folder is created on first use, so SaveSession can combine a path with it
            // without checking that it exists.
            var sessionsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sesiones");
            if (!Directory.Exists(sessionsFolder))
                Directory.CreateDirectory(sessionsFolder);
            return sessionsFolder;
        }

        /// <summary>
        /// "Clientes.xlsx" gives for example "Sesion_Clientes_20261213_104500.json".
        /// </summary>
        public string GenerateSuggestedFileName(string sourceFileName)
        {
            // The stamp uses local time, down to the second.
            return $"Sesion_{Path.GetFileNameWithoutExtension(sourceFileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
        }

        public ReviewSessionState ConvertToSessionState(DataReviewResult reviewResult)
        {
            return new ReviewSessionState
            {
                SourceFile = reviewResult.SourceFile,
                TargetFile = reviewResult.TargetFile,
                Rules = reviewResult.Rules,
                Rows = reviewResult.Rows,
                GlobalErrors = reviewResult.GlobalErrors,
                GlobalWarnings = reviewResult.GlobalWarnings,
                Statistics = new ReviewSessionStatistics
                {
                    TotalRows = reviewResult.TotalRows,
                    ValidRows = reviewResult.ValidRows,
                    WarningRows = reviewResult.WarningRows,
                    ErrorRows = reviewResult.ErrorRows
                }
            };
        }

        public DataReviewResult ConvertToReviewResult(ReviewSessionState sessionState)
        {
            // Statistics is left out because DataReviewResult computes its counts from Rows.
            return new DataReviewResult
            {
                SourceFile = sessionState.SourceFile,
                TargetFile = sessionState.TargetFile,
                Rules = sessionState.Rules,
                Rows = sessionState.Rows,
                GlobalErrors = sessionState.GlobalErrors,
                GlobalWarnings = sessionState.GlobalWarnings
            };
        }

        /// <summary>
        /// Writes the session under fileName in the sessions folder. On success result holds the
        /// full path, otherwise the reason.
        /// </summary>
        public bool SaveSession(ReviewSessionState sessionState, string fileName, out string result)
        {
            try
            {
                var filePath = Path.Combine(GetSessionsDirectory(), fileName);
                // An existing file of the same name is overwritten.
                File.WriteAllText(filePath, JsonSerializer.Serialize(sessionState, JsonOptions));
                result = filePath;
                return true;
            }
            catch (Exception ex)
            {
                // On failure the out parameter carries the exception message instead of a path, so
                // callers must check the return value before treating it as a path.
                result = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null, with the reason in errorMessage, for a missing, unreadable or malformed
        /// file.
        /// </summary>
        public ReviewSessionState? LoadSession(string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (!File.Exists(filePath))
            {
                errorMessage = $"No se encontró el archivo de sesión '{filePath}'.";
                return null;
            }

            try
            {
                var sessionState = JsonSerializer.Deserialize<ReviewSessionState>(File.ReadAllText(filePath), JsonOptions);
                // A file holding the JSON literal null deserializes without throwing, so it is
                // reported here and the method still returns null.
                if (sessionState == null)
                {
                    errorMessage = "El archivo de sesión no contiene datos.";
                }
                return sessionState;
            }
            catch (Exception ex)
            {
                // Catches read failures as well as malformed or mismatched JSON.
                errorMessage = $"El archivo de sesión no es válido: {ex.Message}";
                return null;
            }
        }
    }
}
