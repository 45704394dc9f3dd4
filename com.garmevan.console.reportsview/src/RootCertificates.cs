/*
 * Holds two certificates embedded as Base64 text and exposes each one as an X509Certificate2. The
 * Base64 strings are decoded into byte arrays when the class is initialized. Each certificate
 * object is built only on the first read of its property and is then reused for the rest of the
 * process. The two caches are separate, so reading one property never builds the other
 * certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace com.garmevan.console.reportsview
{
	/// <summary>
	/// Only static members are declared here, so an instance of this class carries no state.
	/// </summary>
	public class RootCertificates
	{
		/// <summary>
		/// The static field initializer decodes this string. If it fails, the first use of the
		/// class throws a TypeInitializationException rather than failing inside a property getter.
		/// </summary>
		private static byte[] rootCert = Convert.FromBase64String(
			"MIIEzDCCA7SgAwIBAgIBADANBgkqhkiG9w0BAQQFADCBpDELMAkGA1UEBhMCWkEx" +
			"FTATBgNVBAgTDFdlc3Rlcm4gQ2FwZTEVMBMGA1UEBxMMU3RlbGxlbmJvc2NoMRMw" +
			"EQYDVQQKEwpBdHRpeDUgTHRkMRswGQYDVQQLExJBdHRpeDUgRGV2ZWxvcG1lbnQx" +
			"FTATBgNVBAMTDEF0dGl4NSByb290IDEeMBwGCSqGSIb3DQEJARYPaW5mb0BhdHRp" +
			"eDUuY29tMB4XDTAxMDcyNjE3MzExMVoXDTM3MDkxNTE3MzExMVowgaQxCzAJBgNV" +
			"BAYTAlpBMRUwEwYDVQQIEwxXZXN0ZXJuIENhcGUxFTATBgNVBAcTDFN0ZWxsZW5i" +
			"b3NjaDETMBEGA1UEChMKQXR0aXg1IEx0ZDEbMBkGA1UECxMSQXR0aXg1IERldmVs" +
			"b3BtZW50MRUwEwYDVQQDEwxBdHRpeDUgcm9vdCAxHjAcBgkqhkiG9w0BCQEWD2lu" +
			"Zm9AYXR0aXg1LmNvbTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALjN" +
			"LR7kB3bx+wOzVff8Zq53qgWjv7lC8x6r7rzqY5BX0N3Y9EVZzY/5q23HgYsvSSuT" +
			"Il+HD4DCDbF6b//ToAlXUzmqqPejKRR6ysi5FZqN7PBwsGmFwg9zBnNqbDE2H3fh" +
			"04eBy+skXIR37tPouOIm0dgDZftENjmNAZzs2KNdNK6ElAEOeOrDOgoY2ivRZhwD" +
			"wEiuB0OKz3gG4zeNHAx7pGRT9RLtPPgiA7Z0PN7DQbzo/pLoFqTWBIvR7kYwlNdG" +
			"CgGSw4DY7cSIPOvA5t9R/+UwdILPxBwKxugfaI3pOTuBiY/UicBm/KX+sd4YBFc0" +
			"jwnpGAaSwwWvdODAm0ECAwEAAaOCAQUwggEBMB0GA1UdDgQWBBQJO48Cv0AMwN0F" +
			"kske1yZrzU2J2DCB0QYDVR0jBIHJMIHGgBQJO48Cv0AMwN0Fkske1yZrzU2J2KGB" +
			"qqSBpzCBpDELMAkGA1UEBhMCWkExFTATBgNVBAgTDFdlc3Rlcm4gQ2FwZTEVMBMG" +
			"A1UEBxMMU3RlbGxlbmJvc2NoMRMwEQYDVQQKEwpBdHRpeDUgTHRkMRswGQYDVQQL" +
			"ExJBdHRpeDUgRGV2ZWxvcG1lbnQxFTATBgNVBAMTDEF0dGl4NSByb290IDEeMBwG" +
			"CSqGSIb3DQEJARYPaW5mb0BhdHRpeDUuY29tggEAMAwGA1UdEwQFMAMBAf8wDQYJ" +
			"KoZIhvcNAQEEBQADggEBALd0umM/nTUiWVMpqxS22mwK4mxXFX6G6Z6ohKu4Dpbr" +
			"1Z3eFgeBYA9DMRjPFho3AhmVwK0o5BPI+emKOBRfNC9/adV21xJ7fva2KjRlZ+SQ" +
			"jyzQPbfjS7HSPlCFId+d9+2f1I/Fvac9Dy9g1UIicAoWHpsWWxvMfvcLYR/nQiRL" +
			"72ML5w34maMab9Zzn96g2SJJ8+/G2CzQmhbk736gBIeVBW3jFS+CZGxgJHyEtuj6" +
			"TLYAjloz7dmNBE52e8FnRo0gO3KI1AKfOHJTWlgqxjR0NQKqe4N/BfwG0wTM8FAk" +
			"RdyuS/ozhPqnjKbcptigoYiFeehlGC9wc4XpWMxk0Eg=");

		/// <summary>
		/// This array is decoded at the same time as rootCert, but it is turned into a certificate
		/// object only when DorlelioTrailCert is first read.
		/// </summary>
		private static byte[] trailCert = Convert.FromBase64String(
			"MIIG3zCCBMegAwIBAgIJALa9+zCKyKoaMA0GCSqGSIb3DQEBBQUAMIGlMQswCQYD" +
			"VQQGEwJaQTEVMBMGA1UECBMMV2VzdGVybiBDYXBlMRUwEwYDVQQHEwxTdGVsbGVu" +
			"Ym9zY2gxDzANBgNVBAoTBkF0dGl4NTEUMBIGA1UECxMLQWN0aXZhdGlvbnMxITAf" +
			"BgNVBAMTGEF0dGl4NSBMaWNlbmNlIFNlcnZlciBDQTEeMBwGCSqGSIb3DQEJARYP" +
			"aW5mb0BhdHRpeDUuY29tMB4XDTA4MDIyNjEwMjk1N1oXDTE4MDIyNjEwMjk1N1ow" +
			"gaUxCzAJBgNVBAYTAlpBMRUwEwYDVQQIEwxXZXN0ZXJuIENhcGUxFTATBgNVBAcT" +
			"DFN0ZWxsZW5ib3NjaDEPMA0GA1UEChMGQXR0aXg1MRQwEgYDVQQLEwtBY3RpdmF0" +
			"aW9uczEhMB8GA1UEAxMYQXR0aXg1IExpY2VuY2UgU2VydmVyIENBMR4wHAYJKoZI" +
			"hvcNAQkBFg9pbmZvQGF0dGl4NS5jb20wggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAw" +
			"ggIKAoICAQDbSjo9KlNEavKQP41mYueweRM+dXGyCxDGwypiAsd7ch8FsGkylBs3" +
			"TGt42fU+RIfV3u8YzVcrZ9KjW29I5ak04C+j1TD2xxslJJzldegDRxhauUQvLcZs" +
			"CfROtTPKimyl4f5sYGkTS0it8Fh6FgzJW/ut8rIE2b4sUNPKBcz+ZENJUq2Yv+4L" +
			"hLdRac3SJEQVYKhK08hZDe2GTsIOPrD9n+uUf+Va/YBPM2FYxKDSyiQfrX7BCv1U" +
			"cuHxXnkfY2KAKuwVMvUmQDlxRagei4Iit+6MTgAzTCRa5BJATLJY3jA5untATCk7" +
			"rfGRl0Flwukz1Sv1kzr3VMVIT+GgB3Dx88cR58f0+teeVnHem5cGzneLZBreChhW" +
			"2RK5B8pSMOGoemqsa933K80jLOO1giGCE1IJncqsTj6HD4S0p9iVXrYThnKx+jKd" +
			"x+7CAqr+wdyZyTgeJpQEOC0fjOv7iMScDcO6/Y1e/eVyqnoXeV8zBkyS0mAyA9m6" +
			"OPRto/pbNetmZwLEF/b1AcETD9dHBsKBVZFqO8uX9iFkj+jn1Cg25XpsyPVt4o1m" +
			"NE05ZAvGiK4/sOsSyfD7oAAb92zgq2JXgLQmSGIn7dKxsrAKeLB3kXHg0cl/26PZ" +
			"80nHCD7IpAhsgL3Fk34MZNthDQg+1uHlnrmwb7oLucRGvL3I4i5iHQIDAQABo4IB" +
			"DjCCAQowHQYDVR0OBBYEFKqePpH08TT5p9Uv0T48BMleycN/MIHaBgNVHSMEgdIw" +
			"gc+AFKqePpH08TT5p9Uv0T48BMleycN/oYGrpIGoMIGlMQswCQYDVQQGEwJaQTEV" +
			"MBMGA1UECBMMV2VzdGVybiBDYXBlMRUwEwYDVQQHEwxTdGVsbGVuYm9zY2gxDzAN" +
			"BgNVBAoTBkF0dGl4NTEUMBIGA1UECxMLQWN0aXZhdGlvbnMxITAfBgNVBAMTGEF0" +
			"dGl4NSBMaWNlbmNlIFNlcnZlciBDQTEeMBwGCSqGSIb3DQEJARYPaW5mb0BhdHRp" +
			"eDUuY29tggkAtr37MIrIqhowDAYDVR0TBAUwAwEB/zANBgkqhkiG9w0BAQUFAAOC" +
			"AgEAEsdZzW54YplCcZeZzMzrMqpKfVrXM75+cenW6y/6jRIPQUgfLZfZep/aLq5U" +
			"Gec8Rkoi6rleDlV85UAcLdvjoQ63TcolRj3f79qeqaI2Bd+sCrnmZusTo55UHc5h" +
			"YVxf+IXEwUiDL3GteOesyDDyZU/MxCFPfJeBg11LnjksKXt/4xs1yA9rhiSCt2BQ" +
			"vtQapk/BpHhrtN9G7ALN3oukMGmT2tALuft5MB2j91A7eWesTUGSFl6NzFr1T2W8" +
			"Tv57+F9uaye+MRV+BEEnp5G6UgsoIJkq9UEILA/2l1fKoDzvDjsNcydWqfMm36jN" +
			"wsm7C6gWb8kf8kg14NzWdqtrIz5xRuZCG9Szv0GYvmFM8LP982S7PbuP/Z6S1LjG" +
			"WaRd4x0E5XPbEPkxN6WIiX0iBFuHg/3Sm0fXz5Jv5WqhZGMogB0Mo1SzJbsxwIxN" +
			"EYYtQEQuNfVcMxduu1/XBD4MFGOgejQDjaXQfsy/p7AwnnUit895gx9nL+4vZ4bS" +
			"BHCT8U68DhhpXbiDvg0UhPvhhdQVdd3wPujMNfJkL7zGKdENqdiPKLS9p9kVU4Fb" +
			"r3plIDuwuSB8NZ8IkgevtTQjEmlZJxFZHdIRXItWQLb4OOoAhM3JChYIKqfzokL+" +
			"tJaZkFTPq0KmR437o7RQ0YsGISLTiUJp0hC5+OssXIvzXeQ=");

		/// <summary>
		/// This field is null until the first read of DorlelioRootCert and is never reset
		/// afterwards, so every later read returns the same object.
		/// </summary>
		private static X509Certificate2 dorlelioRootCert;
		/// <summary>
		/// This is the cache behind DorlelioTrailCert, with the same rule: null until the first
		/// read, then kept.
		/// </summary>
		private static X509Certificate2 dorlelioTrailCert;

		/// <summary>
		/// Callers all receive one shared instance, so disposing it or calling Reset on it would
		/// affect every later reader. If the X509Certificate2 constructor throws, the field stays
		/// null and the next read tries again.
		/// </summary>
		public static X509Certificate2 DorlelioRootCert
		{
			get 
			{
				// The null check and the assignment are not under a lock, so two threads reading
				// at once can each build an instance from the same bytes, and the field ends up
				// holding one of them.
				if (dorlelioRootCert == null)
					dorlelioRootCert = new X509Certificate2(rootCert);

				return dorlelioRootCert;
			}
		}

		/// <summary>
		/// This follows the same lazy, unlocked caching as DorlelioRootCert, over the second byte
		/// array.
		/// </summary>
		public static X509Certificate2 DorlelioTrailCert
		{
			get
			{
				if (dorlelioTrailCert == null)
					dorlelioTrailCert = new X509Certificate2(trailCert);

				// As with the root certificate, every caller shares this instance, so no caller
				// should dispose it.
				return dorlelioTrailCert;
			}
		}
	}
}
