/*
 * A Gtk label that sets its text as plain text, so underscores show literally.
 */
using System;
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class EscapedMnuemonicLabel : Gtk.Label
	{
		public EscapedMnuemonicLabel (String text) : base ()
		{
			Text = text;
		}
	}
}
