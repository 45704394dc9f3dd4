/*
 * Manages a group certificate kept as files in a folder for each group and server: requesting a
 * key and CSR, uploading the signed certificate, changing the key passphrase, viewing the
 * certificate, signing a search certificate and deleting. Which buttons are enabled depends on
 * whether the key file and the signed certificate exist on disk, so that state is rebuilt from the
 * file system rather than held in memory. Every server operation that uses the key first checks
 * the passphrase with OpenSSLCerts.VerifyRSA. Deleting is left to CertDelete subscribers, and a
 * successful upload raises CertUploaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;
using com.garmevan.REST;
using com.garmevan.ssl;
using Gtk;
using NLog;

namespace com.garmevan.console.accountsview
{
	public class CertManagementDialog : SaveLayoutDialog
    {
        private readonly Button _btnCertificate;
        private readonly Button _btnDeleteCertificate;
        private readonly Button _btnPassphrase;
        private readonly Button _btnRequest;
        private readonly Button _btnUpload;
        private readonly Button _btnSearchCert;
        private readonly string _certDir;

        private const string _keyFile = "groupcert.key";
        private const string _requestFile = "groupcert.csr";
        /// <summary>
        /// Holds the CSR downloaded from the server before it is signed.
        /// </summary>
        private const string _searchRequestFile = "search.csr";
        private const string _searchCertFile = "search.crt";
        private const string _signedCert = "groupcertsigned.crt";
        private const string _signedCertDER = "groupcertsigned.cer";
        private readonly string _groupName;
        private readonly string _groupGuid;

        public CertManagementDialog(string title, Window parent, string groupName, string groupGuid, bool searchEnabled) : base(title, parent, new object[] {Stock.Close, ResponseType.Close})
		{
			DefaultResponse = ResponseType.Close;
		    WidthRequest = 200;

            _groupName = groupName;
            _groupGuid = groupGuid;

            // Computed once, from the server that is active at construction time; switching
            // servers later does not move this folder.
            _certDir = System.IO.Path.Combine(AppSettings.AppDataDir, "Certificates") + System.IO.Path.DirectorySeparatorChar + _groupName + AccountServerManager.Instance.ActiveServer.Ip + System.IO.Path.DirectorySeparatorChar;

            VButtonBox buttonBox = new VButtonBox { Spacing = 5 };

            _btnRequest = new Button("Request Group Certificate");
            _btnRequest.Clicked += OnbtnRequestClicked;
            _btnUpload = new Button("Upload Group Certificate");
            _btnUpload.Clicked += OnbtnUploadClicked;
            _btnPassphrase = new Button("Change Passphrase");
            _btnPassphrase.Clicked += OnbtnPassphraseClicked;
            _btnCertificate = new Button("View Certificate");
            _btnCertificate.Clicked += OnbtnCertificateClicked;
            _btnSearchCert = new Button("Sign Search Certificate");
            _btnSearchCert.Clicked += OnbtnSearchCertClicked;
            _btnDeleteCertificate = new Button("Delete Certificate");
            _btnDeleteCertificate.Clicked += OnbtnDeleteCertificateClicked;
            
            buttonBox.PackStart(_btnRequest);
            buttonBox.PackStart(_btnUpload);
            buttonBox.PackStart(_btnPassphrase);
            buttonBox.PackStart(_btnCertificate);
			var serverInfo = AccountServerManager.Instance.ActiveServer;
            // When search is disabled or the server has no search portal URL, the button still
            // exists and has its sensitivity set, but it is never added to the dialog.
            if (searchEnabled && !String.IsNullOrEmpty(serverInfo.SearchPortalUrl))
            {
                buttonBox.PackStart(_btnSearchCert);
                }
            buttonBox.PackStart(_btnDeleteCertificate);

            VBox.PackStart(buttonBox, true, true, 10);

            // Sets the initial button state from the files already on disk.
            SetButtonsSensitivity();
            }

        /// <summary>
        /// Downloads the server's search CSR, signs it with the group key and signed certificate,
        /// and uploads the result. If the passphrase prompt is cancelled, the downloaded CSR is
        /// left in the folder and nothing else happens.
        /// </summary>
        private void OnbtnSearchCertClicked(object sender, EventArgs e)
            {
            AccountServerInfo serverInfo = AccountServerManager.Instance.ActiveServer;

            AsSystemServiceApi systemServiceApi = new AsSystemServiceApi(serverInfo, null);
            string csrFile = System.IO.Path.Combine(_certDir, _searchRequestFile);
            try
                {
                // A missing CSR on the server arrives as a WebException, which the 404 branch
                // below reports.
                Stream csrResult = systemServiceApi.GetSearchCSR();

                // FileMode.Create overwrites any earlier search.csr. The folder exists whenever
                // this button is enabled, because enabling it needs the signed certificate in the
                // same folder.
                using (FileStream file = new FileStream(csrFile, FileMode.Create))
                    csrResult.CopyTo(file);


                string passphrase;
                if (DialogUtils.InputDialog(this, "Passphrase", "Enter passphrase", out passphrase, true) == ResponseType.Ok)
                    {
                    //verify the passphrase
                    if (!OpenSSLCerts.VerifyRSA(_certDir + _keyFile, passphrase))
                        {
                        DialogUtils.ShowErrorDialog(this, "The passphrase is incorrect");
                        return;
                        }

                    // Path.Combine yields the same paths as the + joins used elsewhere, because
                    // _certDir ends with a separator.
                    string sourceKeyFile = System.IO.Path.Combine(_certDir, _keyFile);
                    string sourceCertFile = System.IO.Path.Combine(_certDir, _signedCert);
                    string outputCert = System.IO.Path.Combine(_certDir, _searchCertFile);
                    //Create a search certificate
                    Subject subject = new Subject(_groupName, null, null, null, "Renvinex", "Search Certificate", "support@vendor.example");
                    // The group key and signed group certificate act as the issuer, and the signed
                    // result is written to search.crt.
                    OpenSSLCerts.SignCertRequest(AppDomain.CurrentDomain.BaseDirectory, AppSettings.AppDataDir, sourceKeyFile, sourceCertFile, csrFile, passphrase, outputCert, subject);


                    // Signs in with the credentials of the active server.
                    NSGroupXmlRpc nsGroupXmlRpc = new NSGroupXmlRpc(serverInfo.UserName, serverInfo.Password) {Url = serverInfo.Url};

                    byte[] array;
                    using (FileStream file = File.Open(outputCert, FileMode.Open)) {
                        // The file length is cast to int and read with a single call.
                        array = new byte[file.Length];
                        file.Read(array, 0, (int) file.Length);
                        }
                    nsGroupXmlRpc.Url = serverInfo.Url;

                    nsGroupXmlRpc.uploadSearchCertificate(_groupName, array, string.Empty);
                    DialogUtils.ShowInfoDialog(this, "The group search certificate has been signed and sent to the server.", false);
                    }
                }
            catch (WebException webException)
                {
                // Null when no HTTP response came back, for example when the connection failed;
                // the else branch then shows the exception message.
                var httpResponse = webException.Response as HttpWebResponse;
                if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                    DialogUtils.ShowErrorDialog(this, "Your Account Server does not have a Search CSR file available.");
                    }
                else
                    {
                    // Shows the HTTP status description, or the exception message when there is
                    // none.
                    DialogUtils.ShowErrorDialog(this, httpResponse != null ? (httpResponse.StatusDescription ?? webException.Message) : webException.Message);
                    }
                }
            catch (Exception exception)
                {
                // Covers file and signing failures as well as the RPC upload, showing only the
                // message.
                DialogUtils.ShowErrorDialog(this, exception.Message);
                }
            }


        /// <summary>
        /// Returns the path whether or not the file exists.
        /// </summary>
        public string SignedCertPath => _certDir + _signedCert;

        public string GroupName => _groupName;

        private bool GroupCertKeyFileExists()
        {
            return File.Exists(_certDir + _keyFile);
        }

        private bool GroupSignedCertFileExists()
        {
            return File.Exists(_certDir + _signedCert);
        }

        /// <summary>
        /// Request is enabled only while no key exists, and Passphrase only when a key exists.
        /// Upload, View, Search and Delete all need the signed certificate. For example, with a key
        /// but no signed certificate, only Change Passphrase is enabled.
        /// </summary>
        private void SetButtonsSensitivity()
        {
            var keyFileExists = GroupCertKeyFileExists();
            _btnRequest.Sensitive = !keyFileExists;
            _btnPassphrase.Sensitive = keyFileExists;

            var signedCertFileExists = GroupSignedCertFileExists();
            _btnUpload.Sensitive = signedCertFileExists;
            _btnCertificate.Sensitive = signedCertFileExists;
            _btnSearchCert.Sensitive = signedCertFileExists;
            _btnDeleteCertificate.Sensitive = signedCertFileExists;
        }

	    /// <summary>
	    /// Raised only after uploadCertificate returns without an exception.
	    /// </summary>
	    public event EventHandler CertUploaded;
        /// <summary>
        /// Removes no files itself; subscribers are expected to do the deleting, and the buttons
        /// are rechecked afterwards.
        /// </summary>
        public event EventHandler CertDelete;



        /// <summary>
        /// With no subscriber, clicking does nothing and the buttons are not refreshed.
        /// </summary>
        private void OnbtnDeleteCertificateClicked(object sender, EventArgs e)
        {
            if (CertDelete != null)
            {
                CertDelete(this, new EventArgs());

                // Applies the same rules as SetButtonsSensitivity. It runs after the handlers so
                // that the state matches the files they left behind.
                _btnRequest.Sensitive = !(_btnPassphrase.Sensitive = GroupCertKeyFileExists());

                var signedCertFileExists = GroupSignedCertFileExists();
                _btnUpload.Sensitive = signedCertFileExists;
                _btnCertificate.Sensitive = signedCertFileExists;
                _btnSearchCert.Sensitive = signedCertFileExists;
                _btnDeleteCertificate.Sensitive = signedCertFileExists;
            }
        }

		private void OnbtnCertificateClicked(object sender, EventArgs e)
		{
			try {
				// Opens the signed certificate with the shell's default handler for its file type.
				// Through xdg-open, as a shell start does not open a file here.
				var proc = new Process {StartInfo = {FileName = "xdg-open", Arguments = "\"" + _certDir + _signedCert + "\"", UseShellExecute = false}};
			    proc.Start();
			    // Close releases this Process object's resources; it does not stop the viewer that
			    // xdg-open started.
			    proc.Close();
			    }
			catch (Exception ex) {
			    DialogUtils.ShowErrorDialog(this, ex.Message);
				}
		}

        /// <summary>
        /// Verifies the current passphrase, asks for a new one, and passes the key path with both
        /// passphrases to OpenSSLCerts.SaveNewRsaPrivateKey. A wrong current passphrase stops
        /// before the new-passphrase dialog opens.
        /// </summary>
        private void OnbtnPassphraseClicked(object sender, EventArgs e)
        {
			string passphrase;
            if (DialogUtils.InputDialog (this, "Passphrase", "Enter passphrase", out passphrase, true) == ResponseType.Ok) {

                if (OpenSSLCerts.VerifyRSA(_certDir + _keyFile, passphrase)) {
                    ResponseType response;
                    string newpassphrase;
                    using (ChangePasswordDialog pwDialog = new ChangePasswordDialog(this, "Change passphrase", "passphrase"))
                    {
                        try
                        {
                            // The response and password are read before the finally block destroys
                            // the dialog, because its widgets are gone after Destroy.
                            response = (ResponseType) pwDialog.Run();
                            newpassphrase = pwDialog.Password;
                        }
                        finally
                        {
                            pwDialog.Destroy();
                        }
                    }
                    if (response == ResponseType.Ok)
                    {
                        OpenSSLCerts.SaveNewRsaPrivateKey(_certDir + _keyFile, passphrase, newpassphrase);
                    }
                } else {
                    DialogUtils.ShowErrorDialog(this, "The passphrase is incorrect");
                    }
                }
        }


        /// <summary>
        /// The passphrase is checked against the key file only to allow the upload; the upload
        /// sends just the signed certificate bytes.
        /// </summary>
        private void OnbtnUploadClicked(object sender, EventArgs e)
        { 
			string passphrase;
            if (DialogUtils.InputDialog (this, "Passphrase", "Enter passphrase", out passphrase, true) == ResponseType.Ok) {                
                if (OpenSSLCerts.VerifyRSA(_certDir + _keyFile, passphrase)) {
  

					try 
					{	

						// Upload the group certificate
						var serverInfo = AccountServerManager.Instance.ActiveServer;
                    var obj = new NSGroupXmlRpc(serverInfo.UserName, serverInfo.Password) {Url = serverInfo.Url};


						byte[] array; 
						// Reads the whole signed certificate into memory for the RPC call.
						using (FileStream fileStream = File.Open(_certDir + _signedCert, FileMode.Open))
						{
							array = new byte[fileStream.Length];
							fileStream.Read(array, 0, (int)fileStream.Length);
							}
						obj.Url = serverInfo.Url;

						obj.uploadCertificate(_groupName, array, string.Empty);
						DialogUtils.ShowInfoDialog(this, "The group certificate has been sent to the server.\nNB: Store your passphrase in a safe place.", false);


                    // Any exception thrown by a CertUploaded handler is caught below and shown as
                    // an upload error.
                    if (CertUploaded != null)
                        CertUploaded(this, new EventArgs());
						}
					catch(Exception exc) 
					{
					    DialogUtils.ShowErrorDialog(this, exc.Message);
						}	

					} else {
					DialogUtils.ShowErrorDialog(this, "The passphrase is incorrect");
					}
				}
            
        }

		/// <summary>
		/// Creates a new key and CSR protected by a passphrase, refreshes the buttons, explains the
		/// next step and opens the certificate folder. Cancelling the passphrase dialog returns
		/// before any folder or file is created.
		/// </summary>
		private void OnbtnRequestClicked(object sender, EventArgs e)
        {
				
			DialogUtils.ShowInfoDialog (this, "You now need to create a strong passphrase to protect your Group Certificate.\nDO NOT FORGET YOUR PASSPHRASE!", false);
				
			// Create the certificate.
			try 
			{	

				string passphrase;
                using (ChangePasswordDialog pwDialog = new ChangePasswordDialog(this, "Passphrase", "passphrase"))
                {
                    try
                    {
                        if (pwDialog.Run() != (int) ResponseType.Ok)
                            return;

                        passphrase = pwDialog.Password;
                    }
                    finally
                    {
                        pwDialog.Destroy();
                    }
				}

                // Does nothing when the folder already exists.
                Directory.CreateDirectory(_certDir);
                // Backslashes in the group name become '-' in the request subject, so
                // "DOMAIN\Sales" is sent as "DOMAIN-Sales". The folder path still uses the
                // unchanged name.
                OpenSSLCerts.CertRequest(AppDomain.CurrentDomain.BaseDirectory, _certDir + _keyFile, _certDir + _requestFile,
                    _groupName.Replace('\\', '-'), "ActivationKey", _groupGuid, "State", "City", "ZA", "user@vendor.example", passphrase);
                    
                    // Now that the key exists, Request is disabled and Change Passphrase is
                    // enabled.
                    SetButtonsSensitivity();

                DialogUtils.ShowInfoDialog (this, "A certificate file has been created and stored in: " + _certDir + ".\n\nPlease contact your service provider and share the <b>groupcert.csr</b> file.\nEnsure that you back up the groupcert.key file.\n\nFor more information, please see the 'How-to-request-a-Group-Certificate' page on the Renvinex support site.", true);
					
                var proc = new Process();
                // The desktop's file manager opens the folder (explorer is Windows only).
                proc.StartInfo.FileName = "xdg-open";
                // No working folder: Mono turns the backslash of a group path in it into a
                // separator, and the start then fails.
                proc.StartInfo.UseShellExecute = false;
                // Trailing separator removed and the path quoted so the folder opens even
                // when the path has spaces.
                proc.StartInfo.Arguments = "\"" + _certDir.TrimEnd(System.IO.Path.DirectorySeparatorChar) + "\"";
                // Disposes the process object after Close; any failure to start is caught below
                // and shown.
                using (proc)
                    {
                    proc.Start();
                    proc.Close();
                    }

                }
			catch(Exception exc) 
			{
                DialogUtils.ShowErrorDialog(this, exc.Message);
                }	
		}
	}
}
