/*
 * Builds a multi-page modal wizard dialog on Gtk. Wizard keeps WizardPage instances in order with
 * an index cursor. RunDialog shows the page at the cursor and runs the dialog, and the Back, Next
 * and Finish buttons move the cursor, skipping pages whose ShouldBeShown returns false. Every
 * added page receives the wizard's single settings Hashtable, so pages share data through it.
 * Pages report validity through ValidatePage and SetActionAreaState, which decide which buttons
 * are enabled and visible, while WizardHeaderPanel shows the step number and text; WrapLabel is a
 * label that wraps to the width its container gives it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using CookComputing.XmlRpc;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using Action = System.Action;

namespace com.garmevan.console.guiutil {
	public class Wizard : SaveLayoutDialog {

        /// <summary>
        /// With allowBack false, Back does nothing while the cursor is on index 1; with ShowHeader
        /// false, headerPanel stays null and every header update is skipped.
        /// </summary>
        public Wizard(string title, Gtk.Window parent, bool ShowHeader = true, bool allowBack = true) : base(title, parent, DialogFlags.Modal)
        {
            _allowBack = allowBack;
            _showHeader = ShowHeader;

            pages = new ArrayList();
			settings = new Hashtable();
			
			VBox wizardPanel = new VBox( false, 0 );

            if (_showHeader)
            {
                headerPanel = new WizardHeaderPanel(true) { BorderWidth = 3 };
                wizardPanel.PackStart(headerPanel, false, false, 0);
            }

            var alignment = new Alignment(0, 0, 1, 1) { BorderWidth = 3 };
            wizardPagePanel = alignment;

			wizardPanel.PackStart( wizardPagePanel, true, true, 0 );
			
			// Buttons

			backBtn = new Button(new Label("Back"));
			backBtn.Clicked += OnBackBtnPressed;
			
			nextBtn = new Button(new Label("Next"));
			nextBtn.Clicked += OnNextBtnPressed;
			
			finishBtn = new Button(new Label("Finish"));
			finishBtn.Clicked += OnFinishBtnPressed;
			
			cancelBtn = new Button(new Label("Cancel"));
			cancelBtn.Clicked += OnCancelBtnPressed;

			helpBtn = new Button(new Label("Help"));
			helpBtn.Clicked += OnHelpBtnPressed;

			ActionArea.Add(backBtn);
			ActionArea.Add(nextBtn);
			ActionArea.Add(finishBtn);
			ActionArea.Add(cancelBtn);
			ActionArea.Add(helpBtn);

            // Keyhandling

            KeyReleaseEvent += OnKeyReleased;
			KeyPressEvent += OnKeyPressed;
			
			VBox.PackStart (wizardPanel);
			VBox.ShowAll();

            // The default centering and 480x360 size apply only when no saved layout exists for
            // this dialog.
            if (!AppSettings.IsLayoutStored(this))
            {
                WindowPosition = Gtk.WindowPosition.Center;
                SetDefaultSize(480, 360);
            }
        }

        /// <summary>
        /// Refreshes the buttons from the current page's ValidatePage each time the dialog is
        /// shown.
        /// </summary>
        protected override void OnShown()
        {
            // Get state from page
            if(_currentPage!=null)
                SetActionAreaState(_currentPage.ValidatePage());

            base.OnShown();
        }

        public Hashtable WizardSettings
		{
			get
			{
				return settings;
			}
		}
        public delegate void FinishEventHandler();

        public event FinishEventHandler FinishEvent;

        public delegate void ValidateGroupHandler();
        public event ValidateGroupHandler ValidateGroup;

        /// <summary>
        /// Pages are appended in call order, and the cursor indexes this order; a null page is
        /// ignored. Each page gets the shared settings table here, not in its constructor.
        /// </summary>
        public void AddWizardPage( WizardPage page )
		{
			if( page == null ) {
				return;
			}
			
			page.WizardSettings = WizardSettings;
			
			pages.Add( page );
		}
		
		public void RemoveWizardPage( WizardPage page )
		{
			if( page == null ) {
				return;
			}
			
			pages.Remove( page );
		}
		
		/// <summary>
		/// An out-of-range index is ignored; the new cursor takes effect when RunDialog next calls
		/// ShowPage.
		/// </summary>
		public void StartAtPage( int pageToStart )
		{
			if( pageToStart >= pages.Count ) {
				return;
			}
			
			cursor = pageToStart;
		}
        
        /// <summary>
        /// InitializeComponent runs once per page, guarded by Initialized, while UpdateComponent
        /// runs on every visit. The old page widget is removed before the new one is added, because
        /// the alignment holds only one child.
        /// </summary>
        private void ShowPage( int pageNum )
        {
	        if( pageNum >= pages.Count) {
		        return;
	        }
	        
	        _currentPage = ( WizardPage )pages[pageNum];
	        if(_currentPage!=null) {
		        if(!_currentPage.Initialized) {
			        _currentPage.InitializeComponent();
			        _currentPage.Initialized = true;
		        }
		        
		        _currentPage.UpdateComponent();
		        
		        if(wizardPagePanel.Child!=null) {
			        wizardPagePanel.Remove(wizardPagePanel.Child);
		        }
		        wizardPagePanel.Add(_currentPage);

		        if(headerPanel!=null) {
			        // The step number comes from the page index, so if index 1 is skipped, index 2
			        // is still shown as Step 3.
			        headerPanel.SetCurrentStep(pageNum, _currentPage.StepName, _currentPage.StepDescription);
			        headerPanel.ShowAll();
		        }
		        wizardPagePanel.ShowAll();

		        SetActionAreaState(_currentPage.ValidatePage());
	        }
        }

        protected void ShowNextPage()
		{
			// The current page can veto leaving by setting Cancel in DoBeforeNext; the cursor then
			// stays where it is.
			CancelEventArgs a = new CancelEventArgs();
			if(_currentPage!=null)
				_currentPage.DoBeforeNext (a);
			
			if(a.Cancel)
				return;

			// Steps past pages whose ShouldBeShown returns false: with 5 pages, the cursor on 1
			// and page 2 hidden, the cursor moves to 2, then 3, and page 3 is shown.
			while ( cursor < pages.Count-1 ) {

				if ( cursor == 3 ) { // this should be about the Query/Group page, inefficient way to do it
					try {
						// ValidateGroup handlers block the move by throwing: an
						// XmlRpcFaultException shows a fixed group-name message, any other
						// exception shows its Message, and the method returns.
						if(ValidateGroup!=null)
							ValidateGroup ();
					} catch(XmlRpcFaultException) {
						DialogUtils.ShowErrorDialog( this, "Group Name is not valid" );
						return;
					} catch(Exception ex) {
						DialogUtils.ShowErrorDialog(this, ex.Message);
						return;
					}
				}

				WizardPage page = ( WizardPage )pages[++cursor];
				if ( page != null && page.ShouldBeShown() ) {
					ShowPage( cursor );
					break;
				}
			}
		}
		
		protected void ShowPreviousPage()
		{
			if (!_allowBack && cursor == 1)
				return;

			CancelEventArgs a = new CancelEventArgs ();
			if(_currentPage!=null)
				_currentPage.DoBeforeBack (a);

			if(a.Cancel)
				return;

			// Walks back over pages whose ShouldBeShown returns false until it reaches one to show
			// or index 0.
			while ( cursor > 0 ) {
				WizardPage page = ( WizardPage )pages[--cursor];
				if ( page != null && page.ShouldBeShown() ) {
					ShowPage( cursor );
					break;
				}
			}
		}

		// This is be called from the pages
		protected internal virtual void SetActionAreaState(bool pageIsValid)
		{
			// Set all of the buttons to a valid state
			backBtn.Sensitive = true;
			// Next and Finish follow the page's validity, while Back, Cancel and Help stay
			// enabled.
			nextBtn.Sensitive = pageIsValid;
			finishBtn.Sensitive = pageIsValid;
			cancelBtn.Sensitive = true;
			helpBtn.Sensitive = true;

			// Disable all of the buttons that shouldn't be used
			backBtn.Visible = true;
			nextBtn.Visible = true;
			finishBtn.Visible = true;

			// With 4 pages, cursor 0 hides Back and Finish, cursor 2 shows Back and Next, and
			// cursor 3 hides Next and shows Finish. A one-page wizard takes the last-page branch
			// and shows only Finish.
			if(cursor==0)
				backBtn.Visible = false;

			if( cursor == pages.Count - 1 ) {
				nextBtn.Visible = false;
				finishBtn.Visible = true;
				
			} else if( pages.Count > 1 ) {
				finishBtn.Visible = false;
			}

			// Help visibility is reapplied from ShowHelpButton here, overriding the ShowAll in the
			// constructor.
			helpBtn.Visible = ShowHelpButton;
		}

		/// <summary>
		/// Returns the Gtk response code: Ok from Finish, Cancel from the Cancel button or Escape,
		/// or whatever other response closes the dialog.
		/// </summary>
		public int RunDialog()
		{
			ShowPage( cursor );
			int returnValue=Run();
			return returnValue;
		}
		
		private void OnBackBtnPressed(object o, EventArgs e)
		{
			ShowPreviousPage();
		}
		
		private void OnNextBtnPressed( object o, EventArgs e )
		{
			ShowNextPage();
		}
		
		private void OnCancelBtnPressed( object o, EventArgs e )
		{
			Respond(ResponseType.Cancel);
		}
		
		/// <summary>
		/// Finish runs the page's DoBeforeNext veto first, then the FinishEvent handlers, and only
		/// then responds Ok.
		/// </summary>
		private void OnFinishBtnPressed( object o, EventArgs e )
		{
			CancelEventArgs a = new CancelEventArgs();
			if(_currentPage!=null)
				_currentPage.DoBeforeNext (a);
			if(a.Cancel)
				return;
			
			if (FinishEvent != null)
				FinishEvent();
			
			Respond(ResponseType.Ok);
		}

		private void OnHelpBtnPressed(object o, EventArgs e)
		{
			if(_currentPage!=null) {
				_currentPage.DoHelpPressed();
			}
		}
		
		private void OnKeyReleased(object o, KeyReleaseEventArgs args)
		{
			// RetVal starts true, so keys not listed below are reported as handled; each listed
			// key resets it to false.
			args.RetVal = true;
			
			switch (args.Event.Key) {
				
				case Gdk.Key.Control_L:
				case Gdk.Key.Control_R:

					// Ctrl and Alt are tracked in flags set on press and cleared on release,
					// because the arrow shortcuts below check only these flags.
					controlKeyPressed = false;
					args.RetVal = false;
					break;
				
				case Gdk.Key.Alt_L:
				case Gdk.Key.Alt_R:

					altKeyPressed = false;
					args.RetVal = false;
					break;
				
				case Gdk.Key.Escape:

					cancelBtn.Click();
					args.RetVal = false;
					break;
				
				// Return activates Next when it is usable, otherwise Finish; Click runs the same
				// handlers as a mouse click, page vetoes included.
				case Gdk.Key.Return:
					
					if (nextBtn.Sensitive && nextBtn.Visible) {
						nextBtn.Click();
					} else if (finishBtn.Sensitive && finishBtn.Visible) {
						finishBtn.Click();
					}
					
					args.RetVal = false;
					break;
				
				// Ctrl+Alt+Left goes back, and both modifiers must be held.
				case Gdk.Key.Left:
					
					if (controlKeyPressed && altKeyPressed && backBtn.Sensitive && backBtn.Visible) {
						backBtn.Click();
					}
					args.RetVal = false;
					break;
				
				case Gdk.Key.Right:
					
					if (controlKeyPressed && altKeyPressed) {
						
						if (nextBtn.Sensitive && nextBtn.Visible) {
							nextBtn.Click();
						} else if (finishBtn.Sensitive && finishBtn.Visible) {
							finishBtn.Click();
						}
					}
					
					args.RetVal = false;
					break;
			}
		}
		
		private void OnKeyPressed(object o, KeyPressEventArgs args)
		{
			args.RetVal = true;
			
			switch (args.Event.Key) {
				case Gdk.Key.Control_L:
				case Gdk.Key.Control_R:
					controlKeyPressed = true;
					args.RetVal = false;
					break;
				
				case Gdk.Key.Alt_L:
				case Gdk.Key.Alt_R:
					altKeyPressed = true;
					args.RetVal = false;
					break;
			}
		}

        public bool ShowHelpButton
        {
	        get
	        {
		        return _showHelpButton;
	        }
	        set
	        {
		        // The button is touched only when the value actually changes.
		        if (_showHelpButton != value)
		        {
			        _showHelpButton = value;
			        if (helpBtn != null)
				        helpBtn.Visible = _showHelpButton;
		        }
	        }
        }

        #region Private memebers

		
		protected internal readonly Button backBtn;
		protected internal readonly Button cancelBtn;
		private bool controlKeyPressed;
		/// <summary>
		/// Index into pages of the page on screen; starts at 0 unless StartAtPage changes it.
		/// </summary>
		private int cursor;
		protected internal readonly Button finishBtn;
		protected internal readonly Button helpBtn;
		protected internal readonly Button nextBtn;
		private readonly ArrayList pages;
		/// <summary>
		/// Given to every page by AddWizardPage, so values stored by one step can be read by later
		/// steps.
		/// </summary>
		private readonly Hashtable settings;
		private readonly Alignment wizardPagePanel;
		private bool altKeyPressed;
        private bool _showHeader = true;
        private bool _showHelpButton;
        private WizardHeaderPanel headerPanel;
        private WizardPage _currentPage;
        private bool _allowBack;

        #endregion
    }

    sealed class WizardHeaderPanel : VBox
    {
        private readonly Label nameLabel;
        private readonly Label descLabel;

        /// <summary>
        /// With ShowHeaderDescription false, descLabel stays null and SetCurrentStep writes only
        /// the name.
        /// </summary>
        public WizardHeaderPanel(bool ShowHeaderDescription) : base(false, 0)
        {
            _showHeaderDescription = ShowHeaderDescription;
            
            Spacing = 0;

            var table = new Table(2, 1, false) { RowSpacing = 10 };

            var topAlign = new Alignment(0, 0, 1, 0.2f) { LeftPadding = 10 };
            nameLabel = new Label() { UseMarkup = true };
            nameLabel.SetAlignment(0, 0);
            topAlign.Add(nameLabel);

            table.Attach(topAlign, 0, 1, 0, 1);

            if (_showHeaderDescription)
            {
                var bottomAlign = new Alignment(0, 0, 1, 0.8f) { LeftPadding = 10 };
                descLabel = new Label();
                descLabel.SetAlignment(0, 0);
                bottomAlign.Add(descLabel);
                table.Attach(bottomAlign, 0, 1, 1, 2);
            }
            
            PackStart(table, true, false, 10);
        }

        public string CurrentStepName
        {
            get { return currentStepName; }
        }

        public string CurrentStepDesc
        {
            get { return currentStepDesc; }
        }

        #region Private Memebers

        private int currentStepNum;
        private string currentStepName;
        private string currentStepDesc;

        private bool _showHeaderDescription = true;

        #endregion
        
        public void SetCurrentStep(int num, string name, string description)
        {
            currentStepNum = num;
            currentStepName = name;

            // num is zero-based, so num 0 with the name Connect renders as a bold "Step 1:
            // Connect"; the name goes into Pango markup as given.
            nameLabel.Markup = "<b>Step " + (currentStepNum + 1) + ": " + currentStepName + "</b>";

            currentStepDesc = description;

            if (descLabel != null)
            {
                descLabel.Text = currentStepDesc;
            }
        }
    }

    /// <summary>
    /// Base for wizard steps: subclasses build their widgets in InitializeComponent, which the
    /// wizard calls once on first display. They may override the hooks below to veto moves, refresh
    /// on each visit, hide themselves or handle Help.
    /// </summary>
    public abstract class WizardPage : VBox
    {
	    public abstract void InitializeComponent();

        protected WizardPage(string step, string stepName, string stepDescription, Wizard wizard) : base(false, 0)
        {
            Step = step;
            StepName = stepName;
            StepDescription = stepDescription;
            this.wizard = wizard;
        }

        public string Step { get; set; }
        public string StepName { get; set; }
        public string StepDescription { get; set; }

        public Hashtable WizardSettings
        {
	        get
	        {
		        return settings;
	        }
	        set
	        {
		        settings = value;
	        }
        }

        /// <summary>
        /// This function determines whether or not the current page is valid. If it is not, the next
        /// and finish buttons should be disabled.
        /// </summary>
        /// <returns>True if current page is valid, false otherwise</returns>
        protected internal virtual bool ValidatePage()
        {
            return true;
        }

        /// <summary>
        /// Passes the page state on to the parent wizard, which enables or disables
        /// the "Next" and "Finish" buttons.
        /// </summary>
        protected internal virtual void SetActionAreaState(bool pageIsValid)
        {
            
            // Lets a page re-evaluate its buttons while the user edits it; this needs the wizard
            // passed to the constructor.
            wizard.SetActionAreaState(pageIsValid);
        }

        public bool Initialized
        {
            get {
	            return initialized;
            }
            set {
	            initialized = value;
            }
        }

        public virtual void UpdateComponent()
        {
        }

        /// <summary>
        /// Called for both Next and Finish; setting args.Cancel keeps the wizard on this page.
        /// </summary>
        public virtual void DoBeforeNext(CancelEventArgs args)
        {
        }

        public virtual void DoBeforeBack(CancelEventArgs args)
        {
        }

        public virtual void DoHelpPressed()
        {
        }

        /// <summary>
        /// Returning false makes Next and Back skip this page; it is asked each time the cursor
        /// passes over it.
        /// </summary>
        public virtual bool ShouldBeShown()
        {
            return true;
        }

        #region Private members

        protected bool initialized;
        protected Hashtable settings;
        protected Wizard wizard;

        #endregion
    }

    /// <summary>
    /// Label that wraps at word boundaries, breaking inside words when needed, to the width it is
    /// allocated; it requests no width of its own.
    /// </summary>
    public class WrapLabel : Label
    {
        public WrapLabel() : this(null) { }

        public WrapLabel(string text) : base(text)
        {
            Layout.Wrap = Pango.WrapMode.WordChar;
            SetAlignment(0, 0);

            if (!String.IsNullOrEmpty(text))
            {
                // Text starting with "<" is treated as Pango markup, anything else as plain text.
                if (text.StartsWith("<"))
                    Markup = text; // markup properties, use this to set the text
                else
                    Text = text;
            }
        }

        new private string Text {
	        get
	        {
		        return base.Text;
	        }
	        set
	        {
		        base.Text = value;
		        // Reapplies the current wrap width so new text is laid out at it; during
		        // construction wrapWidth is still 0, so this does nothing.
		        WrapWidth = wrapWidth;
	        }
        }

        private string Markup {
	        set
	        {
		        base.Markup = value;
		        WrapWidth = wrapWidth;
	        }
        }

        private int WrapWidth {
	        get
	        {
		        return wrapWidth;
	        }
	        set
	        {
		        // Zero means no width is known yet and is ignored.
		        if (value == 0)
			        return;

		        // Pango layout widths are in Pango units: 300 px becomes 300 * 1024 = 307200.
		        Layout.Width = Convert.ToInt32(value * Pango.Scale.PangoScale);

		        // A resize is queued only when the width changes, so the new height is requested
		        // without looping on the same allocation.
		        if (wrapWidth != value)
		        {
			        wrapWidth = value;
			        QueueResize();
		        }
	        }
        }

        /// <summary>
        /// Reports zero width so the parent decides the width, and reports the height of the text
        /// as wrapped at the last applied width; base is not called.
        /// </summary>
        protected override void OnSizeRequested(ref Requisition req)
        {
            int width, height;

            Layout.GetPixelSize(out width, out height);

            req.Width = 0;
            req.Height = height;
        }

        protected override void OnSizeAllocated(Rectangle allocation)
        {
            base.OnSizeAllocated(allocation);
            // Each allocation feeds back into the wrap width, which may queue a resize to correct
            // the height.
            WrapWidth = allocation.Width;
        }

        #region Private Memebers

        private int wrapWidth;

        #endregion
    }
}
