namespace com.garmevan.ssl
{
    /// <summary>
    /// The subject of a certificate to sign: common name, locality, state, country,
    /// organisation, organisational unit and e-mail address.
    /// </summary>
    public class Subject
    {
        public Subject(string commonName, string locality, string state, string country, string organisation,
                       string organisationalUnit, string email)
        {
            CommonName = commonName;
            Locality = locality;
            State = state;
            Country = country;
            Organisation = organisation;
            OrganisationalUnit = organisationalUnit;
            Email = email;
        }

        public string CommonName { get; }
        public string Locality { get; }
        public string State { get; }
        public string Country { get; }
        public string Organisation { get; }
        public string OrganisationalUnit { get; }
        public string Email { get; }
    }
}
