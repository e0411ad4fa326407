/*
 * Maps agreement identifiers to key metadata and renders the map two ways: compactly as
 * {cn=key,...} through ToString, or as readable separated text blocks through ToText. Both follow
 * the dictionary's enumeration order.
 */
using GARDELIX.CryptoProviders.Common;
using System.Collections.Generic;
using System.Text;

namespace GARDELIX.Data {
    public class TokenMetadata : Dictionary<string, KeyMetadata> {
        public override string ToString() {
            StringBuilder sb = new StringBuilder("{");
            foreach (string agreementCN in Keys) {
                KeyMetadata keyInfo = this[agreementCN];
                // The builder starts as "{", so a length above 1 means an entry was already
                // written and a comma is needed.
                if (sb.Length > 1) sb.Append(",");
                sb.Append(agreementCN);
                sb.Append("=");
                sb.Append(keyInfo.ToString());
            }
            return sb.Append("}").ToString();
        }
        public string ToText() {
            StringBuilder sb = new StringBuilder();
            foreach (string agreementCN in Keys) {
                KeyMetadata keyInfo = this[agreementCN];
                // The builder starts empty here, so the separator goes before every block except
                // the first.
                if (sb.Length > 1) sb.Append("\r\n==============================================\r\n\r\n");
                sb.Append("Номер договора об ЭП: " + agreementCN + "\r\n");
                sb.Append("==============================================\r\n");
                sb.Append(keyInfo.ToText());
            }
            return sb.ToString();
        }
    }
}
