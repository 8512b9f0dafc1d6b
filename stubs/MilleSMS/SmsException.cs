// Stand-in for the maker's MilleSMS library: the error of an SMS send, with the text to show the user.
using System;

namespace MilleSMS
{
    public class SmsException : Exception
    {
        public SmsException(string message, string userMessage = null, Exception innerException = null)
            : base(message, innerException)
        {
            UserMessage = userMessage;
        }

        /// <summary>Messaggio da mostrare all'utente (vuoto: quello generico del chiamante).</summary>
        public string UserMessage { get; }
    }
}
