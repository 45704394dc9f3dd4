/*
 * Plain holder for SMTP host, port, login details and a test recipient, all kept as text.
 */
namespace com.garmevan.console.common
{
	public class SmtpSettings
	{
		public SmtpSettings ()
		{
		}
		
		public string Host {	get; set; }
		public string Port {	get; set; }
		public string User {	get; set; }
		public string Password {	get; set; }
		public string LoginType {	get; set; }
		public string TestToAddress {	get; set; }
	}
}
