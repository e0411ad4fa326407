/*
 * Maps token serial numbers to PKCS#11 slots of the jcPKCS11-2.dll module, and supplies the hooks
 * for request building, signing and extra attributes that its base class calls. FindSlot serves
 * lookups from the static, upper-cased slot map and rebuilds the whole map through Enumerate when
 * a serial is missing. Both methods take the same static lock, so a rebuild and a lookup never
 * interleave, even across instances.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    class Jacarta2PKCS11 : PKCS11Token
    {
        internal static Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        private static readonly object locker = new object();

        public Jacarta2PKCS11():base("jcPKCS11-2.dll")
        {
        }

        internal override Slot FindSlot(string Serial)
        {
            Slot ret = null;
            // the map's keys are upper-cased
            Serial = Serial.ToUpper();
            lock (locker)
            {
                // On a miss the map is rebuilt from the slots that have a token now, so a token
                // plugged in after the last scan is still found; if it is still absent, ret stays
                // null. The lock is re-entrant, so calling Enumerate while holding it is allowed.
                if (!slots.TryGetValue(Serial, out ret))
                {
                    Enumerate();
                    slots.TryGetValue(Serial, out ret);
                }
            }
            return ret;
        }

        internal List<string> Enumerate()
        {
            var ret = new List<string>();

            lock (locker)
            {
                // Clearing first drops the slots of removed tokens. Slots whose reader serial
                // comes back null are skipped, and two slots reporting the same serial would make
                // Add throw.
                slots.Clear();
                foreach (Slot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    string Serial = slot.Jacarta2_GetReaderSerial(slot.GetSlotInfo().SlotDescription)?.ToUpper();
                    if (Serial != null)
                    {
                        slots.Add(Serial, slot);
                        ret.Add(Serial);
                    }
                }
            }

            return ret;
        }

        internal override List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            var ret = new List<ObjectAttribute>();
            var parser = new CertificateParser(bCertificate);
            // Only the certificate's common name is added, as the CKA_SUBJECT value of the object.
            ret.Add(new ObjectAttribute(CKA.CKA_SUBJECT, parser.CommonName));
            return ret;
        }

        internal override byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            return session.CreateCSR_Jacarta2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return session.PKCS7Sign_Jacarta2(data, hCertificate, hPrivateKey, flags);
        }
    }
}
