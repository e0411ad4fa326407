/*
 * PKCS#11 driver for one token model, built on the Pkcs11Interop high-level API. Slots with a
 * token present are cached by upper-cased serial number in static dictionaries shared by every
 * instance and guarded by one lock. A cache miss triggers a full re-enumeration. Request and
 * signature creation are delegated to session helpers using the hPrivateKey, hPublicKey and
 * hCertificate handles.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    internal class RutokenECP2PKCS11 : PKCS11Token
    {
        public RutokenECP2PKCS11() : base("rtPKCS11ECP.dll") { }

        internal static Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        internal static Dictionary<string, string> models = new Dictionary<string, string>();
        /// <summary>
        /// Guards slots during both lookups and enumeration.
        /// </summary>
        static readonly object locker = new object();

        internal override Slot FindSlot(string Serial)
        {
            Slot oSlot = null;
            // the cache's keys are upper-cased
            Serial = Serial.ToUpper();
            lock (locker)
            {
                // On a miss the cache is rebuilt and looked up once more; the result is null if
                // the serial is still absent.
                if (!slots.TryGetValue(Serial, out oSlot))
                {
                    Enumerate();
                    slots.TryGetValue(Serial, out oSlot);
                }
            }
            return oSlot;
        }
        internal void SetVersion(string Serial)
        {
            Slot oSlot = FindSlot(Serial);
            if (oSlot != null)
            {
                var info = oSlot.GetTokenInfo();
                // The firmware string is compared with "30.00": "20.00" gives Version 2 and
                // "32.01" gives 3.
                Version = "30.00".CompareTo(info.FirmwareVersion) > 0 ? 2 : 3;
            }
        }

        internal List<string> Enumerate()
        {
            List<string> Serials = new List<string>();
            lock (locker)
            {
                // Cleared first, so tokens removed since the last scan drop out of the cache.
                slots.Clear();
                foreach (Slot oSlot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    var oInfo = oSlot.GetTokenInfo();
                    // Version and Model are set from every slot seen, so after the loop they hold
                    // the last slot's values.
                    Version = "30.00".CompareTo(oInfo.FirmwareVersion) > 0 ? 2 : 3;
                    Model = oInfo.Model;
                    // Only slots of the checked model that report a serial are cached and
                    // returned.
                    if (Model == "Rutoken ECP" && oInfo.SerialNumber != null)
                    {
                        Shared.Log($"info.Model: {Model}, Version: {Version}");
                        slots.Add(oInfo.SerialNumber.ToUpper(), oSlot);
                        Serials.Add(oInfo.SerialNumber.ToUpper());
                    }
                }
            }
            return Serials;
        }
        internal override List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            return new List<ObjectAttribute>();
        }

        internal override byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            return session.CreateCSR_Rutoken2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return session.PKCS7Sign_Rutoken2(data, hCertificate, hPrivateKey, flags);
        }
    }
}
