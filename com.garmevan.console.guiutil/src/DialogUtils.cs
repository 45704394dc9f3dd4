/*
 * Static helpers that show modal message, confirmation, input and acceptance dialogs. Each runs
 * its dialog to a response, destroys it, and then logs the title, message and response through
 * NLog at a level derived from the message type. The text-message variants also test the message
 * for session expiry and raise SessionExpiredEvent after the dialog closes. Exception helpers
 * format the message, with an optional prefix, and log the exception at error level before showing
 * it. Every method blocks until the user responds.
 */
using System;
using Gtk;
using com.garmevan.console.common;
using NLog;

namespace com.garmevan.console.guiutil
{
	/// <summary>
	/// Summary description for DialogUtils.
	/// </summary>
	public class DialogUtils
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public delegate void SessionExpiredHandler();

		/// <summary>
		/// Raised after a text dialog closes when its message passes the session-expired test;
		/// being static, subscribers stay attached until removed.
		/// </summary>
		public static event SessionExpiredHandler SessionExpiredEvent;

		public static void ShowInfoDialog(Window window, string message, bool useMarkup = false)
		{
			ShowDialog(window, MessageType.Info, ButtonsType.Ok, message, false, useMarkup);			
		}
				
		public static void ShowErrorDialog(Window window, string message)
		{
			ShowDialog(window, MessageType.Error, ButtonsType.Ok, message, false);			
		}
		
		public static void ShowWarningDialog(Window window, string message)
		{
			ShowDialog(window, MessageType.Warning, ButtonsType.Ok, message, false);			
		}
		
		public static void ShowException(Window window, Exception e, bool autoSize = false)
		{
			ShowException(window, e, null, autoSize);
		}

		public static void ShowException(Window window, Exception e, string prefix, bool autoSize = false)
		{
			// With prefix "Save" and message "denied" this gives "Save : denied"; a null or empty
			// prefix gives only the message.
			var formatString = string.IsNullOrEmpty(prefix) ? "{0}" : "{1} : {0}";
			var exceptionMsg = Utils.GetExceptionMessage(e);
			var message = string.Format(formatString, exceptionMsg, prefix);
			logger.Error(e, message);
			ShowDialog(window, MessageType.Error, ButtonsType.Ok, message, autoSize);			
		}

		public static void ShowExceptionWithTitle(Window window, ExceptionWithTitle e, bool autoSize = false)
		{
			ShowDialog(window, e.Title, MessageType.Error, new []{"Ok"}, e.Message, autoSize);
		}

		/// <summary>
		/// Warning maps to Warn and Error to Error; every other type, including Question, logs at
		/// Info.
		/// </summary>
		private static void LogDialog(string title, MessageType type,
			string message, object[] messageArgs, ResponseType response)
		{
			LogLevel logLevel;
			switch (type)
			{
				case MessageType.Warning:
					logLevel = LogLevel.Warn;
					break;
				case MessageType.Error:
					logLevel = LogLevel.Error;
					break;
				default:
					logLevel = LogLevel.Info;
					break;
			}
			// Message arguments are applied only when there are some, so a plain message
			// containing braces is logged unchanged.
			if (message != null && messageArgs != null && messageArgs.Length > 0)
			{
				message = string.Format(message, messageArgs);
			}
			logger.Log(logLevel, "{0} Dialog shown: Title = {1}, Message = {2}, Response = {3}",
			type, title, message, response);
		}

		private static void CheckForSessionExpiredMessage(string message)
		{
			if (xmlrpc.ExceptionMessages.IsSessionExpired(message))
			{
				SessionExpiredEvent?.Invoke();
			}
		}

		public static ResponseType ShowDialog(
			Window parent, string title, MessageType type,
			string[] buttonTitles, string message, bool autoSize = false, params object[] args)
		{
			ResponseType response;
			// The response is captured before Destroy; logging and the session check happen only
			// after the dialog is gone.
			using (var dlg = new BaseMessageDialog(parent, title, type, buttonTitles, false, message, autoSize, args))
			{
				response = (ResponseType)dlg.Run();
				dlg.Destroy();
			}
			LogDialog(title, type, message, args, response);
			CheckForSessionExpiredMessage(message);
			return response;
		}
		public static ResponseType ShowDialog(Window parent, MessageType type,
			ButtonsType buttons, string message, bool autoSize = false, bool useMarkup = false)
		{
			ResponseType response;
			using (var dlg = new BaseMessageDialog(parent, type, buttons, useMarkup, message, autoSize, new object[0]))
			{
				response = (ResponseType)dlg.Run();
				dlg.Destroy();
			}
			LogDialog(string.Empty, type, message, new object[0], response);
			CheckForSessionExpiredMessage(message);
			return response;
		}	

		public static ResponseType ShowDialog(Window parent, MessageType type,
			ButtonsType buttons, Box box, int width, bool addImage = true)
		{
			ResponseType response;
			using (var dlg = new BaseMessageDialog(parent, type, buttons, box, addImage))
			{
				dlg.WidthRequest = width;
				response = (ResponseType)dlg.Run();
				dlg.Destroy();
			}
			// The box variants skip the session-expired check and log no message text.
			LogDialog(string.Empty, type, string.Empty, new object[0], response);
			return response;
		}

		public static ResponseType ShowDialog(Window parent, string title, MessageType type,
			string[] buttonTitles, Box box, int width, bool addImage = true)
		{
			ResponseType response;
			using (var dlg = new BaseMessageDialog(parent, title, type, buttonTitles, box, addImage))
			{
				dlg.WidthRequest = width;
				dlg.DefaultResponse = ResponseType.Cancel;
				response = (ResponseType)dlg.Run();
				dlg.Destroy();
			}
			// The joined button titles, e.g. "Yes | No", are logged in place of a message.
			LogDialog(title, type, string.Join(" | ", buttonTitles), new object[0], response);
			return response;
		}

		public static ResponseType ConfirmDialog(Window parent, string question)
		{
			return ShowDialog(parent, MessageType.Question, ButtonsType.YesNo, question);
		}

		public static ResponseType InputDialog(Window parent, string title, string message, out string input)
		{
			return InputDialog(parent, title, message, out input, false);
		}

		public static ResponseType InputDialog(Window parent, string title, string message, out string input, bool hashed)
		{
			ResponseType response;
			// ActivatesDefault lets Enter trigger the Ok default response; hashed hides the typed
			// characters.
			using (var dlg = new BaseDialog(title, parent, ButtonsType.OkCancel))
			{
				dlg.AddButton(Stock.Ok, ResponseType.Ok);
				dlg.AddButton(Stock.Cancel, ResponseType.Cancel);
				var label = new Label(message)
				{
					Xalign = 0,
					Yalign = 1
				};
				var entry = new Entry
				{
					ActivatesDefault = true,
					Visibility = !hashed,
					CanDefault = false
				};
				dlg.VBox.PackStart(label);
				dlg.VBox.PackStart(entry);
				dlg.VBox.BorderWidth = 10;
				dlg.DefaultResponse = ResponseType.Ok;
				dlg.ShowAll();
				response = (ResponseType)dlg.Run();
				// The text is read whatever the response, so a cancelled dialog still returns what
				// was typed.
				input = entry.Text;
				dlg.Destroy();
			}
			// Only the prompt is logged, never the entered input.
			LogDialog(title, MessageType.Question, message, new string[]{}, response);
			return response;
		}
		public static ResponseType AcceptConditionDialog(Window parent, string title, string[] customButtons, string message, string acceptanceText, int? width = null)
		{
			var box = new VBox();
			var msgLabel=new WrapLabel(message);
			var chk=new CheckButton(acceptanceText);

			box.Add(msgLabel);
			box.Add(chk);
			
			ResponseType response;

			using (var dlg = new BaseMessageDialog(parent, title, MessageType.Question, customButtons, box, true))
			{
				dlg.Title = title;
				if(width!=null) dlg.WidthRequest = width.Value;
				// The second action-area child is treated as the accepting button and stays
				// disabled until the checkbox is ticked.
				var btnOk = (Button)dlg.ActionArea.Children[1];
				btnOk.Sensitive = false;
				chk.StateChanged += delegate(object o, StateChangedArgs e)
				{
					var chkbox=(CheckButton)o;
					btnOk.Sensitive = chkbox.Active;
					btnOk.QueueDraw();
				};
				dlg.DefaultResponse = ResponseType.Cancel;
				dlg.ShowAll();
				response = (ResponseType)dlg.Run();
				dlg.Destroy();

			}
			LogDialog(title, MessageType.Question, message, new string[]{}, response);
			return response;
		}
	}
}
