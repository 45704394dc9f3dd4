/*
 * A properties page where the user ticks which views appear in the navigation pane. The
 * constructor places a caption label above a SelectionView built from the keys of allViews.
 * OnGetDisplayName turns each key into the text shown for it. GetViews and SetViews read and
 * replace the selected keys through that same view.
 */
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;

namespace com.garmevan.console.useraccessview;

public class AllowedViewsPage : PropertiesPage
{
    private readonly SortedList<string, string> allViews;
    private readonly SelectionView selectionView;

    public AllowedViewsPage(SortedList<string, string> allViews, List<string> selectedViews)
        : this(allViews, selectedViews, false, 5)
    {
    }

    public AllowedViewsPage(SortedList<string, string> allViews, List<string> selectedViews, bool homogeneous,
        int spacing)
        : base(homogeneous, spacing)
    {
        Label lbl = new("Buttons visible in Navigation Pane:")
        {
            Xalign = 0f,
            Yalign = 1f
        };
        this.PackStart(lbl, false, false, 0);
        this.allViews = allViews;

        this.selectionView = new SelectionView(allViews.Keys, selectedViews, null, this.OnGetDisplayName, null, null);
        this.PackStart(this.selectionView);
    }

    public List<string> GetViews()
    {
        return this.selectionView.SelectedNames;
    }

    public void SetViews(List<string> views)
    {
        this.selectionView.SelectedNames = views;
    }

    private string OnGetDisplayName(string fullName)
    {
        // The SortedList indexer throws KeyNotFoundException for a missing key, so every name
        // passed in must be a key of allViews; the selection view is built from exactly those
        // keys.
        return this.allViews[fullName];
    }

    public override void ValidateProperties()
    {
    }
}
