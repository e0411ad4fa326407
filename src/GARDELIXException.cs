/*
 * Application exception that carries a message and an optional, possibly null, string code.
 */
namespace GARDELIX {
	using System;

	internal class GARDELIXException : Exception {

		public String Code { get; }

		public GARDELIXException(String message, String code = null) : base(message) {
			Code = code;
		}
	}
}
