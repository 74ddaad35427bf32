/*
 * Defines an exception that records the path of the file involved and whether it was being read,
 * written or both, along with the enum naming those three kinds of access.
 */
using System;

namespace RALSALIA.Exceptions
{
    /// <summary>
    /// Exception personalizada para errores de acceso a archivos
    /// </summary>
    public class FileAccessException : Exception
    {
        public string FilePath { get; }
        public FileAccessType AccessType { get; }

        public FileAccessException(string message, string filePath, FileAccessType accessType)
            : base(message)
        {
            FilePath = filePath;
            AccessType = accessType;
        }

        /// <summary>
        /// This overload keeps the underlying cause as InnerException.
        /// </summary>
        public FileAccessException(string message, string filePath, FileAccessType accessType, Exception innerException)
            : base(message, innerException)
        {
            FilePath = filePath;
            AccessType = accessType;
        }
    }

    public enum FileAccessType
    {
        Read,
        Write,
        ReadWrite
    }
}
