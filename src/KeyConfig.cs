/*
 * Describes one signature key, built either from an INI configuration file or from an X.509
 * certificate. The file form fills the user and key fields from INI sections and leaves IsUKEP
 * false and Parser null. The certificate form takes the name from the parsed certificate and the
 * ids from its thumbprint, and sets IsUKEP true.
 */
namespace GARDELIX {
	using System;
	using GARDELIX.CryptoProviders;
	using GARDELIX.CryptoProviders.Common;
	using System.Security.Cryptography.X509Certificates;

	public class KeyConfig {

		public String UserId { get; set; }
		public String LegacyUserId { get; set; }
		public String UserName { get; set; }
		public String KeyId { get; set; }
		public String KeyCryptoProviderType { get; set; }
		public String KeyLocation { get; set; }
		public String KeySerial { get; set; }
		public String KeySlot { get; set; }

		public bool IsUKEP { get; }
		public String ConfigFileName { get; }
		public bool Finalized { get; set; }

		public CertificateParser Parser { get; }

		public KeyConfig(String FileName) {
			ConfigFileName = FileName;
			var ini = new IniFile(ConfigFileName);
			this.UserId = GetParam(ini, "info", "user_id");
			this.UserName = GetParam(ini, "info", "user_name");
			this.KeyId = GetParam(ini, "key", "request", "id");
			this.KeyCryptoProviderType = GetParam(ini, "key", "request", "type");
			this.KeyLocation = GetParam(ini, "key", "request", "location");
			this.KeySerial = GetParam(ini, "key", "request", "serial");
			this.KeySlot = GetParam(ini, "key", "request", "slot");
			this.IsUKEP = false;
			Parser = null;
		}

		public KeyConfig(X509Certificate2 certificate) {
			ConfigFileName = null;
			this.UserId = "";
			var p = new CertificateParser(certificate);
			var cn = "";
			if (p.CommonName != null && p.CommonName.Length > 0) {
				cn = p.CommonName;
			}
			if (p.FIO != null && p.FIO.Length > 0) {
				if (cn.Length > 0) {
					// With FIO A and common name B, UserName becomes "A (B)"; with only one of the
					// two, that one alone; with neither, an empty string.
					cn = p.FIO + " (" + cn + ")";
				} else {
					cn = p.FIO;
				}
			}
			this.UserName = cn;
			this.Parser = p;
			this.KeySerial = certificate.Thumbprint;
			// KeySerial keeps the thumbprint as given, while KeyId is its upper-case form.
			this.KeyId = certificate.Thumbprint.ToUpper();
			this.IsUKEP = true;
		}

		public KeyConfig() {
		}
		private String GetParam(IniFile ini, string key, string value) {
			return ini.IniReadValue(key, value);
		}
		/// <summary>
		/// Reads the value from the first section and falls back to the second only when the first
		/// yields an empty string, so a non-empty value in the first section always wins.
		/// </summary>
		private String GetParam(IniFile ini, string key1, string key2, string value) {
			String result = ini.IniReadValue(key1, value);
			if (result.Length == 0) {
				result = ini.IniReadValue(key2, value);
			}
			return result;
		}

	}

}
