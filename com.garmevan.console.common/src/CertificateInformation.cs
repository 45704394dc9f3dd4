using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Signature shared by every attribute handler: it receives the instance being filled and the
    /// value text of one entry.
    /// </summary>
    public delegate void CertVariableMapper(CertificateInformation info, string var);

    /// <summary>
    /// Holds the fields of a certificate subject line such as "CN=host, C=US", plus the validity
    /// strings when the text carries "from" and "to" entries. Values are stored as text, exactly as
    /// split out.
    /// </summary>
    public class CertificateInformation
    {
        public string CollectionName { get; set; }
        public string CollectionGuid { get; set; }
        public string OrgName { get; set; }
        public string OrgUnit { get; set; }
        public string ComponentName { get; set; }
        public string City { get; set; } 
        public string StateProv { get; set; }
        public string CountryCode { get; set; }
        public string Email { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        /// <summary>
        /// True only after a Parse call that handled every entry without throwing; a failed Parse
        /// leaves it as it was.
        /// </summary>
        public bool Loaded => loaded;

        private bool loaded;

        /// <summary>
        /// Maps each attribute key to the handler that stores its value. The Hashtable uses the
        /// default comparer, so keys match case-sensitively: "cn" finds no handler.
        /// </summary>
        private static readonly Hashtable mappers;
        private static readonly char[] seps;
        private static readonly char[] trimchar;

        /// <summary>
        /// Builds the lookup tables once per process; nothing writes to them afterwards, so Parse
        /// only reads them.
        /// </summary>
        static CertificateInformation()
        {
            // Splitting on '=' alone means a value that itself contains '=' yields extra parts,
            // and only the text up to that second '=' is stored.
            seps = new char[] { '=' };
            trimchar = new char[] { '\"', ' ' };

            //
            // see X520 - Distinguished Name attributes spec:
            // https://tools.ietf.org/html/rfc4514#section-3
            // 
            // LDAP         OID                  Description
            //--------------------------------------------------------------
            // CN           id-at-commonName     common name(X.520)
            // L            id-at-localityName   locality name(X.520)
            // ST           id-at-stateOrProvinceName state or province name(X.520)
            // O            id-at-organizationName organization name(X.520)
            // OU           id-at-organizationalUnitName organizational     unit name(X.520)
            // C            id-at-countryName    country name(X.520)
            // emailAddress emailAddress         E-Mail address (RSADSI PKCS#9)
            //
            // Both "S" and "ST" are accepted for the state or province, and both "E" and
            // "emailAddress" for the e-mail address.
            //
            Hashtable htMappers = new Hashtable();
            // Hashtable.Add throws on a repeated key, so each key may be registered only once.
            htMappers.Add("C", new CertVariableMapper(OnCMapping));
            htMappers.Add("ST", new CertVariableMapper(OnStMapping));
            htMappers.Add("S", new CertVariableMapper(OnStMapping));
            htMappers.Add("L", new CertVariableMapper(OnLMapping));
            htMappers.Add("O", new CertVariableMapper(OnOMapping));
            htMappers.Add("OU", new CertVariableMapper(OnOuMapping));
            htMappers.Add("CN", new CertVariableMapper(OnCnMapping));
            htMappers.Add("emailAddress", new CertVariableMapper(OnEmailAddressMapping));
            htMappers.Add("E", new CertVariableMapper(OnEmailAddressMapping));
            htMappers.Add("from", new CertVariableMapper(OnFromMapping));
            htMappers.Add("to", new CertVariableMapper(OnToMapping));
            mappers = htMappers;
        }
        /// <summary>
        /// Splits the text into name=value entries and hands each one to its handler. Any failure
        /// returns false, but fields set by earlier entries stay assigned. Example: "CN=host, C=US"
        /// sets ComponentName to "host" and CountryCode to "US".
        /// </summary>
        public bool Parse(string certText)
        {
            try
            {
                // Splits only on commas followed by an even number of double quotes, so a comma
                // inside a quoted value stays part of that value.
                var rx = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

                string[] all_vars = rx.Split(certText);
                foreach (string var in all_vars)
                {
                    // Quotes and spaces are trimmed at the ends of the whole entry, and a leading
                    // quote from the value, but spaces are not trimmed around the '=', so
                    // "CN = x" looks up the key "CN " and finds no handler.
                    string[] nv = var.Trim(trimchar).Split(seps);
                    // An unknown key gives null here and the call below then throws, so any
                    // unrecognised attribute makes Parse return false; an entry without '=' fails
                    // the same way when nv[1] is read.
                    CertVariableMapper cvm = (CertVariableMapper)mappers[nv[0]];
                    cvm(this, nv[1].TrimStart('\"'));
                }
                // Reached only when every entry was handled.
                loaded = true;
            }
            catch
            {
                return false;
            }
            return true;
        }

        private static void OnCMapping(CertificateInformation info, string var)
        {
            info.CountryCode = var;
        }

        /// <summary>
        /// Reached for both the "ST" and "S" keys.
        /// </summary>
        private static void OnStMapping(CertificateInformation info, string var)
        {
            info.StateProv = var;
        }

        private static void OnLMapping(CertificateInformation info, string var)
        {
            info.City = var;
        }

        private static void OnOMapping(CertificateInformation info, string var)
        {
            info.OrgName = var;
        }

        private static void OnOuMapping(CertificateInformation info, string var)
        {
            info.OrgUnit = var;
        }

        private static void OnCnMapping(CertificateInformation info, string var)
        {
            info.ComponentName = var;
        }

        /// <summary>
        /// Reached for both the "emailAddress" and "E" keys.
        /// </summary>
        private static void OnEmailAddressMapping(CertificateInformation info, string var)
        {
            info.Email = var;
        }

        private static void OnFromMapping(CertificateInformation info, string var)
        {
            info.ValidFrom = var;
        }

        private static void OnToMapping(CertificateInformation info, string var)
        {
            info.ValidTo = var;
        }
    }
}
