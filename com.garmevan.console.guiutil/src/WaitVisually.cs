/*
 * Blocks the caller until a set of asynchronous results complete, while keeping the Gtk main loop
 * running. WaitVisually first polls for about one second, pumping pending events, and returns
 * quietly if all results finished by then. Otherwise it shows a WaitDialog whose OnShown override
 * keeps pumping until each result completes, the user cancels, or one result takes longer than 100
 * seconds. The dialog reports back through its public canceled and TimedOut fields, which
 * WaitVisually turns into OperationCanceledException or TimeoutException.
 */
using System;
using System.Diagnostics;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class WaitVisually
	{
		public WaitVisually (IAsyncResult[] res, Window parent, string label = null, bool allowCancel = false)
		{
			// One stopwatch covers all results, so the quick phase lasts about one second in
			// total, not one second per result.
			var sw = System.Diagnostics.Stopwatch.StartNew ();
			foreach (var r in res)//Performance boost on fast sites - max 1s
			{
				if (r.IsCompleted)
					break;
				while (!r.IsCompleted && sw.ElapsedMilliseconds < 1000) {
					System.Threading.Thread.Sleep (50);
					// Draining pending events between 50 ms sleeps keeps redraws and clicks
					// handled while polling.
					while (!r.IsCompleted && Application.EventsPending ()){
						Application.RunIteration ();
					}
				}
				if (sw.ElapsedMilliseconds >= 1000)
					break;
			}
			bool allCompleted = true;
			foreach (var r in res) {
				if (!r.IsCompleted) {
					allCompleted = false;
					break;
				}
			}
			if (allCompleted)
				return;
			bool timedout;
			using (var wd = new WaitDialog (res, parent, label ?? "Please wait...", allowCancel)) {
				wd.Resizable = false;
				// Show runs OnShown, which does all the waiting before it returns, so TimedOut and
				// canceled are already final when read here.
				wd.Show ();
				timedout = wd.TimedOut;
				wd.Destroy ();
				if (wd.canceled)
					throw new System.OperationCanceledException ();
			}
			if (timedout)
				throw new System.TimeoutException ();
		}

		public WaitVisually (IAsyncResult res, Window parent)
			: this (new IAsyncResult[] { res },parent, null,false)
		{
		}

		public WaitVisually (IAsyncResult res, Window parent, string title,bool allowCancel)
			: this (new IAsyncResult[] { res }, parent, title,allowCancel)
		{
		}
	}
	
	public class WaitDialog : Gtk.Dialog
	{
		readonly IAsyncResult[] _res;
		/// <summary>
		/// The limit applies to each result separately, timed from when waiting on that result
		/// starts.
		/// </summary>
		static readonly TimeSpan MaxTimeout = new TimeSpan (0, 0, 100);
		private readonly HBox hbox;
		public bool canceled=false;
		public bool TimedOut=false;

		public WaitDialog (IAsyncResult[] res, Window parent, string label, bool allowCancel)
			: base ("Communicating", parent, 0)
		{
			TransientFor = parent;
			TypeHint = Gdk.WindowTypeHint.Splashscreen;
			WindowPosition = Gtk.WindowPosition.CenterOnParent;
			_res = res;

			hbox = new HBox (false, 8) { BorderWidth = 8 };
			VBox.PackStart (hbox, false, false, 0);

			WaitAnimation.AnimationStyle animationStyle;
			try{
				// Matched case-insensitively against the enum names; any failure, including a null
				// setting, falls back to IE7.
				animationStyle = (WaitAnimation.AnimationStyle)Enum.Parse (typeof(WaitAnimation.AnimationStyle), AppSettings.Instance.animationStyle, true);
			}catch{
				animationStyle = WaitAnimation.AnimationStyle.IE7;
			}
			WaitAnimation ani = new WaitAnimation (animationStyle);

			try {
				string hex = AppSettings.Instance.animationColor;
				if (!string.IsNullOrEmpty (hex)) {
					Gdk.Color c = new Gdk.Color (192, 192, 192);
					if (Gdk.Color.Parse (hex, ref c))
						ani.Color = c;
				}
			} catch (Exception) {
			}



			hbox.PackStart (ani, false, false, 0);

			Table table = new Table (2, 2, false) { RowSpacing = 4 , ColumnSpacing = 4};
			hbox.PackEnd (table,true,true,0);

			Gtk.Label message = new Gtk.Label (label);
			table.Attach (message, 0, 1, 0, 1);

			if (allowCancel) {
				Button cancelButton = new Button (Stock.Cancel);
				cancelButton.Clicked += OnCancelButtonClicked;
				table.Attach (cancelButton, 1, 2, 1, 2);
			}
			
			VBox.ShowAll ();
		}

		
		protected override void OnShown ()
		{
			base.OnShown ();

			foreach (var r in _res) {
				var start = DateTime.Now;
				while(!r.IsCompleted){
					// Cancel returns without calling Respond; WaitVisually reads canceled once
					// Show returns.
					if(canceled)
						return;
					var d = DateTime.Now - start;
					if(d>MaxTimeout)
					{
						Respond(ResponseType.Cancel);
						TimedOut=true;
						return;
					}
					// RunIteration(true) blocks until an event arrives, so completion, cancel and
					// timeout are rechecked once per event rather than in a busy loop.
					Gtk.Application.RunIteration (true);
					Utils.ProccesPendingsEvents ();
				}
			}
			Respond(ResponseType.Ok);
		}

		void OnCancelButtonClicked (object sender, EventArgs e)
		{
			canceled=true;
		}
	}
}
