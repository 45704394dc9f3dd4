using System;
using System.Diagnostics;
using System.IO;
using Gtk;

namespace com.garmevan.console.guiutil
{
    /* Can be used for "File/Folder properties.
     *
     * The class is generic enough to be reused in the future
     */

    public abstract class PropertiesDialog : BaseDialog
    {
        protected Button cancelBtn;
        private bool didSetupEvents;
        protected Button helpBtn;
        protected bool infoChanged;
        private readonly HBox _mainHBox;
        private bool _helpVisible;
        protected Notebook notebook;
        protected Button okBtn;
        protected int prevSelectedIndx;

        // --- Constructor --------

        protected PropertiesDialog(string title, Window parent) : base(title, parent)
        {
            // Move the action area into another Hbox, combined
            // with a "help button (as in old QBConsole)
            Widget wActionArea = ActionArea.Parent;

            // According to the Docs, we need to remove it once it's been packed.
            Remove(wActionArea);

            // The original action area is re-parented into this HBox so the dialog keeps a single
            // top-level child.
            _mainHBox = new HBox();
            _mainHBox.PackStart(wActionArea, true, true, 0);
            Add(_mainHBox);

            TransientFor = parent;
            notebook = new Notebook {BorderWidth = 4};

            // CanDefault must be set before the button is made Default, or Enter would not trigger
            // OK.
            okBtn = new Button(Stock.Ok) {CanDefault = true};
            cancelBtn = new Button(Stock.Cancel);
            helpBtn = new Button("Help");

            ActionArea.PackStart(helpBtn);
            ActionArea.PackEnd(okBtn);
            ActionArea.PackEnd(cancelBtn);

            DefaultResponse = ResponseType.Ok;
            Default = okBtn;
        }

        public bool InfoChanged
        {
            get { return infoChanged; }
        }

        protected static string _(string key)
        {
            return ResMan.GetString(key);
        }

        // --- Methods ----------------------

        public int Run()
        {
            // Handlers are wired only once, so running the same dialog again does not fire each
            // click twice.
            if (!didSetupEvents)
            {
                okBtn.Clicked += OnOkButtonClicked;
                cancelBtn.Clicked += OnCancelButtonClicked;
                helpBtn.Clicked += OnHelpButtonClicked;
                didSetupEvents = true;
            }
            // Each run starts with InfoChanged cleared, whatever the previous run left behind.
            Reset();

            int responseId = base.Run();
            
            // Layout is not saved while help is flagged visible, so the stored size and position
            // stay untouched.
            if (!_helpVisible)
            {
                com.garmevan.console.common.AppSettings.SaveLayout(this); // Save the position and size, and other things, if so...
            }
            return responseId;
        }

        public void SwitchTab(int index)
        {
            notebook.CurrentPage = index;
        }

        public void Reset()
        {
            infoChanged = false;
        }


        /* Checks the given page and makes sure the user
            has provided all the values. If not code will shift focus to that page
         */

        protected bool ComponentValidated(int indx)
        {
            // Every notebook page must be a PropertiesPage; any other page type fails this cast.
            var page = (PropertiesPage) notebook.GetNthPage(indx);
            if (!page.ValidatePageProperties())
            {
                // On failure the notebook is sent back to the invalid page so the user sees the
                // error in place.
                notebook.CurrentPage = indx;
                return false;
            }
            return true;
        }

        private string GetLocalHelpFile()
        {
            // help files are in the "help" folder along with the exe.
            string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help");
            // The help page name comes from ToString(), so it is the type name unless a subclass
            // overrides ToString.
            file = System.IO.Path.Combine(file, ToString() + ".html");
            return file;
        }

        private string GetUriHelpFile()
        {
            // help files are in the "help" folder along with the exe.
            string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help");
            file = System.IO.Path.Combine(file, ToString() + ".html");
            // Builds a file URI for the same help file that GetLocalHelpFile returns as a plain
            // path.
            var uriBuilder = new UriBuilder(new Uri(file));
            return uriBuilder.ToString();
        }


        // --- Events ----------------------

        private void OnSwitchPage(object o, SwitchPageArgs args)
        {
            // By this point the notebook has already switched; validation runs on the page being
            // left.
            int newIndx = notebook.CurrentPage;
            if (newIndx != prevSelectedIndx)
            {
                //Check if previover validates properly
                if (ComponentValidated(prevSelectedIndx))
                {
                    // The tracked index advances only when the old page validates, so an invalid
                    // page stays tracked until it passes.
                    prevSelectedIndx = newIndx;
                }
            }
        }

        /// <summary>
        /// Subclasses call this after adding their pages; it wires page switching, restores layout
        /// and then calls Completed.
        /// </summary>
        protected void Setup()
        {
            prevSelectedIndx =
                notebook.CurrentPage >= 0 ? notebook.CurrentPage : 0;
                // better default it to zero, then to set "-1" like we did before

            VBox.PackStart(notebook);
            VBox.Show();

            notebook.SwitchPage += OnSwitchPage;

            if (!com.garmevan.console.common.AppSettings.RestoreLayout(this)) // Restore the position and size, whatever else, if the user's settings exist...
            {
                SetDefaultSize(350, 350);
            }
            ShowAll();
            Completed();
        }

        protected virtual void OnOkButtonClicked(object sender, EventArgs e)
        {
            // Only the current page is validated here; other pages were checked when the user left
            // them.
            if (!ComponentValidated(prevSelectedIndx))
            {
                return;
            }

            // A false result from SaveProperties keeps the dialog open without a response.
            if (!SaveProperties())
            {
                return;
            }

            Respond(ResponseType.Ok);
        }

        /// <summary>
        /// General method to be called after all components are setup OK.
        /// This method is called after the adding is complete (as a particular
        /// derived class sees fit). Setup() is called first and then this is called.
        /// Derived classes may override this method
        /// </summary>
        protected virtual void Completed()
        {
        }

        ///<summary>
        ///Virtual OnCancelButtonClicked class. Override it if you need to over-ride the click-Cancel event behavior</summary>
        protected virtual void OnCancelButtonClicked(object sender, EventArgs e)
        {
            Respond(ResponseType.Cancel);
        }

        ///<summary>
        ///Virtual OnHelpButtonClicked class. Override it if you need to over-ride the click-Help event behavior</summary>
        protected virtual void OnHelpButtonClicked(object sender, EventArgs e)
        {
            try
            {
                string helpUriStr = GetLocalHelpFile();
                // Opens the help file with the shell's default handler; errors such as a missing
                // file are shown to the user.
                common.Utils.ShellOpen(helpUriStr);
            }
            catch (Exception ex)
            {
                DialogUtils.ShowErrorDialog(this, ex.Message);
            }
        }

        // -- Abstract baby --
        /// <summary>
        /// Save the properties, abstract method<br/>
        /// gets called after successful ValidateProperties()
        /// </summary>
        /// <returns>true if save was a success</returns>
        public abstract bool SaveProperties();
    }
}
