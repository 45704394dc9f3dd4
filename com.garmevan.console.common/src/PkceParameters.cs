using System;
using System.Security.Cryptography;
using System.Text;

namespace com.garmevan.console.common {

    /// <summary>
    /// PKCE (RFC 7636) parameters required for an OAuth 2.0 Authorization Code flow.
    /// The <see cref="CodeVerifier"/> must be persisted between generating the authorize URL
    /// and redeeming the authorization code.
    /// </summary>
    public class PkceParameters {

        /// <summary>Random opaque value used to prevent CSRF on the callback.</summary>
        public string State { get; }

        /// <summary>High entropy secret. Send only at the token endpoint.</summary>
        public string CodeVerifier { get; }

        /// <summary>Derived hashed verifier sent on the authorize URL.</summary>
        public string CodeChallenge { get; }

        /// <summary>
        /// Values are stored as given; use Generate to create a new set.
        /// </summary>
        public PkceParameters(string state, string codeVerifier, string codeChallenge) {
            State = state;
            CodeVerifier = codeVerifier;
            CodeChallenge = codeChallenge;
        }

        /// <summary>
        /// Generates a fresh PKCE parameter set: 32 bytes of state, a 64 byte code verifier (within
        /// the RFC 7636 43-128 character limit) and the S256 code challenge.
        /// </summary>
        public static PkceParameters Generate() {
            // Example: 32 random bytes give 43 base64url characters and 64 bytes give 86, both
            // inside the 43 to 128 range.
            string state = GenerateBase64UrlValue(32);
            string verifier = GenerateBase64UrlValue(64);
            string challenge = ComputeCodeChallenge(verifier);
            return new PkceParameters(state, verifier, challenge);
        }

        internal static string GenerateBase64UrlValue(int byteLength) {
            byte[] bytes = new byte[byteLength];
            using (var rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(bytes);
            }
            // Base64url without padding: padding is trimmed and plus and slash become minus and
            // underscore, so the value is safe in a query string.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string ComputeCodeChallenge(string codeVerifier) {
            using (var sha256 = SHA256.Create()) {
                // The S256 challenge is the SHA-256 of the ASCII verifier text, base64url-encoded;
                // a 32-byte hash gives 43 characters.
                byte[] hashed = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
                return Convert.ToBase64String(hashed).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
