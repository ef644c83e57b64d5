using System;

namespace Plugin.App.Core.Exceptions
{
    /// <summary>
    /// Ошибка, о которой нужно сообщить кассиру
    /// </summary>
    public class ValidationPluginException : Exception
    {
        /// <summary>
        /// Only the message is kept; no inner exception is attached.
        /// </summary>
        public ValidationPluginException(string message) : base(message)
        {
        }
    }
}
