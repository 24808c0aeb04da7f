using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace GalraRen.Desktop.Core
{
    /// <summary>
    /// Sealed exception that carries only a message, with no inner exception or other data.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}
