using System;

namespace Solvodex.Exceptions
{
    /// <summary>
    /// The gateway answered every poll without a Message in its body.
    /// </summary>
    public class MissingMessageException : Exception
    {
    }
}
