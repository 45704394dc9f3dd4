/*
 * Describes each option editor as a Glade dialog name plus a mediator class, and runs that dialog
 * for an option. executeEditor builds the mediator by reflection, lets it preload the option's
 * specified value and run modally, and copies the widget value in the BeforeDestroy callback,
 * because the widgets are gone once the dialog is destroyed. The editors are static instances, so
 * the captured value lives in a field shared by every run of the same editor. DefaultMediator maps
 * one valueCtrl widget to and from strings; the nested subclasses handle host:port, hour/minute
 * and true/false radio layouts.
 */
using System;
using System.Globalization;
using com.garmevan.console.accountsview.glade;

namespace com.garmevan.console.accountsview.profiling
{
	/// <summary>
	/// Summary description for OptionEditor.
	/// </summary>
	public class OptionEditor{
		/// <summary>
		/// Each instance names a dialog in the Glade resource and a mediator type that must have a
		/// (Gtk.Window, Option) constructor for executeEditor to find.
		/// </summary>
		public static readonly OptionEditor CHECK_EDITOR = new OptionEditor("editor_check",typeof(DefaultMediator));
		public static readonly OptionEditor DATE_EDITOR = new OptionEditor("editor_date",typeof(DefaultMediator));
		public static readonly OptionEditor FILE_MASK_LIST_EDITOR = new OptionEditor("editor_file_mask",typeof(DefaultMediator));
		public static readonly OptionEditor TIME_EDITOR = new OptionEditor("editor_time",typeof(TimeMediator));
		public static readonly OptionEditor NUMBER_EDITOR = new OptionEditor("editor_number",typeof(DefaultMediator));
		public static readonly OptionEditor PRIVATE_STRING_EDITOR = new OptionEditor("editor_private_string",typeof(DefaultMediator));
		public static readonly OptionEditor RADIO_BOOLEAN_EDITOR = new OptionEditor("editor_true_false",typeof(RadioBooleanMediator));
		public static readonly OptionEditor SOCKET_EDITOR = new OptionEditor("editor_socket",typeof(HostConnectionMediator));
		public static readonly OptionEditor STRING_EDITOR = new OptionEditor("editor_string",typeof(DefaultMediator));

		private const string DEFAULT_RESOURCE_NAME = "accountsview.Profiling.glade";

		private readonly string gladeIdentifier;
		private readonly Type mediator;
		private string Value;

		private OptionEditor(string gladeIdentifier,Type mediator){
			this.gladeIdentifier = gladeIdentifier;
			if (mediator.GetInterface("IEditorMediator") == null){
				throw new ArgumentException("Mediator must implement the IEditorMediator Interface");
			}
			this.mediator = mediator;
		}
		protected string GladeIdentifier{get{return gladeIdentifier;}}
		protected Glade.XML getGladeXML(){
			return new Glade.XML(null, DEFAULT_RESOURCE_NAME, gladeIdentifier, string.Empty);
		}
		/// <summary>
		/// Returns true only when the dialog was closed with OK; value is then the string read
		/// before destruction, otherwise empty.
		/// </summary>
		public bool executeEditor(Gtk.Window parent,Option option,out string value){
			System.Reflection.ConstructorInfo cons = mediator.GetConstructor(new Type[] { typeof(Gtk.Window),typeof(Option)});
			IEditorMediator m = cons.Invoke(new Object[] { parent,option }) as IEditorMediator;
			// Subscribed before Execute so the value is captured after the response but before
			// Destroy.
			m.BeforeDestroy += new BeforeDestroyHandler(this.BeforeDestroy);
			m.Execute();
			bool result = m.Result;
			value = result ? Value : string.Empty;
			return result;
		}
		private void BeforeDestroy(GladeDialogMediator sender){
			Value = ((IEditorMediator) sender).Value;
		}

		/// <summary>
		/// Mediator for single-widget editors: the Glade dialog holds a value control named
		/// valueCtrl and optional description and unit labels, and the OK, Cancel and Reset
		/// handlers below are connected through Autoconnect by their method names.
		/// </summary>
		protected class DefaultMediator : GladeDialogMediator, IEditorMediator{

			[Glade.Widget] public Gtk.Label lblDescription;
			[Glade.Widget] public Gtk.Label lblUnit;
			[Glade.Widget] public Gtk.Widget valueCtrl;
			
			private readonly Option optionObj;
			private bool result;
			private int  wrapWidth;

			public DefaultMediator(Gtk.Window parent,Option option):base(parent, "accountsview.Profiling.glade",option.OptionType.Editor.GladeIdentifier){
				optionObj = option;
				dialog.Title = "Option: " + option.name;

				if (lblDescription != null){
					lblDescription.Layout.Wrap = Pango.WrapMode.WordChar;
					lblDescription.SetAlignment(0,0.5f);
					lblDescription.Text = option.description;
						
					lblDescription.SizeAllocated += new Gtk.SizeAllocatedHandler(lblDescription_SizeAllocated);
					lblDescription.SizeRequested += new Gtk.SizeRequestedHandler(lblDescription_SizeRequested);
				}

				// Integer options use a spin button bounded by the type's Min and Max and show the
				// type's unit next to it.
				if (option.OptionType is IntegerType){
					IntegerType type = option.OptionType as IntegerType;
					if (valueCtrl is Gtk.SpinButton){
						Gtk.SpinButton spinBtn = valueCtrl as Gtk.SpinButton;
						spinBtn.Digits = 2;
						spinBtn.SetRange(type.Min,type.Max);
					}
					if (lblUnit != null){
						lblUnit.Text = type.Unit;
					} 
				}
			}
			/// <summary>
			/// Reports zero width so the long description never forces the dialog wider; the height
			/// comes from the layout wrapped at the last allocated width.
			/// </summary>
			private void lblDescription_SizeRequested(object o,Gtk.SizeRequestedArgs args){
				Gtk.Requisition r = args.Requisition;
				int lw,lh;
				lblDescription.Layout.GetPixelSize(out lw, out lh);
				r.Width = 0;
				r.Height = lh;
				args.Requisition = r;
			}
			/// <summary>
			/// Sets the Pango wrap width to the allocated width in Pango units and queues another
			/// resize when the width changed, so the requested height follows the new wrapping.
			/// </summary>
			private void lblDescription_SizeAllocated(object o,Gtk.SizeAllocatedArgs args){
				if (wrapWidth != args.Allocation.Width) lblDescription.QueueResize();
				wrapWidth = args.Allocation.Width;
				lblDescription.Layout.Width = Convert.ToInt32(wrapWidth * Pango.Scale.PangoScale);
			}
	

			public virtual string Value{
				// SpinButton is tested before Entry because it derives from Entry, and a
				// RadioButton already matches the CheckButton test.
				get{
					string value;
					// Multiline text is returned as a comma-separated list: "a.csv\nb.csv" becomes
					// "a.csv,b.csv".
					if (valueCtrl is Gtk.TextView){
						value = ((Gtk.TextView) valueCtrl).Buffer.Text.Trim();
						value = value.Replace('\n',',');
					}
					else if (valueCtrl is Gtk.SpinButton){
						value = ((Gtk.SpinButton) valueCtrl).Value.ToString(CultureInfo.InvariantCulture);
					}
					else if (valueCtrl is Gtk.CheckButton){
						value = ((Gtk.CheckButton) valueCtrl).Active.ToString();
					}
					else if (valueCtrl is Gtk.Entry){
						value = ((Gtk.Entry) valueCtrl).Text;
					}
					else if (valueCtrl is Gtk.Calendar){
						// Dates are returned as yyyy-MM-dd; the setter parses them with
						// DateTime.Parse in the current culture.
						value = ((Gtk.Calendar) valueCtrl).Date.ToString("yyyy-MM-dd");
					}
					else if (valueCtrl is Gtk.RadioButton){
						value = ((Gtk.RadioButton) valueCtrl).Active.ToString();
					}
					else {
						throw new Exception("Unknown Editor Value Type");
					}
					return value;
				}
				// For text views the setter accepts both commas and semicolons as separators and
				// turns each into a line.
				set{
					if (valueCtrl is Gtk.SpinButton){
						// Decimal places follow the text, capped at three: "12.5" has length 4 and
						// the dot at index 2, giving 4 - 3 = 1 digit; a value without a dot shows
						// none.
						if (value.Contains(".")){
							((Gtk.SpinButton) valueCtrl).Digits = Math.Min(((uint) value.Length - ((uint) value.IndexOf('.') + 1)),3);
						}
						else {
							((Gtk.SpinButton) valueCtrl).Digits = 0;
						}
						((Gtk.SpinButton) valueCtrl).Value = Double.Parse(value, CultureInfo.InvariantCulture);
						
					}
					else if (valueCtrl is Gtk.CheckButton){
						((Gtk.CheckButton) valueCtrl).Active = Boolean.Parse(value);
					}
					else if (valueCtrl is Gtk.Entry){
						((Gtk.Entry)valueCtrl).Text = value;
					}
					else if (valueCtrl is Gtk.Calendar){
						((Gtk.Calendar) valueCtrl).Date = DateTime.Parse(value);
					}
					else if (valueCtrl is Gtk.RadioButton){
						((Gtk.RadioButton) valueCtrl).Active = Boolean.Parse(value);
					}
					else if (valueCtrl is Gtk.TextView){
						((Gtk.TextView) valueCtrl).Buffer.Text = value.Replace(',','\n');
						((Gtk.TextView) valueCtrl).Buffer.Text = ((Gtk.TextView) valueCtrl).Buffer.Text.Replace(';','\n');
					}
					else {
						throw new Exception("Unknown Editor Value Type");
					}
				}
			}
			public bool Result{get{return result;}}
	
			/// <summary>
			/// A specified value the widget cannot parse is only logged, and the dialog opens with
			/// the widget's current contents.
			/// </summary>
			public void Execute(){
				try{
					this.Value =  optionObj.SpecifiedValue;
				}
				catch(Exception ex){
					Console.WriteLine(ex.Message);
				}
				this.RunModal();
			}
			
	
			/// <summary>
			/// result stays false unless OK was clicked, so closing the window any other way
			/// reports no change.
			/// </summary>
			private void btnOK_Clicked(object sender, System.EventArgs e) {
				result = true;
			}
	
			private void btnCancel_Clicked(object sender, System.EventArgs e) {
				result = false;
			}
	
			/// <summary>
			/// Reset only refills the widget with the option's default value.
			/// </summary>
			private void btnReset_Clicked(object sender, System.EventArgs e) {
				this.Value = optionObj.defaultValue;
			}
		}
		/// <summary>
		/// Editor for host:port strings that uses an entry plus a port spin button limited to
		/// 1..65535.
		/// </summary>
		private sealed class HostConnectionMediator : DefaultMediator{
			[Glade.Widget] public Gtk.Widget spnPort;
			/// <summary>
			/// spnPort is already bound here because Autoconnect runs in the base constructor. The
			/// default set here is replaced by the specified value when Execute runs.
			/// </summary>
			public HostConnectionMediator(Gtk.Window parent,Option option):base(parent,option){
				if (spnPort is Gtk.SpinButton){
					Gtk.SpinButton spinButton = spnPort as Gtk.SpinButton;
					spinButton.SetRange(1,65535);
					this.Value = option.defaultValue;
				}
			}

			/// <summary>
			/// Example: entry "db" and port 5432 give "db:5432"; without a spin button only the
			/// host text is returned.
			/// </summary>
			public override string Value { 
				get{
					string value;
					if (valueCtrl is Gtk.Entry){
						value = ((Gtk.Entry) valueCtrl).Text;
					}
					else {
						throw new Exception("Entry Control Expected for Host Connection Editor");
					}

					if (spnPort is Gtk.SpinButton){
						value += ":" + ((Gtk.SpinButton)spnPort).Value.ToString();
					}

					return value;
				}
				set{
					// Splits at the first colon; a value without one sets only the host and leaves
					// the port unchanged.
					int port = value.IndexOf(':');
					((Gtk.Entry)valueCtrl).Text = (port == -1) ? value : value.Substring(0,port);
					if (port != -1){
						((Gtk.SpinButton)spnPort).Value = Int32.Parse(value.Substring(port+1));
					}
				}
			}
		
		}
		/// <summary>
		/// Editor for hour and minute values with two spin buttons: valueCtrl holds hours and
		/// minuteCtrl holds minutes.
		/// </summary>
		private sealed class TimeMediator : DefaultMediator{

			[Glade.Widget] public Gtk.Widget minuteCtrl;

			public TimeMediator(Gtk.Window parent,Option option):base(parent,option){
				dialog.Title = "Option: " + option.name;
				if (lblDescription != null){
					lblDescription.Layout.Wrap = Pango.WrapMode.WordChar;
					lblDescription.SetAlignment(0,0.5f);
					lblDescription.Text = option.description;
				}
				this.Value = option.defaultValue;
			}
			
			public override string Value { 
				
				get{
					// Minutes below 10 get a leading zero, so 7 hours and 5 minutes give "7h05".
					return ((Gtk.SpinButton) valueCtrl).Text + "h" + ((((Gtk.SpinButton) minuteCtrl).Value < 10)? "0" : "") + ((Gtk.SpinButton) minuteCtrl).Text;
				}
				set{
					// Splits on 'h'; text without it sets only the hour, and any pieces after the
					// minutes are ignored.
					if (value.Contains("h")){
						string[] hourMin = value.Split('h');
						((Gtk.SpinButton) valueCtrl).Value = Int32.Parse(hourMin[0]);
						((Gtk.SpinButton) minuteCtrl).Value = Int32.Parse(hourMin[1]);
					}
					else {
						((Gtk.SpinButton) valueCtrl).Value = Int32.Parse(value);
					}
				}
			}
	
		}
		/// <summary>
		/// Editor for booleans shown as two radio buttons in one group, valueCtrl for true and
		/// rbFalse for false.
		/// </summary>
		private sealed class RadioBooleanMediator : DefaultMediator{
		
			[Glade.Widget] public Gtk.Widget rbFalse;
			public RadioBooleanMediator(Gtk.Window parent,Option option):base(parent,option){

				this.Value = option.defaultValue;
			}
	
			public override string Value { 
				get{
					return  ((Gtk.RadioButton) valueCtrl) .Active.ToString();
				}
				set{
					// Boolean.Parse accepts "true" or "false" in any case and throws on anything
					// else. Activating either button deactivates the other, so the getter only
					// reads valueCtrl.
					bool booleanValue = Boolean.Parse(value);
					if (booleanValue){
						((Gtk.RadioButton) valueCtrl).Active = true;
					}
					else {
						((Gtk.RadioButton) rbFalse).Active = true;
					}
				}
			}
	
		}
	
		
		/// <summary>
		/// Contract between executeEditor and the mediators: Execute runs the dialog, Result tells
		/// whether OK was pressed, and Value is read during BeforeDestroy.
		/// </summary>
		protected interface IEditorMediator{
			bool Result{get;}		
			string Value{get;set;}
			void Execute();
			event BeforeDestroyHandler BeforeDestroy;
		}
	
	}
}
