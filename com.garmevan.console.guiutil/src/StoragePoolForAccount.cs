/*
 * Provides a panel for limiting an account collection to chosen storage pools. A radio pair picks
 * all pools or a custom subset, and a checkbox list shows each pool. Setting Pools rebuilds the
 * list and SelectedPools, checking every row while "All" is active. Toggling a row first raises
 * BeforeSelectedPoolsChanged so a subscriber can cancel, then updates the pool's IsSelected and
 * SelectedPools and raises SelectedPoolsChanged with the pool names. Switching radios enables or
 * disables the list, refills SelectedPools and raises AutomaticSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.garmevan.REST.Structs;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class StoragePoolForAccount : VBox
    {
        public EventHandler<BeforeSelectedPoolsChangedEventArgs> BeforeSelectedPoolsChanged;
        /// <summary>
        /// The list is readonly but its contents are cleared and refilled in place, so callers
        /// holding it see the changes.
        /// </summary>
        public readonly List<StoragePool> SelectedPools = new List<StoragePool>();
        public EventHandler<string[]> SelectedPoolsChanged;

        public EventHandler<bool> AutomaticSelectionChanged;

        private TreeView _tree;
        private RadioButton automaticSelectionRadioButton;
        private RadioButton customSelectionRadioButton;
        private ScrolledWindow scrolledWindow;

        private IEnumerable<StoragePool> pools;

        /// <summary>
        /// Column 0 is the check state, column 1 the displayed name and column 2 the StoragePool
        /// itself.
        /// </summary>
        private readonly ListStore store = new ListStore(typeof(bool), typeof(string), typeof(StoragePool));

        public StoragePoolForAccount()
        {
            CreateUIWidgets();

            ShowAll();
        }

        /// <summary>
        /// cancel returns whatever a subscriber left in args.Cancel.
        /// </summary>
        private void OnBeforeSelectedPoolsChanged(StoragePool storagePool, bool newValue, out bool cancel)
        {
            var args = new BeforeSelectedPoolsChangedEventArgs
            {
                StoragePool = storagePool,
                NewValue = newValue
            };

            BeforeSelectedPoolsChanged?.Invoke(this, args);

            cancel = args.Cancel;
        }

        private void OnSelectedPoolsChanged()
        {
            SelectedPoolsChanged?.Invoke(this, SelectedPools.Select(p => p.Name).ToArray());
        }

        private void OnAutomaticSelectionChanged()
        {
            AutomaticSelectionChanged?.Invoke(this, automaticSelectionRadioButton.Active);
        }

        public bool CustomSelection
        {
            get => customSelectionRadioButton.Active;
            set => customSelectionRadioButton.Active = value;
        }

        public IEnumerable<StoragePool> Pools
        {
            get => pools;
            set
            {
                pools = value;
                LoadPools();
            }
        }

        private void CreateUIWidgets()
        {
            var label = new Label("Limit accounts in this collection to these Storage Pools:");
            label.SetAlignment(0, 0);

            PackStart(label, false, true, 0);

            scrolledWindow = new ScrolledWindow();

            var vbox = new VBox();
            // As the first button of its group, this one starts active, which is why the list
            // starts insensitive below.
            automaticSelectionRadioButton = new RadioButton("All available Storage Pools");
            automaticSelectionRadioButton.Toggled += ToggleAutomaticSelection;

            customSelectionRadioButton = new RadioButton(automaticSelectionRadioButton, "Only these Storage Pools:");
            customSelectionRadioButton.Toggled += ToggleCustomSelection;

            vbox.PackStart(automaticSelectionRadioButton, false, true, 0);
            vbox.PackStart(customSelectionRadioButton, false, true, 0);

            PackStart(vbox, false, true, 5);

            CellRendererToggle toggle = new CellRendererToggle();
            toggle.Toggled += PoolSelected;

            _tree = new TreeView(store);
            // Binds the toggle's "active" to column 0 and the text to column 1.
            _tree.AppendColumn(new TreeViewColumn(null, toggle, "active", 0));
            _tree.AppendColumn(new TreeViewColumn(null, new CellRendererText(), "text", 1));
            _tree.HeadersVisible = false;
            _tree.HeightRequest = 210;

            scrolledWindow.BorderWidth = 2;
            scrolledWindow.ShadowType = ShadowType.EtchedIn;
            scrolledWindow.Add(_tree);
            scrolledWindow.Sensitive = false;

            PackStart(scrolledWindow, true, true, 0);

        }

        /// <summary>
        /// Toggled fires on both radios when the choice switches. Each handler sets the list's
        /// sensitivity and then returns early unless its own button became active.
        /// </summary>
        private void ToggleCustomSelection(object sender, EventArgs e)
        {
            var button = sender as RadioButton;
            if (button == null)
                return;

            scrolledWindow.Sensitive = button.Active;

            if (!button.Active)
                return;

            // Rebuilds the checks and SelectedPools from each pool's IsSelected, restoring the
            // custom subset that automatic mode overwrote in column 0.
            SelectedPools.Clear();

            if (store.GetIterFirst(out var iter))
            {
                do
                {
                    if (!(store.GetValue(iter, 2) is StoragePool storagePool))
                        continue;

                    store.SetValue(iter, 0, storagePool.IsSelected);
                    if (storagePool.IsSelected)
                        SelectedPools.Add(storagePool);
                } while (store.IterNext(ref iter));
            }

            OnAutomaticSelectionChanged();

        }

        private void ToggleAutomaticSelection(object sender, EventArgs e)
        {
            var button = sender as RadioButton;
            if (button == null)
                return;

            scrolledWindow.Sensitive = !button.Active;

            if (!button.Active)
                return;

            SelectedPools.Clear();

            if (Pools != null)
            {
                // Selects every pool and checks every row without touching IsSelected, so
                // switching back to custom restores the earlier subset.
                SelectedPools.InsertRange(0, Pools);

                if (store.GetIterFirst(out var iter))
                {
                    do
                    {
                        store.SetValue(iter, 0, true);
                    } while (store.IterNext(ref iter));

                }
            }

            _tree.Selection?.UnselectAll();

            OnAutomaticSelectionChanged();

        }

        private void PoolSelected(object sender, ToggledArgs e)
        {
            // Converts the toggled row's string path into an iterator.
            if (store.GetIter(out var iter, new TreePath(e.Path)))
            {
                var value = (bool) store.GetValue(iter, 0);
                var storagePool = (StoragePool) store.GetValue(iter, 2);
                // Passes the flipped state as the proposed new value.
                OnBeforeSelectedPoolsChanged(storagePool, !value, out var cancel);
                // Setting cancel prevents the toggle from being checked. We 
                // need to toggle it ourselves for that to happen
                if (cancel)
                {
                    return;
                }

                // IsSelected is updated alongside the check so that ToggleCustomSelection can
                // rebuild the subset later.
                store.SetValue(iter, 0, !value);
                if (value)
                {
                    storagePool.IsSelected = false;
                    SelectedPools.Remove(storagePool);
                }
                else
                {
                    storagePool.IsSelected = true;
                    SelectedPools.Add(storagePool);
                }
                OnSelectedPoolsChanged();

            }
        }

        /// <summary>
        /// Pools must not be null here, since the foreach reads it. A row is checked and selected
        /// if the pool is marked selected or automatic mode is on.
        /// </summary>
        private void LoadPools()
        {
            store.Clear();
            SelectedPools.Clear();
            foreach (var storagePool in pools)
            {
                store.AppendValues(storagePool.IsSelected || automaticSelectionRadioButton.Active, storagePool.Name, storagePool);
                if (storagePool.IsSelected || automaticSelectionRadioButton.Active)
                    SelectedPools.Add(storagePool);
            }

            OnSelectedPoolsChanged();
        }

        /// <summary>
        /// Detaches the two radio Toggled handlers.
        /// </summary>
        public override void Dispose()
        {
            automaticSelectionRadioButton.Toggled -= ToggleAutomaticSelection;
            customSelectionRadioButton.Toggled -= ToggleCustomSelection;
        }
    }
}
