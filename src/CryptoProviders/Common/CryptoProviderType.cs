namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Provider kinds. The names are stored in the registry and parsed back, so they must not be
    /// renamed. NO_PROVIDER is the default that an unknown alias leaves.
    /// </summary>
    public enum CryptoProviderType
    {
        NO_PROVIDER = 0,
        Unknown,
        CryptoPro_40,
        MessagePro5,
        RutokenECP2,
        JaCarta2,
        UKEP,
    }

    /// <summary>
    /// X.509 key usage bits; the names are joined into the keyUsage string of a token request.
    /// </summary>
    public enum BasicKeyUsages
    {
        digitalSignature,
        nonRepudiation,
        keyEncipherment,
        dataEncipherment,
        keyAgreement,
        keyCertSign,
        cRLSign,
        encipherOnly,
        decipherOnly,
    }
}
