/*
 * Modal dialog base that reports each run as an Application Insights page view named after the
 * dialog title, keeps the parent window disabled while running and, unless turned off, polls the
 * parent's top-level window for plugin updates. Run disables the transient parent and only Destroy
 * enables and presents it again, so every Run must be followed by Destroy or the parent stays
 * disabled.
 */
using Gtk;
using Microsoft.ApplicationInsights.DataContracts;
using System.Collections.Generic;
using System.Diagnostics;
using com.garmevan.console.common;
using com.garmevan.console.common.Telemetry;

namespace com.garmevan.console.guiutil
{
    public class BaseDialog : Dialog
    {
        protected bool updatePlugins = true;

        public BaseDialog(string title, Gtk.Window parent) : base(title, parent, DialogFlags.Modal | DialogFlags.DestroyWithParent)
        {
            base.TransientFor = parent;
        }

        public BaseDialog(string title, Gtk.Window parent, params object[] buttonData) : base(title, parent, DialogFlags.Modal | DialogFlags.DestroyWithParent, buttonData)
        {
            base.TransientFor = parent;
        }

        public bool UpdatePlugins
        {
            get { return updatePlugins; }
            set { updatePlugins = value; }
        }

        public new int Run()
        {
            var pageViewTelemetry = new PageViewTelemetry(base.Title);
            try
            {
                // Parent is the widget parent, not TransientFor; when set it is recorded by its
                // ToString text.
                if (base.Parent != null)
                {
                    pageViewTelemetry.Properties.Add(new KeyValuePair<string, string>("ParentWindow", base.Parent.ToString()));
                }

                pageViewTelemetry.Properties.Add(new KeyValuePair<string, string>("DialogType", GetType().Name));

                // Subclasses add entries here; they must avoid the keys ParentWindow, DialogType
                // and Response, since Add with an existing key throws.
                AddTelemetryProperties(pageViewTelemetry.Properties);
                var stopwatch = Stopwatch.StartNew();

                if (base.TransientFor != null)
                {
                    Utils.EnableWindow(base.TransientFor, false);
                }

                if (updatePlugins)
                {
                    // Polls every 500 ms while open; the timer stops once OnTimeout returns false.
                    // It holds the GDK lock, as GTK calls and nested event loops in OnTimeout need.
                    Gdk.Threads.AddTimeout(0, 500u, OnTimeout);
                }
                int result = base.Run();
                pageViewTelemetry.Properties.Add(new KeyValuePair<string, string>("Response", ((ResponseType)result).ToString()));
                pageViewTelemetry.Metrics.Add("OpenDuration", stopwatch.Elapsed.TotalSeconds);
                // Clearing the flag makes the next timer tick return false, which removes the
                // timer.
                updatePlugins = false;

                return result;
            }
            finally
            {
                // The page view is sent even when Run throws, then without Response and
                // OpenDuration.
                TelemetryHelper.Client.TrackPageView(pageViewTelemetry);
            }
        }

        protected virtual void AddTelemetryProperties(IDictionary<string, string> properties)
        {
        }

        public override void Destroy()
        {
            if (base.TransientFor != null)
            {
                Utils.EnableWindow(base.TransientFor, true);
                base.TransientFor.Present();
            }
            updatePlugins = false;
            base.Destroy();
        }

        protected virtual bool OnTimeout()
        {
            // Only a top-level window implementing IPlugins is asked to update; otherwise the tick
            // does nothing but keep or end the timer.
            if (updatePlugins && base.TransientFor != null)
            {
                var iplugins = base.TransientFor.Toplevel as IPlugins;
                if (iplugins != null)
                {
                    iplugins.UpdatePlugins();
                }
            }
            return updatePlugins;
        }
    }
}
