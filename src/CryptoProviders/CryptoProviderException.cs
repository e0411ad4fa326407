/*
 * Exception for crypto provider failures, carrying only a message.
 */
using System;

namespace GARDELIX.CryptoProviders
{
    public class CryptoProviderException : Exception
    {
        public CryptoProviderException(string message) : base(message) { }
    }
}
