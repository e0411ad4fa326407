/*
 * Holds string constants grouped in nested classes: parameter and JSON field names, configuration
 * keys, method names, error codes, and a list of password hashes. Being const, each value is
 * compiled into every place that references it. Matching is by the exact value, not by the
 * constant name, so the value is what must agree wherever a string is compared.
 */
namespace GARDELIX {
	using System;
	using System.Collections.Generic;

	internal class S {
		/// <summary>
		/// Parameter names. The values mix lower-case, snake_case, camelCase and upper-case styles,
		/// and since matching uses the exact string, the case written here is the one that counts.
		/// </summary>
		internal class PARAM {
			public const String INTERFACE_LANGUAGE = "interface-language";
			/// <summary>
			/// TOKEN has the same value as JSON_PARAM_TOKEN, so a lookup by either one finds the
			/// same entry.
			/// </summary>
			public const String TOKEN = "token";
			public const String VERSION = "version";
			public const String HAVE_UPDATE = "have_update";
			public const String UPDATE = "update";
			public const String CLEANUP = "cleanup";
			public const String CONFIG = "config";
			/// <summary>
			/// DATA and PATH are upper-case values, so under case-sensitive matching they differ
			/// from lower-case names such as JSON_DATA.
			/// </summary>
			public const String DATA = "DATA";
			public const String PATH = "PATH";
			public const String SIGNED_DATA = "signedData";
			public const String SIGNATURE = "signature";
			public const String CAS = "CAs";
			public const String CRLS = "CRLs";
			public const String CRLS_ZIP = "CRLs_zip";
			public const String KEYID = "keyId";
			public const String REQUEST_SIGNATURE = "requestSignature";
			public const String REQUEST_PEM = "requestPem";
			public const String KEYS = "KEYS";
			/// <summary>
			/// Same value as METHOD.EXIT; the two differ only in the class that holds them.
			/// </summary>
			public const String EXIT = "exit";
			public const String STATUS = "status";
			public const String CERTIFICATE = "certificate";
			public const String CERTIFICATES = "certificates";
			public const String PROVIDER_NAME = "PROVIDER_NAME";
			public const String IS_HARDWARE = "IS_HARDWARE";
			public const String USER_ID = "USER_ID";
            /// <summary>
            /// KEY_ID ("KEY_ID"), KEYID ("keyId") and GARDELIX_KEY_ID are three different strings,
            /// so they cannot be swapped for one another.
            /// </summary>
            public const String KEY_ID = "KEY_ID";
            public const String FILE_DATA = "FILE_DATA";
			public const String FILE_NAME = "FILE_NAME";
			public const String FILE_ID = "FILE_ID";
			public const String FILE_SIGNATURE = "FILE_SIGNATURE";

			/// <summary>
			/// GARDELIX_-prefixed constants repeat their own name as their value, except
			/// GARDELIX_CRYPTO_PROVIDER and the three noted further down.
			/// </summary>
			public const String GARDELIX_USER_ID = "GARDELIX_USER_ID";
			public const String GARDELIX_USER_LNAME = "GARDELIX_USER_LNAME";
			public const String GARDELIX_USER_MNAME = "GARDELIX_USER_MNAME";
			public const String GARDELIX_USER_FNAME = "GARDELIX_USER_FNAME";
			public const String GARDELIX_USER_NAME = "GARDELIX_USER_NAME";

			/// <summary>
			/// This value is the camelCase "cryptoProvider", with no prefix, so it does not match
			/// the constant's name.
			/// </summary>
			public const String GARDELIX_CRYPTO_PROVIDER = "cryptoProvider";
			public const String GARDELIX_CRYPTO_PROVIDERS = "GARDELIX_CRYPTO_PROVIDERS";
			public const String GARDELIX_CSR_DATA = "GARDELIX_CSR_DATA";

			public const String GARDELIX_LEGACY_USER_ID = "GARDELIX_LEGACY_USER_ID";
			public const String GARDELIX_LEGACY_USER_NAME = "GARDELIX_LEGACY_USER_NAME";

			public const String GARDELIX_LEGACY_KEY = "GARDELIX_LEGACY_KEY";
			public const String GARDELIX_RANDOM = "GARDELIX_RANDOM";
			public const String GARDELIX_KEEP_CONTAINER = "GARDELIX_KEEP_CONTAINER";
			public const String GARDELIX_CONTAINER_ONLY = "GARDELIX_CONTAINER_ONLY";

			public const String GARDELIX_TOKEN = "GARDELIX_TOKEN";
			public const String GARDELIX_SESSION_ID = "GARDELIX_SESSION_ID";
			public const String GARDELIX_KEY_COUNT = "GARDELIX_KEY_COUNT";
			public const String GARDELIX_KEY_ID = "GARDELIX_KEY_ID";
			public const String GARDELIX_MAC_ADDRESS = "GARDELIX_MAC_ADDRESS";
			public const String GARDELIX_MAC_ADDRESS_LIST = "GARDELIX_MAC_ADDRESS_LIST";
			public const String GARDELIX_CONTENT = "GARDELIX_CONTENT";
			public const String GARDELIX_CONTEXT = "GARDELIX_CONTEXT";
			public const String GARDELIX_SHOW_SIGN_DIALOG = "GARDELIX_SHOW_SIGN_DIALOG";
			public const String GARDELIX_FILES = "GARDELIX_FILES";
			public const String GARDELIX_SIGNATURE = "GARDELIX_SIGNATURE";
			public const String GARDELIX_FILE_SIGNATURES = "GARDELIX_FILE_SIGNATURES";
			public const String GARDELIX_BATCH_ID = "GARDELIX_BATCH_ID";
			public const String GARDELIX_DOCUMENT_COUNT = "GARDELIX_DOCUMENT_COUNT";
			public const String GARDELIX_GET_URL = "GARDELIX_GET_URL";
			public const String GARDELIX_PUT_URL = "GARDELIX_PUT_URL";
			public const String GARDELIX_FILE_URL = "GARDELIX_FILE_URL";
			public const String GARDELIX_CANCEL_URL = "GARDELIX_CANCEL_URL";

			/// <summary>
			/// These three names carry no GARDELIX_ prefix even though the constant names do.
			/// </summary>
			public const String GARDELIX_PASSWORD_CONTEXT_ID = "CONTEXT_ID";
			public const String GARDELIX_WEAK_PASSWORD = "WEAK_PASSWORD";
			public const String GARDELIX_PASSWORD_HASH_RESULT = "HASH_RESULT";

			/// <summary>
			/// JSON field names. The JSON_ERROR_ entries hold the short names message and code, and
			/// JSON_PARAM_TOKEN repeats the value of TOKEN.
			/// </summary>
			public const string JSON_METHOD_NAME = "methodName";
			public const string JSON_REQUEST_ID = "requestId";
			public const string JSON_ERROR = "error";
			public const string JSON_ERROR_MESSAGE = "message";
			public const string JSON_ERROR_CODE = "code";
			public const string JSON_DATA = "data";
			public const string JSON_HAS_ERROR = "hasError";
			public const string JSON_SESSION_ID = "sessionId";
			public const string JSON_PARAM_TOKEN = "token";
			public const string JSON_PARAM_KEYS = "keys";
			public const string JSON_PARAM_UPDATE_TO = "update_to";
			public const string JSON_PARAM_URL = "url";
			public const string JSON_PARAM_HASH = "hash";

		}
		/// <summary>
		/// Configuration keys. All but NO_UKEP_FILE are setting names, while NO_UKEP_FILE is a file
		/// name with a .txt extension. The password_ keys use snake_case, while the others use
		/// camelCase.
		/// </summary>
		internal class CONFIG {
			public const string DENY_RT_ECP_2 = "denyRTECP2";
			public const string DISABLE_PREVIEW_FORM = "disablePreviewForm";
			public const string PASSWORD_POLICY = "passwordPolicy";
			public const string SYMBOL_GROUP_MIN_COUNT = "password_min_symbol_groups";
			public const string SYMBOL_GROUPS = "password_symbol_groups";
			public const string PASSWORD_MIN_LENGTH = "password_min_length";
			public const string PASSWORD_MAX_RECURRING_SYMBOLS = "password_max_recurring_symbols";
			public const string PASSWORD_MAX_ADJACENT_KEYS = "password_max_adjacent_keys";
			public const string NO_UKEP_FILE = "no-ukep.txt";
		}
		/// <summary>
		/// Method names, written as lower-case words joined by hyphens; comparisons need the exact
		/// string.
		/// </summary>
		internal class METHOD {

			public const String PRE_OPEN_SESSION = "pre-open-session";
			public const String OPEN_SESSION = "open-session";
			public const String UPDATE_CA = "update-ca";
			public const String UPDATE_CRL = "update-crl";
			public const String GET_PROVIDERS = "get-providers";
			public const String SELECT_PROVIDER = "select-provider";
			public const String GET_MAC_ADDRESS = "get-mac-address";
			public const String ENUMERATE_KEYS = "enumerate-keys";
			public const String GET_LOADED_KEY = "get-loaded-key";
			public const String LOAD_KEY = "load-key";
			public const String LOAD_KEY_WITH_PASSWORD = "load-key-with-password";
			public const String PRELOAD_KEY = "preload-key";
			public const String CHANGE_PASSWORD_INIT = "change-password-init";
			public const String CHANGE_PASSWORD_FINISH = "change-password-finish";
			public const String ASK_PASSWORD = "ask-password";
			public const String UNLOAD_KEY = "unload-key";
			public const String SIGN = "sign";
			public const String SIGN_ASYNC = "sign-async";
			public const String GET_INFO = "get-info";
			public const String EXIT = "exit";
			/// <summary>
			/// The value "import-legacy-key" is not derived from the constant's name, and
			/// PRE_IMPORT_KEY below writes "preimport" as one word, unlike "pre-open-session".
			/// </summary>
			public const String IMPORT_KEY = "import-legacy-key";
			public const String GET_1C_PATH = "get-1c-path";
			public const String SET_1C_PATH = "set-1c-path";
			public const String READ_1C_FILE = "read-1c-file";
			public const String WRITE_1C_FILE = "write-1c-file";
            public const String CREATE_CSR = "create-csr";
            public const String CREATE_CSR_WITH_PASSWORD = "create-csr-with-password";
			public const String PREPARE_CSR = "prepare-csr";
			public const String DELETE_KEY = "delete-key";
			public const String FINALIZE_KEY = "finalize-key";
			public const String CLOSE_SESSION = "close-session";
			public const String FETCH_NEW_VERSION = "fetch-new-version";
			public const String START_UPDATE = "start-update";
			public const String PRE_IMPORT_KEY = "preimport-legacy-key";
			public const String GET_CERT_FIELDS = "get-certificate-fields";
            public const String SET_LANGUAGE = "set-language";
        }

		/// <summary>
		/// Error codes whose values are identical to their constant names, in upper case with
		/// underscores.
		/// </summary>
		internal class ERROR_LITERAL {
			public const String DELETE_FAILED = "DELETE_FAILED";
			public const String SESSION_NOT_OPENED = "SESSION_NOT_OPENED";
			public const String INTERNAL_ERROR = "INTERNAL_ERROR";
			public const String UNKNOWN_CRYPTO_PROVIDER = "UNKNOWN_CRYPTO_PROVIDER";
			public const String SLOT_NOT_FOUND = "SLOT_NOT_FOUND";
			public const String CREATE_CSR_FAILED = "CREATE_CSR_FAILED";
			public const String KEY_NOT_FOUND = "KEY_NOT_FOUND";
			public const String CANCELED_BY_USER = "CANCELED_BY_USER";
			public const String TOKEN_UNPLUGGED = "TOKEN_UNPLUGGED";
			public const String CALL_CHANGE_PASSWORD = "CALL_CHANGE_PASSWORD";
			public const String CALL_ASK_PASSWORD = "CALL_ASK_PASSWORD";
		}
		/// <summary>
		/// Each entry is 64 upper-case hexadecimal characters, the length of a SHA-256 digest.
		/// List.Contains compares strings case-sensitively, so a digest checked against this list
		/// must be formatted as upper-case hex to find a match.
		/// </summary>
		internal class LIST {
			public static readonly List<String> TRIVIAL_PASSWORDS = new List<String> {
				// https://en.wikipedia.org/wiki/List_of_the_most_common_passwords
				// sha256 (material has been converted to upper case)

				"EF797C8118F02DFB649607DD5D3F8C7623048C9C063D532CC95C5ED7A898A64F", // 12345678
				"C775E7B757EDE630CD0AA1113BD102661AB38829CA52A6422AB782862F268646", // 1234567890

				"7619EE8CEA49187F309616E30ECF54BE072259B43760F1F550A644945D5572F2", // qwerty123
				"84D89877F0D4041EFB6BF91A16F0248F2FD573E6AF05C19F96BEDB9F882F7882" // qwerty1234
			};
		}
	}
}
