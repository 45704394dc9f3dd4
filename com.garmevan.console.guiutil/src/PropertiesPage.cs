using Gtk;

namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// Base for one notebook tab in a PropertiesDialog; a subclass reports invalid input by
    /// throwing PropertyException from ValidateProperties.
    /// </summary>
    public abstract class PropertiesPage : VBox
    {
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected PropertiesPage() : this(false, 5)
        {
        }

        protected PropertiesPage(bool homogeneous, int spacing) : base(homogeneous, spacing)
        {
            BorderWidth = 5;
        }

        protected static string _(string key)
        {
            return ResMan.GetString(key);
        }

        /* PopulatePopupHandler is used to over-ride the default
         * Popup menu in TextViews. This method is used in most of
         * our pages. This is done via anonymous callback lambdas
         * in respectives methods (like FormatToolPage)
         * 
         * Last three GTK.MenuItems are always fluffs (like "Input Methods",etc..)
         */

        protected static void PopulatePopupHandler(object o, PopulatePopupArgs args)
        {
            // Strips the last three entries of the text view's context menu; a menu with fewer
            // than three items throws.
            args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
            args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
            args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
        }

        public bool ValidatePageProperties()
        {
            try
            {
                ValidateProperties();
            }
            catch (PropertyException e)
            {
                DialogUtils.ShowErrorDialog(Toplevel as Window, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Virtual method, derived classes may overide it if they need to validate their propeties
        /// by throwing a PropertyException. By default does nothing
        /// </summary>
        public virtual void ValidateProperties()
        {
        }
    }
}
