/*
 * A Windows Forms dialog that hosts a browser control and serves as an IWebBrowser.
 * NavigateAndWait loads the address and blocks in ShowDialog until the form closes. Close maps a
 * success flag to a dialog result. A quit from the browser records its status code, so
 * ThrowIfHasError can raise a matching message afterwards.
 */
using System;
using System.Net;
using System.Windows.Forms;
using com.garmevan.console.common;
using com.garmevan.console.guiutil.WebBrowser;
using Gtk;

namespace com.garmevan.console.guiutil
{
	internal class dlgWebBrowser : Form, IWebBrowser
	{
		public int StatusCode;

		public bool ErrorFlag;

		private System.ComponentModel.IContainer components;

		private WebBrowser.WebBrowser webBrowser1;
		 
		public dlgWebBrowser(string title)
		{
			InitializeComponent();
			Text = title;
		}

		public void NavigateAndWait(Uri uri, Gtk.Window window)
		{
			webBrowser1.Navigate(uri.ToString());
			ShowDialog();
		}

		/// <summary>
		/// Assigning DialogResult ends the modal ShowDialog: null gives Cancel, false gives Abort
		/// and true gives OK. An already disposed form is left alone.
		/// </summary>
		public void Close(bool? successful)
		{
			if(IsDisposed)
				return;
			if (successful == null)
				DialogResult = DialogResult.Cancel;
			else if (successful == false)
				DialogResult = DialogResult.Abort;
			else
				DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Raised when the browser control quits; a non-empty status code marks the outcome as an
		/// error.
		/// </summary>
		private void WebBrowser1OnQuit(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			var webBrowser = sender as WebBrowser.WebBrowser;
			if(webBrowser != null && !string.IsNullOrEmpty(webBrowser.StatusCode))
			{
				StatusCode = Conversion.ToInt(webBrowser.StatusCode);
				ErrorFlag = true;
			}
			Close();
		}

		public void ThrowIfHasError()
		{
			if(!ErrorFlag)
				return;

			// The known codes 400, 401, 503 and 404 get specific messages; any other recorded code
			// gets a generic one.
			switch (StatusCode)
			{
				case (int) HttpStatusCode.BadRequest:
					throw new Exception(
						$"{StatusCode} {HttpStatusCode.BadRequest}: Unable to process the request. If the issue persists, contact your Administrator for more information.");
				case (int) HttpStatusCode.Unauthorized:
					throw new Exception($"{StatusCode} {HttpStatusCode.Unauthorized}: Invalid credentials. See logs for details (contact your Administrator).");
				case (int) HttpStatusCode.ServiceUnavailable:
					throw new Exception(
						$"{StatusCode} {HttpStatusCode.ServiceUnavailable}: Unable to reach IMS. Please retry or contact your Administrator for more information.");
				case (int) HttpStatusCode.NotFound:
					throw new Exception($"{StatusCode} {HttpStatusCode.NotFound}: User or Tenant not found. See logs for details (contact your Administrator).");
				default:
					throw new Exception($"{StatusCode}: Request failed.");
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			webBrowser1 = new WebBrowser.WebBrowser();
			SuspendLayout();
			webBrowser1.AllowNewWindows = false;
			webBrowser1.Dock = DockStyle.Fill;
			webBrowser1.Location = new System.Drawing.Point(0, 0);
			webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			webBrowser1.Name = "webBrowser1";
			webBrowser1.Size = new System.Drawing.Size(641, 426);
			webBrowser1.TabIndex = 0;
			webBrowser1.Quit += WebBrowser1OnQuit;
			ClientSize = new System.Drawing.Size(641, 426);
			Controls.Add(webBrowser1);
			Margin = new System.Windows.Forms.Padding(4);
			Name = "dlgWebBrowser";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "WebBrowser";
			ResumeLayout(false);
		}
	}
}
