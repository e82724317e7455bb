/*
 * Exception that passes its message unchanged to the base Exception, which exposes it as Message.
 */
using System;

namespace Maps.Plugins.ViewModels
{
    /// <summary>
    /// Generic validation exception
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string userFriendlyMessage)
            : base(userFriendlyMessage)
        {
        }
    }
}
