/*
 * Check button that keeps an index and an IP string. When toggled is true, Click runs after the
 * handler is attached, so the handler fires once at creation.
 */
using System;
using Gtk;

namespace com.garmevan.console.storageview
{
    class IpCheckButton : CheckButton
    {
        public IpCheckButton()
            : base()
        {
        }

        public IpCheckButton(uint index, string ip, bool toggled, EventHandler toggledHandler)
            : this()
        {
            Index = index;
            Ip = ip;
            Toggled += toggledHandler;
            if (toggled)
            {
                Click();
            }
        }

        public uint Index { get; private set; }
        public string Ip { get; private set; }
    }
}
