/*
 * Plain settable description of a crypto provider: whether it is hardware, its slot count, type
 * and name.
 */
using System;

namespace GARDELIX.CryptoProviders.Common
{
    public class CryptoProviderInfo
    {
        public bool Hardware { get; set; }
        public int SlotCount { get; set; }
        public CryptoProviderType Type { get; set; }
        public string Name { get; set; }
    }
}
