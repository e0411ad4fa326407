using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;
using System.Collections.Generic;

namespace GARDELIX.CryptoProviders.MessagePro
{
    /// <summary>
    /// Members of a software provider that keeps its keys on a disk: there are no tokens to follow,
    /// no key metadata to keep and no slots to search for earlier certificates.
    /// </summary>
    public partial class MessagePro
    {
        public List<string> Enumerate()
        {
            return new List<string>();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            return null;
        }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            return new List<KeyValuePair<int, byte[]>>();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
        }

        public void TokenRemoved(PhysicalToken physicalToken)
        {
        }
    }
}
