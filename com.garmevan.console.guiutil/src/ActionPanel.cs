/*
 * Vertical panel with a title row holding a label and a hide button, above a content area that
 * stays empty until a local file is loaded into it. Clicking the hide button raises
 * OnIconifyButtonPressed with the button as sender; the panel does not hide itself. The
 * constructor must register the icon before building the title row, because the button's image is
 * looked up by that stock name.
 */
using System;
using System.Drawing;
using System.IO;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using Widget = Gtk.Widget;

namespace com.garmevan.console.guiutil
{
	public class ActionPanel : VBox
	{
		private HBox content;
		private Bin contentView;

		private HBox grip;
		private Button iconifyButton;
		private Label title;
		private Tooltips tooltips;

		public ActionPanel(string name)
		{
			base.Name = name;
			LoadImages();
			BuildGrip();
			BuildContentPanel();
			PackStart(grip, false, false, 0u);
			PackStart(content, true, true, 0u);
		}

		public string Title
		{
			get { return title.Text; }
			set { title.Text = value; }
		}

		public bool ContentVisible
		{
			// contentView is null until LoadUrl runs, so the getter answers false and the setter
			// does nothing before then.
			get { return contentView != null && contentView.Visible; }
			set
			{
				if (contentView != null)
				{
					contentView.Visible = value;
				}
			}
		}

		public bool ContentIsMapped
		{
			get
			{
				if (contentView != null)
				{
					return contentView.IsMapped;
				}
				return false;
			}
		}

		public event EventHandler OnIconifyButtonPressed;

        private static void LoadImages()
        {
            var ourIcons = new[]
            {
                ImageStock.Iconify
            };

            // Icon files are read from the images folder beside the application; a missing file
            // makes File.ReadAllBytes throw and the panel cannot be built.
            var baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            var pathName = System.IO.Path.Combine(baseDirectory, "images");

            var iconFactory = new IconFactory();
            foreach (var iconStock in ourIcons)
            {
                var filename = System.IO.Path.Combine(pathName, iconStock.Filename);
                var photoPixels = new Pixbuf(File.ReadAllBytes(filename));
                var iconSet = new IconSet(photoPixels);    
                
                iconFactory.Add(iconStock.Name, iconSet);
            }
            // AddDefault makes these stock names resolvable by every widget, which the Gtk.Image
            // created in BuildGrip relies on.
            iconFactory.AddDefault();
        }

		private void IconifyButtonPressed(object sender, EventArgs args)
		{
			if (OnIconifyButtonPressed != null)
			{
				OnIconifyButtonPressed(sender, args);
			}
		}

		private void BuildGrip()
		{
			grip = new HBox(false, 2);
			title = new Label();


            var iconifyImage = new Gtk.Image(ImageStock.Iconify.Name, IconSize.Menu);
			iconifyButton = new Button(iconifyImage);
			iconifyButton.Clicked += IconifyButtonPressed;
			iconifyButton.Relief = ReliefStyle.None;
			iconifyImage.Show();
			grip.PackStart(title, true, true, 0u);
			grip.PackEnd(iconifyButton, false, false, 0u);
			tooltips = new Tooltips();
			tooltips.SetTip(iconifyButton, "Hide", "Hide this panel");
		}

        /// <summary>
        /// Shows the page at the address (a local file URI) as plain text in the content area.
        /// </summary>
        public void LoadUrl(string url)
        {
            var view = new TextView { Editable = false, WrapMode = WrapMode.Word };
            // The URL must be absolute so Uri.LocalPath yields a file path; every run of text
            // between angle brackets is removed, so HTML shows as its bare text.
            view.Buffer.Text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(new Uri(url).LocalPath), "<[^>]+>", string.Empty).Trim();
            var scroller = new ScrolledWindow();
            scroller.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            scroller.Add(view);
            // Loading again replaces the earlier view rather than stacking a second one next to
            // it.
            if (contentView != null)
                content.Remove(contentView);
            contentView = scroller;
            content.PackStart(scroller, true, true, 0u);
            content.ShowAll();
        }

        private void BuildContentPanel()
		{
			content = new HBox(false, 0);
            var scrolledWindow = new ScrolledWindow();
            scrolledWindow.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
		}
	}
}
