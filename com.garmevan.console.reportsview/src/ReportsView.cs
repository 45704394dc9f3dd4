/*
 * Builds a plugin view for managing reports, with two side trees. The Standard tree gets its data
 * from the account server through variable refresh and set calls. The Enterprise tree gets
 * templates, categories and scheduled requests from a separate report server over XML-RPC.
 * Clicking, keying or activating a row calls ExpandTreeRow or ExpandRsTreeRow, which fetch once
 * per root node, fill the trees and enterprise lists, and swap which right-hand notebook is
 * visible; workgroup select and deselect events build or clear both trees and share the root
 * iters, the autoloaded flag and the lazily built panels with those paths. start must run before
 * the toolbar, action group and accelerator getters, because it creates the UIManager they read.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;

using Gtk;

using CookComputing.XmlRpc;
using ReportServerInterop;

using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.REST;
using com.garmevan.rpc;
using com.garmevan.console.common.Telemetry;
using System.Security.Cryptography.X509Certificates;

namespace com.garmevan.console.reportsview
{

    public class ReportsView : ViewPlugin
    {
        /// <summary>
        /// Enterprise notebook whose first page is the template list and whose second is the
        /// scheduled request list; it is hidden whenever the standard notebook is shown.
        /// </summary>
        private Notebook rsNb;
        /// <summary>
        /// Enterprise side tree: depth 1 is the Enterprise root holding a ReportsNode, depth 2
        /// holds one ReportCategory per category that has at least one visible template.
        /// </summary>
        private TreeView rsTree;
        /// <summary>
        /// Both stores use the same three columns: stock icon name, display text, and the row
        /// object that handlers read from column 2 and cast according to the row depth.
        /// </summary>
        private TreeStore rsStore;
        /// <summary>
        /// Standard side tree: depth 1 is the Standard root, depth 2 holds one ReportInfo per
        /// report key; no handler acts on deeper rows.
        /// </summary>
        private TreeView stdTree;
        /// <summary>
        /// TreeIter.Zero marks that no Enterprise root exists; the deselect path resets it,
        /// BuildRsTree sets it, and several methods compare against it before touching the root.
        /// </summary>
        private TreeIter rsRootIter = TreeIter.Zero;
        /// <summary>
        /// Stays null until CreateSidePanel runs, which is how OnFrameworkEvent detects a workgroup
        /// event that arrives before the side panel exists.
        /// </summary>
        private TreeStore stdStore;
        /// <summary>
        /// Holds a single page, the content box; ShowStdPanel shows it and hides rsNb, ShowRsPanel
        /// does the reverse, so at most one notebook is visible after either call.
        /// </summary>
        private Notebook stdNb;
        /// <summary>
        /// Remains TreeIter.Zero for users who are not admins, since BuildTree adds the Standard
        /// root only for admins.
        /// </summary>
        private TreeIter stdRootIter = TreeIter.Zero;
        private VBox content;
        /// <summary>
        /// The panel packed into content right now; ShowStdPanel removes it before packing the next
        /// one so the page never holds two panels.
        /// </summary>
        private Widget currentPanel;
        private HBox mainPanel;
        /// <summary>
        /// Created in CreateUIWidgets during start; getToolbar, getActionGroups, getAccelGroup and
        /// every popup lookup read it.
        /// </summary>
        private UIManager uim;
        /// <summary>
        /// Holds Refresh and Configure, which are offered on both trees; its Sensitive flag is
        /// switched by the Enable and Disable methods below.
        /// </summary>
        private ActionGroup commonGroup;
        /// <summary>
        /// Holds only the placeholder action behind the top-level Reports menu.
        /// </summary>
        private ActionGroup mainGroup;
        /// <summary>
        /// Holds the request actions; EnableStdActions hides it and EnableEnterpriseActions shows
        /// it, so the toolbar changes with the tree in use.
        /// </summary>
        private ActionGroup enterpriseGroup;
        private ActionEntry[] commonActions;
        private ActionEntry[] reportActions;
        /// <summary>
        /// Categories that got a tree row in the last Enterprise root load, in the order the server
        /// listed them; the wizards receive this list and DoAddReportRequest searches it by name.
        /// It stays null until the first such load.
        /// </summary>
        private ArrayList reportCategories;
        /// <summary>
        /// Created on the first Standard report row shown and rebound through Info afterward, so
        /// one panel instance serves every report row.
        /// </summary>
        private ReportDisplayPanel reportPanel;
        /// <summary>
        /// One of the keys sent to GetAppSettings in DoShowRsProperties; the dialog code there
        /// reads only the other keys of the reply.
        /// </summary>
        private const string ConnectionString = "ConnectionString";

        /// <summary>
        /// Returned by getMenuXml to be merged into the main menu; ReportsDummyAction only supplies
        /// the menu's label, while Refresh and ShowRVProperties are the real entries.
        /// </summary>
        private const string uiMainMenuXml =
            "\t<menubar name='MainMenu'>   \t<menu name='PluginMenu' action='ReportsDummyAction'>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='ShowRVProperties'/>" +
            "\t    </menu>  </menubar>";

        /// <summary>
        /// Every popup here is looked up by path with uim.GetWidget, for example "/ReportsPopup"
        /// for a right-click on the Standard root, and the toolbar is read by getToolbar; each
        /// action attribute must name an entry defined in CreateUIWidgets.
        /// </summary>
        private const string uiXml =
            "<ui>   <popup name='ReportsPopup'>" +
            "\t\t<menuitem action='ShowRVProperties'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t\t<separator/>" +
            "\t</popup>   <popup name='ReportInfoPopup'>" +
            "\t\t<menuitem action='ShowRVProperties'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t\t<separator/>" +
            "\t</popup>   <popup name='ReportsEntPopup'>" +
            "\t\t<menuitem action='ShowRVProperties'/>" +
            "\t\t<menuitem action='AddReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "   </popup>   <popup name='ReportsCatPopup'>" +
            "\t\t<menuitem action='AddReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "   </popup>   <popup name='ReportTemplatePopup'>" +
            "\t\t<menuitem action='RunNow'/>" +
            "\t\t<menuitem action='AddReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t</popup>   <popup name='ReportListPopup'>" +
            "\t\t<menuitem action='ShowRVProperties'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='RunNow'/>" +
            "\t\t<menuitem action='EmailNow'/>       <menuitem action='DeleteReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t</popup>   <popup name='MultiReportListPopup'>       <menuitem action='DeleteReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<menuitem action='Refresh'/>" +
            "\t</popup>   <toolbar name='Toolbar'>" +
            "\t\t<toolitem action='Refresh'/>" +
            "\t\t<toolitem action='ShowRVProperties'/>       <toolitem action='AddReportRequest'/>       <toolitem action='DeleteReportRequest'/>" +
            "\t\t<separator/>" +
            "\t\t<toolitem action='CustomizeColumns'/>  </toolbar></ui>";

        /// <summary>
        /// Request actions added to enterpriseGroup; their toolbar items show only while
        /// EnableEnterpriseActions has made that group visible.
        /// </summary>
        private ActionEntry[] enterpriseActions;
        /// <summary>
        /// These names of report server settings serve as request keys for GetAppSettings, as keys
        /// into its reply, and as keys of the struct of changed values sent back.
        /// </summary>
        private const string ReportUri = "ReportServerUri";
        private const string DataCollectIntervalMinutes = "DataCollectIntervalMinutes";
        private const string EnforceRetention = "EnforceRetention";
        private const string RetentionDays = "RetentionDays";
        /// <summary>
        /// Created on the first Standard root expand; OnRefresh and SaveSmtpSettings set its Info
        /// without a null check, so they rely on that expand having happened.
        /// </summary>
        private GeneralDisplayPanel generalPanel;
        /// <summary>
        /// Both lists are created together by ResetTemplateAndReportList on the first Enterprise
        /// root load and set to null when the workgroup is deselected, so handlers check them for
        /// null.
        /// </summary>
        private EnterpriseTemplateList entTemplateList;
        private EnterpriseReportList entReportSchedulesList;
        /// <summary>
        /// False after each BuildTree; AutoLoad and OnSideTreeMapped set it after the initial
        /// expansion, so the view expands itself only once per built tree.
        /// </summary>
        bool autoloaded;
        /// <summary>
        /// Refreshed on every WorkgroupSelected event; it decides whether admin-only templates are
        /// listed and whether Configure is enabled on the Enterprise root.
        /// </summary>
        bool isAdminUser = false;

        /// <summary>
        /// Registers for framework events and builds the actions and UIManager; the side and main
        /// panels are built later, on the first call to their getters.
        /// </summary>
        public override void start(PluginContext aContext)
        {
            base.start(aContext);
            aContext.FrameworkListener += new FrameworkEventHandler(OnFrameworkEvent);
            CreateUIWidgets();
            base.HelpUrl = "Reports.html";
        }

        /// <summary>
        /// Built once and cached in the base field; CreateMainPanel ends with AutoLoad, so the
        /// initial expansion happens when the panel is first requested.
        /// </summary>
        public override Container getMainPanel()
        {
            if (m_mainPanel == null)
            {
                m_mainPanel = CreateMainPanel();
            }
            return m_mainPanel;
        }

        /// <summary>
        /// Built once and cached; building it also creates both stores and adds the roots through
        /// BuildTree.
        /// </summary>
        public override Container getSidePanel()
        {
            if (m_sidePanel == null)
            {
                m_sidePanel = CreateSidePanel();
            }
            return m_sidePanel;
        }

        /// <summary>
        /// The toolbar is the 'Toolbar' element from uiXml, fetched once and cached.
        /// </summary>
        public override Toolbar getToolbar()
        {
            if (m_toolbar == null)
            {
                m_toolbar = (Toolbar)uim.GetWidget("/Toolbar");
            }
            return m_toolbar;
        }

        public override string getMenuXml()
        {
            return uiMainMenuXml;
        }

        public override ActionGroup[] getActionGroups()
        {
            return uim.ActionGroups;
        }

        public override AccelGroup getAccelGroup()
        {
            return uim.AccelGroup;
        }

        /// <summary>
        /// Saves the settings of whichever enterprise lists exist; lists dropped by a deselect are
        /// already null and are skipped.
        /// </summary>
        public override void stop()
        {
            if (entTemplateList != null)
            {
                entTemplateList.SaveSettings();
            }
            if (entReportSchedulesList != null)
            {
                entReportSchedulesList.SaveSettings();
            }
        }

        /// <summary>
        /// Only the select and deselect events are handled; any other id is ignored.
        /// </summary>
        private void OnFrameworkEvent(object aSrc, FrameworkEventArgs anArgs)
        {
            if (anArgs.Id == FrameworkEventId.WorkgroupSelected)
            {
                // The admin flag is stored before the early return so it is current once the side
                // panel is built.
                isAdminUser = AccountServerManager.ActiveUserIsAdmin;

                // This is to protect against getting the message before we've been started.
                if (stdStore == null)
                {
                    return;
                }
                // Trees are built and expanded only when the user may use this view; otherwise
                // they stay empty for this workgroup.
                if (AccountServerManager.ActiveUserIsAllowedView(ToString()))
                {
                    BuildTree();
                    // AutoLoad runs right after BuildTree, which has just cleared the autoloaded
                    // flag, so the new roots get expanded.
                    AutoLoad();
                }
            }
            else if (anArgs.Id == FrameworkEventId.WorkgroupDeselected)
            {
                // Clear out the tree.
                if (!stdRootIter.Equals(TreeIter.Zero))
                {
                    stdStore.Clear();
                    stdRootIter = TreeIter.Zero;
                    stdNb.Hide();
                }
                // The enterprise lists are removed from the notebook and dropped so the next
                // workgroup builds new ones under its own rights.
                if (!rsRootIter.Equals(TreeIter.Zero))
                {
                    rsStore.Clear();
                    rsRootIter = TreeIter.Zero;
                    if (entTemplateList != null)
                    {
                        entTemplateList.Clear();
                        rsNb.Remove(entTemplateList);
                        entTemplateList = null;
                    }
                    if (entReportSchedulesList != null)
                    {
                        entReportSchedulesList.Clear();
                        rsNb.Remove(entReportSchedulesList);
                        entReportSchedulesList = null;
                    }
                    rsNb.Hide();
                }
                // Actions are disabled after the trees are cleared so no toolbar or menu action
                // runs against rows that no longer exist.
                DisableAllActions();
            }
        }

        private void AutoLoad()
        {
            // Expands the root rows once per BuildTree, which resets the flag, so a new workgroup
            // loads again.
            if (!autoloaded)
            {
                // The Standard expand is skipped for non-admins, whose root iter is zero.
                if (!stdRootIter.Equals(TreeIter.Zero))
                {
                    ExpandTreeRow(stdStore.GetPath(stdRootIter));
                }
                // Only the licence is checked here; ExpandRsTreeRow also checks the expiry date
                // and shows an error if it has passed.
                if (AccountServerManager.Instance.ActiveServer.ReportServerLicenced)
                {
                    if (!rsRootIter.Equals(TreeIter.Zero))
                    {
                        ExpandRsTreeRow(rsStore.GetPath(rsRootIter));
                    }
                }
                // The flag is set even when neither root existed, so a later mapping of the side
                // tree does not try again.
                autoloaded = true;
            }
        }

        /// <summary>
        /// Builds both trees with identical columns and handlers; the handlers tell the trees apart
        /// by comparing the sender, so the two must stay distinct widgets.
        /// </summary>
        private Container CreateSidePanel()
        {
            ScrolledWindow ret = new ScrolledWindow();
            Viewport v = new Viewport();
            v.ShadowType = ShadowType.None;
            ret.Add(v);
            ret.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
            ret.ShadowType = ShadowType.In;
            VBox vb = new VBox(false, 0);

            // Column 0 is the stock id bound to the icon renderer, column 1 the text, and column 2
            // the row object, which is stored but not rendered.
            stdStore = new TreeStore(typeof(string), typeof(string), typeof(object));
            stdTree = new A5TreeView(stdStore);
            stdTree.EnableSearch = false;
            CellRendererPixbuf hostCrp = new CellRendererPixbuf();
            hostCrp.Xalign = 0.0f;
            CellRendererText hostCrt = new CellRendererText();
            hostCrt.Xpad = (uint)10;
            TreeViewColumn hostCol = new TreeViewColumn();
            hostCol.PackStart(hostCrp, false);
            hostCol.PackStart(hostCrt, true);
            hostCol.SetAttributes(hostCrp, "stock_id", 0);
            hostCol.SetAttributes(hostCrt, "text", 1);
            stdTree.AppendColumn(hostCol);
            stdTree.HeadersVisible = false;
            // All four handlers are shared with rsTree: button and key releases expand rows,
            // activation opens properties, and mapping triggers the initial expansion.
            stdTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnTreeButtonRelease);
            stdTree.KeyReleaseEvent += new KeyReleaseEventHandler(OnTreeKeyRelease);
            stdTree.RowActivated += new RowActivatedHandler(OnRowActivated);
            stdTree.Mapped += new EventHandler(OnSideTreeMapped);

            rsStore = new TreeStore(typeof(string), typeof(string), typeof(object));
            rsTree = new A5TreeView(rsStore);
            rsTree.EnableSearch = false;
            CellRendererPixbuf rsCrp = new CellRendererPixbuf();
            rsCrp.Xalign = 0.0f;
            CellRendererText rsCrt = new CellRendererText();
            rsCrt.Xpad = (uint)10;
            TreeViewColumn rsCol = new TreeViewColumn();
            rsCol.PackStart(rsCrp, false);
            rsCol.PackStart(rsCrt, true);
            rsCol.SetAttributes(rsCrp, "stock_id", 0);
            rsCol.SetAttributes(rsCrt, "text", 1);
            rsTree.AppendColumn(rsCol);
            rsTree.HeadersVisible = false;
            rsTree.ButtonReleaseEvent += new ButtonReleaseEventHandler(OnTreeButtonRelease);
            rsTree.KeyReleaseEvent += new KeyReleaseEventHandler(OnTreeKeyRelease);
            rsTree.RowActivated += new RowActivatedHandler(OnRowActivated);
            rsTree.Mapped += new EventHandler(OnSideTreeMapped);

            // BuildTree runs before the side panel packs the report server tree, which is shown
            // only when the active server is licensed.
            BuildTree();

            // When the server is not licensed only the standard tree is packed, even though
            // BuildTree may already have added an Enterprise root to rsStore.
            if (!GetActiveServerInfo().ReportServerLicenced)
            {
                vb.PackStart(stdTree, true, true, 0);
            }
            else
            {
                // The Enterprise tree takes its natural height at the top, and the standard tree
                // below it gets the remaining space.
                vb.PackStart(rsTree, false, false, 0);
                vb.PackStart(stdTree, true, true, 0);
            }

            v.Add(vb);
            ret.ShowAll();
            return ret;
        }

        /// <summary>
        /// Defines the three action groups, registers them with a new UIManager, loads the popup
        /// and toolbar XML, and registers the stock icons the actions and rows use.
        /// </summary>
        private void CreateUIWidgets()
        {
            // Refresh is bound to F5 and Configure to Alt+Return; both act on whichever tree or
            // list has focus.
            commonActions = new ActionEntry[] {                         new ActionEntry(
                            "Refresh",
                            ImageStock.Refresh.Name,
                            "Refresh",
                            "F5",
                            _("RefreshReportProperties"),
                            new EventHandler(OnRefresh)),

                            new ActionEntry(
                            "ShowRVProperties", ImageStock.Configure.Name,
                            "Configure",
                            "<alt>Return",
                            "Configure",
                            new EventHandler(OnShowProperties))
            };

            reportActions = new ActionEntry[] {
                            new ActionEntry(
                            "ReportsDummyAction",
                            "",
                            "_Reports",
                            "",
                            "",
                            new EventHandler(OnMainMenuDummy))
            };

            commonGroup = new ActionGroup("common");
            commonGroup.Add(commonActions);

            mainGroup = new ActionGroup("standard");
            mainGroup.Add(reportActions);

            enterpriseActions = new ActionEntry[] {
                new ActionEntry(
                    "AddReportRequest",
                    ImageStock.ReportAdd.Name,
                    _("AddReportRequest"),
                    "",
                    null,
                    new EventHandler(OnAddReportRequest)),

                new ActionEntry(
                    "DeleteReportRequest",
                    ImageStock.ReportRemove.Name,
                    _("DeleteReportRequest"),
                    "",
                    null,
                    new EventHandler(OnDeleteReportRequest)),

                new ActionEntry(
                    "RunNow",
                    ImageStock.ReportRun.Name,
                    _("RunReportNow"),
                    "",
                    null,
                    new EventHandler(OnRunReportNow)),

                new ActionEntry(
                    "EmailNow",
                    ImageStock.ReportRun.Name,
                    _("EmailReportNow"),
                    "",
                    null,
                    new EventHandler(OnEmailReportNow)),

                new ActionEntry(
                    "CustomizeColumns",
                    ImageStock.UserColumns.Name,
                    _("CustomizeColumns"),
                    "",
                    null,
                    new EventHandler(OnCustomizeColumns))
            };

            enterpriseGroup = new ActionGroup("enterprise");
            enterpriseGroup.Add(enterpriseActions);

            uim = new UIManager();
            // Each group is inserted at a fresh merge id; the groups define distinct action names,
            // so GetAction lookups by name are unambiguous.
            uim.InsertActionGroup(mainGroup, (int)uim.NewMergeId());
            uim.InsertActionGroup(commonGroup, (int)uim.NewMergeId());
            uim.InsertActionGroup(enterpriseGroup, (int)uim.NewMergeId());
            // Every action activation passes through UimOnPreActivate for telemetry before its own
            // handler runs.
            uim.PreActivate += UimOnPreActivate;

            // A GLib exception from validation or from parsing uiXml is written to the console and
            // start continues; popup lookups can then find nothing, which the null checks around
            // Popup tolerate.
            try
            {
                Utils.ValidateUIManager(uim);
                uim.AddUiFromString(uiXml);
            }
            catch (GLib.GException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            CreateIconSets();
        }

        /// <summary>
        /// The name check ignores case: 'ReportsDummyAction' lowered is 'reportsdummyaction', which
        /// contains no 'menu', so it is recorded like the others.
        /// </summary>
        void UimOnPreActivate(object o, PreActivateArgs args)
        {
            // Menu-opening actions are not recorded; null labels and missing groups get
            // placeholder names.
            if (!args.Action.Name.ToLowerInvariant().Contains("menu"))
                TelemetryHelper.RecordAction(args.Action.Label ?? "EmptyAction", args.Action.Name, args.Action.ActionGroup?.Name ?? "No ActionGroup");
        }

        /// <summary>
        /// Both notebooks are packed side by side and hidden right after ShowAll, so nothing
        /// appears on the right until a row is expanded; AutoLoad at the end does that once the
        /// content box exists.
        /// </summary>
        private Container CreateMainPanel()
        {
            mainPanel = new HBox();
            stdNb = new Notebook();
            content = new VBox(true, 10);
            // The empty tab label is replaced by SetTabLabelText in ShowStdPanel each time a panel
            // is shown.
            stdNb.AppendPage(content, new Label());
            rsNb = new Notebook();
            // A page switch can re-run the row expansion so the request list is filtered, and
            // loaded if needed, for the selected category.
            rsNb.SwitchPage += new SwitchPageHandler(OnrsNbSwitchPage);
            mainPanel = new HBox();
            mainPanel.PackStart(stdNb);
            mainPanel.PackStart(rsNb);
            mainPanel.ShowAll();
            stdNb.Hide();
            rsNb.Hide();
            AutoLoad();
            return mainPanel;
        }

        /// <summary>
        /// Reacts to page switches in the Enterprise notebook; the selected row is expanded again
        /// only when rsNb.Page reads 1 inside this handler.
        /// </summary>
        void OnrsNbSwitchPage(object o, SwitchPageArgs args)
        {
            TreeIter iter;
            TreePath path;
            TreeModel model;

            // The selection is read before the page check, but the path is only used when
            // switching to page 1; an empty selection gives a zero iter here.
            rsTree.Selection.GetSelected(out model, out iter);

            // rsNb.Page 1 is the scheduled-requests page; ResetTemplateAndReportList appends the
            // template list first and the request list second, so that order must not change.
            if (rsNb.Page != 1)
                return;

            // ExpandRsTreeRow returns at once for a null path; for a category row it filters the
            // request list and, for readonly group admins, may fetch that category's requests.
            path = rsStore.GetPath(iter);
            ExpandRsTreeRow(path);
        }

        /// <summary>
        /// Reads each image file from the plugin image directory and registers it under its stock
        /// name, so the Name strings stored in tree column 0 and given to the actions resolve to
        /// icons.
        /// </summary>
        private void CreateIconSets()
        {
            ImageStock[] images = { 
                ImageStock.Reports, 
                ImageStock.ReportDisabled, 
                ImageStock.ReportEnabled, 
                ImageStock.ReportRefresh,
                ImageStock.ReportAdd,  
                ImageStock.ReportRemove,
                ImageStock.ReportEnterprise,
                ImageStock.ReportRun };
            string imgDir = getImageDir();
            IconFactory factory = new IconFactory();

            foreach (ImageStock img in images)
            {
                string filename = Path.Combine(imgDir, img.Filename);
                Gdk.Pixbuf myImg = new Gdk.Pixbuf(File.ReadAllBytes(filename));
                IconSet set = new IconSet(myImg);
                factory.Add(img.Name, set);
            }
            // AddDefault makes the factory part of the default lookup, so the names resolve in any
            // widget of the application.
            factory.AddDefault();
        }

        /// <summary>
        /// The right button opens the popup for the row's depth and the left button expands the
        /// row; other buttons and releases outside any row do nothing.
        /// </summary>
        private void OnTreeButtonRelease(object sender, ButtonReleaseEventArgs args)
        {
            TreeView tv = sender as TreeView;
            if (tv == null)
                return;
            TreePath path;
            if (!tv.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path))
                return;
            if (args.Event.Button == 3)
            {   // RHS.
                if (sender == stdTree)
                    PopupStdTreeMenu(args.Event.Button, args.Event.Time, path);
                else if (sender == rsTree)
                    PopupRsTreeMenu(args.Event.Button, args.Event.Time, path);
            }
            else if (args.Event.Button == 1)
            {
                if (sender == stdTree)
                    ExpandTreeRow(path);
                else if (sender == rsTree)
                    ExpandRsTreeRow(path);
            }
        }

        /// <summary>
        /// Ctrl+Return opens the popup for the cursor row with button 0, as for keyboard menus; the
        /// state must equal ControlMask exactly, so Ctrl+Shift+Return expands instead.
        /// </summary>
        private void OnTreeKeyRelease(object sender, KeyReleaseEventArgs args)
        {
            if (!(sender is TreeView))
                return;

            if ((args.Event.Key == Gdk.Key.Return) &&
                args.Event.State == Gdk.ModifierType.ControlMask)
            {
                TreePath path;
                TreeViewColumn col;
                if (sender == stdTree)
                {
                    stdTree.GetCursor(out path, out col);
                    PopupStdTreeMenu(0, args.Event.Time, path);
                }
                else if (sender == rsTree)
                {
                    rsTree.GetCursor(out path, out col);
                    PopupRsTreeMenu(0, args.Event.Time, path);
                }
            }
            else
            {
                // Any other key release, arrow keys included, expands the cursor row, so moving
                // the cursor with the keyboard loads and shows that row's panel.
                TreePath path;
                TreeViewColumn col;
                if (sender == stdTree)
                {
                    stdTree.GetCursor(out path, out col);
                    ExpandTreeRow(path);
                }
                else if (sender == rsTree)
                {
                    rsTree.GetCursor(out path, out col);
                    ExpandRsTreeRow(path);
                }
            }
        }

        /// <summary>
        /// Activation opens the properties of the activated row; on rsTree only the Enterprise root
        /// opens anything, since DoShowRsProperties handles depth 1 alone.
        /// </summary>
        private void OnRowActivated(object sender, RowActivatedArgs args)
        {
            TreeModel model;
            TreeIter iter;
            if (sender == stdTree)
            {
                stdTree.Selection.GetSelected(out model, out iter);
                // An empty selection returns early; otherwise the dialog is chosen by args.Path
                // rather than by the selection.
                if (iter.Equals(TreeIter.Zero))
                    return;
                TreePath path = args.Path;
                DoShowStdProperties(model, path, iter);
            }
            else if (sender == rsTree)
            {
                rsTree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                TreePath path = args.Path;
                DoShowRsProperties(path);
            }
        }

        /// <summary>
        /// Refreshes the Standard selection and the Enterprise selection independently; a tree with
        /// nothing selected has its part skipped.
        /// </summary>
        private void OnRefresh(object sender, EventArgs e)
        {
            TreeModel model;
            TreeIter iter;
            stdTree.Selection.GetSelected(out model, out iter);
            if (!iter.Equals(TreeIter.Zero))
            {
                TreePath path = stdStore.GetPath(iter);
                try
                {
                switch (path.Depth)
                {
                    case 1:
                        // A root refresh maps new headers onto the existing node and new details
                        // onto its existing ReportInfo objects, then shows the General panel.
                        ReportsNode node = (ReportsNode)model.GetValue(iter, 2);
                        XmlRpcStruct xmlRpcStructRH = FetchReportHeaders();
                        ReportsNodeMapper.MapToInfo(xmlRpcStructRH, node);
                        XmlRpcStruct xmlRpcStruct = FetchReportDetails(AccountServerKeys.ReportKeys);
                        foreach (string key in AccountServerKeys.ReportKeys)
                        {
                            // Refresh maps fresh data onto the existing ReportInfo objects, so the
                            // tree rows keep their references.
                            ReportInfo info = (ReportInfo)node.ReportInfoCollection[key];
                            // Keys with no ReportInfo in the node, for instance when the first
                            // load never completed, are skipped.
                            if (info != null)
                            {
                                ReportInfoMapper.MapToInfo((string)xmlRpcStruct[key], info);
                            }
                        }
                        generalPanel.Info = node;
                        ShowStdPanel(_("General"), generalPanel);
                        break;
                    // A report row refresh fetches only its own key and updates the row icon from
                    // the Enabled flag.
                    case 2:
                        ReportInfo info1 = (ReportInfo)model.GetValue(iter, 2);
                        xmlRpcStruct = FetchReportDetails(new string[] { info1.Key });
                        ReportInfoMapper.MapToInfo((string)xmlRpcStruct[info1.Key], info1);
                        model.SetValue(iter, 0, info1.Enabled ? ImageStock.ReportEnabled.Name : ImageStock.ReportDisabled.Name);
                        reportPanel.Info = info1;
                        ShowStdPanel(info1.Name, reportPanel);
                        break;
                }
                }
                catch (XmlRpcFaultException x)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                }
                catch (Exception x)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("ErrorCommunicatingWithSP"), x.Message));
                }
            }
            // Refreshing the Enterprise side clears the store and adds a new root whose node has
            // not been marked fetched, so ExpandRsTreeRow reloads categories, templates and
            // requests before the new root is selected.
            if (rsTree != null)
            {
                // Enterprise Report Server
                rsTree.Selection.GetSelected(out model, out iter);
                if (!iter.Equals(TreeIter.Zero))
                {
                    // Clear out the tree to refresh the templates.
                    rsStore.Clear();
                    BuildRsTree();
                    TreePath path = rsStore.GetPath(rsRootIter);
                    ExpandRsTreeRow(path);
                    rsTree.Selection.SelectPath(path);
                }
            }
        }

        /// <summary>
        /// Opens properties for whichever widget has focus, checked in the order standard tree,
        /// Enterprise tree, request list; with no focused candidate nothing happens.
        /// </summary>
        private void OnShowProperties(object sender, EventArgs e)
        {
            TreeModel model;
            TreeIter iter;

            if (stdTree.IsFocus)
            {
                stdTree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                TreePath path = stdStore.GetPath(iter);
                DoShowStdProperties(model, path, iter);
            }
            else if (rsTree.IsFocus)
            {
                rsTree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                TreePath path = rsStore.GetPath(iter);
                DoShowRsProperties(path);
            }
            else if (entReportSchedulesList != null && entReportSchedulesList.Tree.IsFocus)
            {
                // A request opens only when exactly one row is selected; zero or several rows do
                // nothing.
                TreePath[] selectedRows = entReportSchedulesList.Tree.Selection.GetSelectedRows(out model);
                if (selectedRows == null || selectedRows.Length != 1)
                    return;
                model.GetIter(out iter, selectedRows[0]);
                DoShowReportRequestProperties(model, iter);
            }
        }

        /// <summary>
        /// Depth 1 uses ReportsPopup and depth 2 ReportInfoPopup; other depths show nothing.
        /// </summary>
        private void PopupStdTreeMenu(uint button, uint activateTime, TreePath path)
        {
            Menu menu = null;
            switch (path.Depth)
            {
                case 1:
                    menu = (Menu)uim.GetWidget("/ReportsPopup");
                    break;
                case 2:
                    menu = (Menu)uim.GetWidget("/ReportInfoPopup");
                    break;
            }
            if (menu != null)
            {
                menu.Popup(null, null, null, button, activateTime);
            }
        }

        /// <summary>
        /// Depth 1 uses ReportsEntPopup and depth 2 ReportsCatPopup; other depths show nothing.
        /// </summary>
        private void PopupRsTreeMenu(uint button, uint activateTime, TreePath path)
        {
            Menu menu = null;
            switch (path.Depth)
            {
                case 1:
                    menu = (Menu)uim.GetWidget("/ReportsEntPopup");
                    break;
                case 2:
                    menu = (Menu)uim.GetWidget("/ReportsCatPopup");
                    break;
            }
            if (menu != null)
            {
                menu.Popup(null, null, null, button, activateTime);
            }
        }

        /// <summary>
        /// Loads and shows the Standard row at path: the root fetches headers and report details
        /// once and shows the General panel, while a report row shows its ReportDisplayPanel.
        /// </summary>
        private void ExpandTreeRow(TreePath path)
        {
            // Clearing the Enterprise selection keeps only one tree selected, so OnRefresh and the
            // properties code act on the row the user just picked.
            if (rsTree != null)
                rsTree.Selection.UnselectAll();

            TreeIter iter;
            stdStore.GetIter(out iter, path);

            switch (path.Depth)
            {
                case 1:
                    {
                        if (stdRootIter.Equals(TreeIter.Zero))
                        {
                            BuildTree();
                        }
                        ReportsNode node = (ReportsNode)stdStore.GetValue(iter, 2);
                        try
                        {
                            // The headers and report details are fetched once per node; later
                            // expands reuse the cached info.
                            if (!node.InfoFetched)
                            {
                                XmlRpcStruct headers = FetchReportHeaders();
                                ReportsNodeMapper.MapToInfo(headers, node);
                                XmlRpcStruct details = FetchReportDetails(AccountServerKeys.ReportKeys);
                                // Infos left by an earlier fetch that failed part way are dropped first.
                                node.ReportInfoCollection.Clear();
                                foreach (string key in AccountServerKeys.ReportKeys)
                                {
                                    // New ReportInfo objects are built from the fetched names and
                                    // added to the node on this first fetch.
                                    ReportInfo rinfo = ReportInfoFactory.CreateInfo(key, (string)node.ReportNames[key]);
                                    rinfo.Parent = node;
                                    ReportInfoMapper.MapToInfo((string)details[key], rinfo);
                                    node.AddReportInfo(rinfo);
                                }
                                TreeIter last = TreeIter.Zero;
                                // Rows are added in ReportKeys order, skipping keys that have no
                                // info.
                                foreach (string key in AccountServerKeys.ReportKeys)
                                {
                                    ReportInfo rinfo = (ReportInfo)node.ReportInfoCollection[key];
                                    if (rinfo != null)
                                    {
                                        last = stdStore.AppendValues(stdRootIter,
                                            rinfo.Enabled ? ImageStock.ReportEnabled.Name : ImageStock.ReportDisabled.Name,
                                            rinfo.Name,
                                            rinfo);
                                    }
                                }
                                // Expanding to the last appended row also opens the root, so every
                                // report row becomes visible; with no row appended nothing is
                                // expanded.
                                if (!last.Equals(TreeIter.Zero))
                                {
                                    TreePath p = stdStore.GetPath(last);
                                    stdTree.ExpandToPath(p);
                                }
                                // The flag and EnableAllActions are reached only if no step above
                                // threw; after an error the next expand fetches again.
                                node.InfoFetched = true;
                                EnableAllActions();
                            }
                            // The panel is created once with the node and then rebound through
                            // Info on every expand; its TestSmtpSettings event reuses the static
                            // tester.
                            if (generalPanel == null)
                            {
                                generalPanel = new GeneralDisplayPanel(node);
                                generalPanel.TestSmtpSettings += new TestSmtpSettingsHandler(TestSmtpSettings);
                                generalPanel.BorderWidth = 10;
                            }
                            generalPanel.Info = node;
                        }
                        catch (XmlRpcFaultException x)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                        }
                        catch (Exception x)
                        {
                            // Any other failure is shown as a communication error, and the General
                            // panel is still displayed afterward.
                            DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("ErrorCommunicatingWithSP"), x.Message));
                        }
                        ShowStdPanel(_("General"), generalPanel);
                        break;
                    }
                case 2:
                    // A report row needs no server call; it shows the ReportInfo already loaded by
                    // the root expand.
                    ReportInfo info = (ReportInfo)stdStore.GetValue(iter, 2);
                    if (reportPanel == null)
                    {
                        reportPanel = new ReportDisplayPanel(info);
                        reportPanel.SendReportEvent += OnSendReportNow;
                        reportPanel.BorderWidth = 10;
                    }
                    reportPanel.Info = info;
                    ShowStdPanel(info.Name, reportPanel);
                    break;
            }

            // Runs after either depth, hiding the enterprise actions while the Standard tree is in
            // use.
            EnableStdActions();
        }

        private static AccountServerInfo GetActiveServerInfo()
        {
            return AccountServerManager.Instance.ActiveServer;
        }

        /// <summary>
        /// Checks the licence and then the expiry against the local clock; each failure shows its
        /// own error and returns false, and any moment after ReportServerExpiry counts as expired.
        /// </summary>
        private bool ReportServerAllowed()
        {
            if (!GetActiveServerInfo().ReportServerLicenced)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "This AccountServer is not licensed to use a Report Server");
                return false;
            }

            if (DateTime.Now > GetActiveServerInfo().ReportServerExpiry)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "The Report Server licence has expired on the " + GetActiveServerInfo().ReportServerExpiry.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads and shows the Enterprise row at path: the root fetches templates, categories and
        /// requests once per root node, and a category row filters both enterprise lists to that
        /// category.
        /// </summary>
        private void ExpandRsTreeRow(TreePath path)
        {
            if (path == null || !ReportServerAllowed())
                return;

            // new Version throws on a version string it cannot parse, and this happens before any
            // tree state is touched.
            var currentRSVersion = new Version(GetActiveServerInfo().Version);
            // A longer version such as "22.11.5" compares greater than 22.11 and so also counts as
            // including the change.
            var includesReportSchedulesServiceChange = currentRSVersion >= new Version("22.11");
            // From report server version 22.11 on, readonly group admins skip the bulk request
            // fetch at the root; for example, version "22.10"
            // gives false and "22.11" gives true.
            var readonlyGroupAdmin = includesReportSchedulesServiceChange && AccountServerManager.ActiveUserIsReadonlyGroupAdmin;

            // The active server is read again here; a null account stops before any tree state
            // changes.
            var account = AccountServerManager.Instance.ActiveServer;
            if (account == null) return;

            if (stdTree != null)
                stdTree.Selection.UnselectAll();
            TreeIter iter;
            rsStore.GetIter(out iter, path);

            string[] reportrecords = null;

            switch (path.Depth)
            {
                case 1:
                    {
                        if (rsRootIter.Equals(TreeIter.Zero))
                        {
                            BuildTree();
                        }
                        ReportsNode node = (ReportsNode)rsStore.GetValue(iter, 2);
                        try
                        {
                            if (!node.InfoFetched)
                            {
                                XmlRpcStruct categories;
                                try
                                {
                                    // The busy indicator wraps both fetches, and finally clears it
                                    // before a failure reaches the catches below and their
                                    // dialogs.
                                    StartBusySection();
                                    try
                                    {
                                        categories = FetchStaticReports();
                                        // Requests are fetched only with the server right and not
                                        // for readonly group admins; otherwise reportrecords stays
                                        // null and the request list is left empty.
                                        if (account.UserHasRight("reports.GetReportRequests") && !readonlyGroupAdmin)
                                        {
                                            reportrecords = FetchReportRequests();
                                        }
                                    }
                                    finally
                                    {
                                        StopBusySection();
                                    }
                                }
                                catch (XmlRpcFaultException x)
                                {
                                    DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                                    return;
                                }
                                catch (Exception x)
                                {
                                    DialogUtils.ShowErrorDialog(MainWindow, x.Message);
                                    return;
                                }
                                // The lists are created and cleared only after both fetches
                                // succeed, so a failed fetch leaves the previous contents in
                                // place.
                                ResetTemplateAndReportList();
                                // Build the list of categories
                                string[] keys = (string[])categories["categories"];
                                // Each 'key:name' entry names a category whose templates are the
                                // XML strings stored under its key in the same struct; for example
                                // 'a:Alpha' gives Key 'a', Name 'Alpha' and the templates in
                                // categories["a"].
                                reportCategories = new ArrayList(keys.Length);
                                foreach (string key in keys)
                                {
                                    // Each category entry must be "key:name" with exactly one
                                    // colon; any other form is reported and skipped rather than
                                    // aborting the whole load.
                                    string[] splits = key.Split(':');
                                    if (splits.Length != 2)
                                    {
                                        DialogUtils.ShowWarningDialog(MainWindow, string.Format(_("ReportCategoryHasWrongFormat"), key));
                                        continue;
                                    }
                                    ReportCategory rc = new ReportCategory();
                                    rc.Key = splits[0];
                                    rc.Name = splits[1];
                                    IList ar = (IList)categories[splits[0]];
                                    bool categoryHasAnyReport = false;
                                    foreach (string repxml in ar)
                                    {
                                        ReportTemplate t = ReportTemplate.ParseFromXml(repxml);
                                        // Admin-only templates are hidden from non-admins, and a
                                        // category with no visible template gets no tree row and
                                        // is not offered to the wizard.
                                        if (isAdminUser || !t.Admin)
                                        {
                                            categoryHasAnyReport = true;
                                            t.Category = rc.Name;
                                            rc.AddTemplate(t);
                                            entTemplateList.AddReportTemplate(t);
                                        }
                                    }
                                    if (categoryHasAnyReport)
                                    {
                                        // The category row stores the ReportCategory object, which
                                        // DoAddReportRequest passes to the wizard when this row is
                                        // focused.
                                        rsStore.AppendValues(rsRootIter,
                                                ImageStock.Reports.Name,
                                                splits[1],
                                                rc);
                                        reportCategories.Add(rc);
                                    }
                                }
                                // Expanding the root reveals the category rows just appended.
                                if (!rsRootIter.Equals(TreeIter.Zero))
                                {
                                    TreePath p = rsStore.GetPath(rsRootIter);
                                    rsTree.ExpandToPath(p);
                                }
                                // Need to clear off the ReportList
                                // in case this was a refresh operation.
                                entReportSchedulesList.Clear();
                                // Requests stay out of the list here for readonly group admins;
                                // they are loaded per category in the depth 2 branch.
                                if (reportrecords != null && !readonlyGroupAdmin)
                                {
                                    foreach (string xml in reportrecords)
                                    {
                                        ReportRequest req = ReportRequest.ParseFromXml(xml);
                                        entReportSchedulesList.AddReportRequest(req);
                                    }
                                }
                                // The flag is set only after a full successful load; on a fault
                                // the next expand fetches again.
                                node.InfoFetched = true;
                            }
                        }
                        catch (XmlRpcFaultException x)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("ErrorCommunicatingWithSP"), x.FaultString));
                        }
                        // The filters are reset even when data was already fetched, so going back
                        // to the root always shows every row.
                        entReportSchedulesList.FilterType = ReportFilter.FilterByAll;
                        entReportSchedulesList.Refilter();
                        entTemplateList.FilterType = ReportFilter.FilterByAll;
                        entTemplateList.Refilter();
                        break;
                    }
                case 2:
                    {
                        // The as cast yields null for a row that holds no category;
                        // FilterReportList then keeps the previous category name.
                        ReportCategory reportCategory = rsStore.GetValue(iter, 2) as ReportCategory;

                        // You don't get the actual list of report requests for a read only group admin until you actually go to the Browse Reports panel
                        if (!readonlyGroupAdmin)
                        {
                            FilterReportList(reportCategory);
                        }
                        else
                        {
                            // A readonly group admin gets no requests in the root fetch, so each
                            // category's requests are fetched once, only while the request page is
                            // showing, and kept for later visits.
                            if (!entReportSchedulesList.HasCategory(reportCategory.Name) && rsNb.Page == 1)
                            {
                                string[] reportRequestsByCategory;
                                try
                                {
                                    reportRequestsByCategory = FetchReportRequestsByCategory(reportCategory.Name);
                                }
                                catch (XmlRpcFaultException x)
                                {
                                    DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                                    return;
                                }
                                catch (Exception x)
                                {
                                    DialogUtils.ShowErrorDialog(MainWindow, x.Message);
                                    return;
                                }
                                if (reportRequestsByCategory != null)
                                {
                                    foreach (string xml in reportRequestsByCategory)
                                    {
                                        ReportRequest req = ReportRequest.ParseFromXml(xml);
                                        entReportSchedulesList.AddReportRequest(req);
                                    }
                                }
                            }
                            FilterReportList(reportCategory);
                        }
                        // The template list is filtered to the same category; a null category
                        // leaves its previous FilterCategory in place.
                        entTemplateList.FilterType = ReportFilter.FilterByCategory;
                        if (reportCategory != null)
                            entTemplateList.FilterCategory = reportCategory.Name;
                        entTemplateList.Refilter();
                        entTemplateList.FilterType = ReportFilter.FilterByCategory;
                        break;
                    }
            }
            // The Enterprise notebook is shown and the request actions enabled even after an error
            // dialog, so the lists show whatever they held before.
            ShowRsPanel();
            EnableEnterpriseActions();
        }

        /// <summary>
        /// Switches the request list to category filtering and, when a category is given, sets its
        /// name; Refilter then applies both.
        /// </summary>
        private void FilterReportList(ReportCategory filterCat)
        {
            entReportSchedulesList.FilterType = ReportFilter.FilterByCategory;
            if (filterCat != null)
                entReportSchedulesList.FilterCategory = filterCat.Name;
            entReportSchedulesList.Refilter();
        }

        /// <summary>
        /// Creates each enterprise list once, wiring its handlers, loading its saved settings and
        /// adding it as a notebook page, then empties both so a reload starts from nothing.
        /// </summary>
        private void ResetTemplateAndReportList()
        {
            if (entTemplateList == null)
            {
                entTemplateList = new EnterpriseTemplateList();
                entTemplateList.Tree.RowActivated += OnRsEntTemplateListRowActivated;
                entTemplateList.Tree.KeyReleaseEvent += OnKeyReleasedOnEntTemplateList;
                entTemplateList.Tree.ButtonReleaseEvent += OnEntReportTemplateButtonReleased;
                entTemplateList.LoadSettings();
                entTemplateList.Tree.EnableSearch = false;
                rsNb.AppendPage(entTemplateList, new Label(_("ReportTemplates")));
            }
            if (entReportSchedulesList == null)
            {
                entReportSchedulesList = new EnterpriseReportList();
                entReportSchedulesList.Tree.RowActivated += OnRsEntReportListRowActivated;
                entReportSchedulesList.Tree.KeyReleaseEvent += OnKeyReleasedOnEntReportList;
                entReportSchedulesList.Tree.ButtonReleaseEvent += OnEntReportListButtonReleased;
                entReportSchedulesList.LoadSettings();
                entReportSchedulesList.Tree.EnableSearch = false;
                rsNb.AppendPage(entReportSchedulesList, new Label(_("ScheduledReports")));
            }
            // Clearing runs on every call, the first included, so a refresh never duplicates
            // templates or requests.
            entTemplateList.Clear();
            entReportSchedulesList.Clear();
        }


        /// <summary>
        /// Each fetch helper builds a new client through GetRSXmlRpc and lets any exception reach
        /// its caller, which shows the dialog.
        /// </summary>
        public static XmlRpcStruct FetchStaticReports()
        {
            return GetRSXmlRpc().GetStaticReports();
        }

        private static string[] FetchReportRequests()
        {
            return GetRSXmlRpc().GetReportRequests();
        }

        private static string[] FetchReportRequestsByCategory(string category)
        {
            return GetRSXmlRpc().GetReportRequestsByCategory(category);
        }

        /// <summary>
        /// Returns a struct keyed by the requested setting names; DoShowRsProperties reads its
        /// values as strings.
        /// </summary>
        private static XmlRpcStruct GetRSSettings(string[] settings)
        {
            return GetRSXmlRpc().GetAppSettings(settings);
        }

        /// <summary>
        /// Sends only the struct it is given; DoShowRsProperties includes only the settings the
        /// user changed.
        /// </summary>
        private static void SetRSSettings(XmlRpcStruct settings)
        {
            GetRSXmlRpc().SetAppSettings(settings);
        }

        /// <summary>
        /// Runs a scheduled request at once: it asks for parameter values if there are any, builds
        /// a query string from them and opens the report through ReportHelper with the request's
        /// template.
        /// </summary>
        private void RunReportNow(ReportRequest request)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // With no parameters the dialog is skipped and the query string stays empty.
            if (request.Params.Count > 0)
            {
                ReportParams p = request.Params;
                using (ReportParamsDialog d = new ReportParamsDialog(_("ReportParameters"), MainWindow, p))
                {
                    try
                    {
                        ResponseType r = (ResponseType)d.Run();
                        // Any response other than OK, including closing the dialog, cancels
                        // running the scheduled request.
                        if ((int)r != (int)ResponseType.Ok)
                            return;
                        // The entered values are read before the dialog is destroyed.
                        foreach (ReportParam pm in request.Params)
                        {
                            // Each parameter becomes an escaped "alias=value&" pair; for example, A=1
                            // and B="x y" give "A=1&B=x%20y&", and the trailing '&' is kept.
                            sb.Append(pm.Alias + "=" + Uri.EscapeDataString(d.GetValueFor(pm.Alias.ToUpperInvariant())) + "&");
                        }
                    }
                    finally
                    {
                        d.Destroy();
                    }
                }
            }
            try
            {
                // Any exception from ReportHelper.ShowReport is shown as an error dialog with its
                // message instead of being thrown.
                ReportHelper.ShowReport(GetActiveServerInfo(), request.Template, sb.ToString());
            }
            catch (Exception e)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Could not start default browser to view report.\n" + e.Message);
            }
        }

        /// <summary>
        /// Runs a template directly, with the same parameter handling as for requests but passing
        /// template.Name to ReportHelper.
        /// </summary>
        private void RunReportNow(ReportTemplate template)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (template.Params.Count > 0)
            {
                ReportParams p = template.Params;
                using (ReportParamsDialog d = new ReportParamsDialog(_("ReportParameters"), MainWindow, p))
                {
                    try
                    {
                        ResponseType r = (ResponseType)d.Run();
                        // For templates, only an explicit Cancel stops the run; closing the dialog
                        // another way still runs the report.
                        if ((int)r == (int)ResponseType.Cancel)
                            return;
                        // Values are looked up by the upper-cased alias but written under the
                        // alias as given: an alias 'From' is read as 'FROM' and written as
                        // 'From=...&'.
                        foreach (ReportParam pm in template.Params)
                        {
                            sb.Append(pm.Alias + "=" + Uri.EscapeDataString(d.GetValueFor(pm.Alias.ToUpperInvariant())) + "&");
                        }
                    }
                    finally
                    {
                        d.Destroy();
                    }
                }
            }
            try
            {
                ReportHelper.ShowReport(AccountServerManager.Instance.ActiveServer, template.Name, sb.ToString());
            }
            catch (Exception e)
            {
                DialogUtils.ShowErrorDialog(MainWindow, "Could not start default browser to view report.\n" + e.Message);
            }
        }

        /// <summary>
        /// Called only after the Standard root's first successful load; the toolbar is shown again
        /// so its items reflect the new sensitivity.
        /// </summary>
        private void EnableAllActions()
        {
            commonGroup.Sensitive = true;
            mainGroup.Sensitive = true;
            enterpriseGroup.Sensitive = true;
            if (m_toolbar != null)
            {
                m_toolbar.ShowAll();
            }
        }

        private void DisableAllActions()
        {
            commonGroup.Sensitive = false;
            mainGroup.Sensitive = false;
            enterpriseGroup.Sensitive = false;
            // Disabling everything also hides the enterprise group, while EnableAllActions only
            // sets it sensitive again.
            enterpriseGroup.Visible = false;
            if (m_toolbar != null)
            {
                m_toolbar.ShowAll();
            }
        }

        /// <summary>
        /// Used after a Standard row expand; mainGroup is left as it was.
        /// </summary>
        private void EnableStdActions()
        {
            commonGroup.Sensitive = true;
            enterpriseGroup.Visible = false;
            enterpriseGroup.Sensitive = false;
        }

        /// <summary>
        /// Used after an Enterprise row expand, making the request actions visible and usable again
        /// after EnableStdActions or DisableAllActions hid them.
        /// </summary>
        private void EnableEnterpriseActions()
        {
            commonGroup.Sensitive = true;
            enterpriseGroup.Visible = true;
            enterpriseGroup.Sensitive = true;
        }

        /// <summary>
        /// Adds the roots without clearing the stores; the deselect path clears both stores, and
        /// OnRefresh clears rsStore before calling BuildRsTree directly.
        /// </summary>
        private void BuildTree()
        {
            // The report server root is added only when a report server address is configured.
            if (!string.IsNullOrEmpty(AccountServerManager.Instance.ActiveServer.ReportServerIP))
            {
                BuildRsTree();
            }

            // Only admins get the Standard root; for other users the standard tree stays empty.
            if (AccountServerManager.ActiveUserIsAdmin)
            {
                // The SMTP fields start empty; a successful root expand maps the server's headers
                // onto the node.
                ReportsNode node = new ReportsNode();
                node.Name = _("Standard");
                node.SmtpHost = string.Empty;
                node.SmtpPort = string.Empty;
                node.Authenticate = false;
                node.Username = string.Empty;
                node.Password = string.Empty;
                stdRootIter = stdStore.AppendValues(ImageStock.Reports.Name, _("Standard"), node);
            }
            // Resetting the flag lets AutoLoad or OnSideTreeMapped expand the new roots.
            autoloaded = false;
        }

        /// <summary>
        /// Only rsRootIter changes here, so OnRefresh can clear rsStore and call this alone to get
        /// a new root to reload.
        /// </summary>
        private void BuildRsTree()
        {
            ReportsNode node = new ReportsNode();
            node.Name = _("Enterprise");
            node.SmtpHost = string.Empty;
            node.SmtpPort = string.Empty;
            node.Authenticate = false;
            node.Username = string.Empty;
            node.Password = string.Empty;
            rsRootIter = rsStore.AppendValues(ImageStock.ReportEnterprise.Name, _("Enterprise"), node);
        }

        /// <summary>
        /// The standard notebook holds one content page, and its child panel is replaced in place.
        /// </summary>
        private void ShowStdPanel(string label, Widget panel)
        {
            if (currentPanel != null)
            {
                // Removing the previous panel before packing keeps one child on the page; the
                // panels themselves stay in fields and are reused.
                content.Remove(currentPanel);
            }
            content.PackStart(panel);
            currentPanel = panel;
            // The tab shows the given label, such as the localized 'General' or the report's name.
            stdNb.SetTabLabelText(content, label);
            stdNb.ShowAll();
            rsNb.Hide();
        }

        private void ShowRsPanel()
        {
            stdNb.Hide();
            rsNb.ShowAll();
        }

        /// <summary>
        /// Depth 1 opens the SMTP settings dialog for the root node, depth 2 the properties dialog
        /// of the report row.
        /// </summary>
        private void DoShowStdProperties(TreeModel model, TreePath path, TreeIter iter)
        {
            switch (path.Depth)
            {
                case 1:
                    ReportsNode node = (ReportsNode)model.GetValue(iter, 2);
                    ShowGeneralPropertiesDialog(node);
                    break;
                case 2:
                    ReportInfo info = (ReportInfo)model.GetValue(iter, 2);
                    ShowReportPropertiesDialog(iter, info);
                    break;
            }
        }

        /// <summary>
        /// Asks the report server to collect data at once; a fault shows its own text and any other
        /// error its message.
        /// </summary>
        void CollectNow(object sender, EventArgs args)
        {
            try
            {
                GetRSXmlRpc().CollectDataNow();
            }
            catch (XmlRpcFaultException x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
            }
            catch (Exception x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.Message);
            }
        }

        /// <summary>
        /// Restarts the report service and, on success, closes the dialog holding the clicked
        /// button.
        /// </summary>
        void RestartReportService(object sender, EventArgs args)
        {
            try
            {
                GetRSXmlRpc().RestartService();
                DialogUtils.ShowInfoDialog(MainWindow, _("ReportServerRestarted"));
                Button b = sender as Button;
                if (b != null)
                {
                    Dialog d = (b.Toplevel as Dialog);
                    if (d != null)
                    {
                        // After a restart, the enclosing dialog is closed as cancelled.
                        d.Respond(ResponseType.Cancel);
                    }
                }
            }
            catch (XmlRpcFaultException x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
            }
            catch (Exception x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.Message);
            }
        }

        /// <summary>
        /// Opens the report server settings dialog for the Enterprise root; category rows at depth
        /// 2 do nothing.
        /// </summary>
        private void DoShowRsProperties(TreePath path)
        {
            // Configure can also be reached by double-click, so the action's sensitivity, as set
            // in update, is checked here as well.
            var showPropertiesAction = commonGroup.GetAction("ShowRVProperties");
            if (showPropertiesAction != null && !showPropertiesAction.Sensitive)
                return;

            if (!ReportServerAllowed())
                return;

            switch (path.Depth)
            {
                case 1:
                    {
                        XmlRpcStruct h;
                        try
                        {
                            // All five settings are read in one call; a fault or other error shows
                            // a dialog and returns before the dialog is built.
                            h = GetRSSettings(new string[] { 
                                EnforceRetention,
                                RetentionDays,
                                DataCollectIntervalMinutes,
                                ConnectionString,
                                ReportUri});
                        }
                        catch (XmlRpcFaultException x)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                            return;
                        }
                        catch (Exception x)
                        {
                            DialogUtils.ShowErrorDialog(MainWindow, x.Message);
                            return;
                        }
                        string caption = string.Format(_("ReportServerPropertiesTitle"), GetActiveServerInfo().ReportServerIP);
                        EnterprisePropertiesDialog dlg = new EnterprisePropertiesDialog(caption, MainWindow);
                        try
                        {
                            // The certificate button installs root certificates into the current
                            // user's store through OnInstallRootCert.
                            dlg.entPageGeneral.btnInstallRootCert.Clicked += OnInstallRootCert;
                            // bool.Parse and double.Parse throw when a setting is missing or
                            // malformed, and nothing here catches that.
                            dlg.entPageGeneral.enforceRetention.Active = bool.Parse(h[EnforceRetention] as string);
                            dlg.entPageGeneral.spinRetentionPeriod.Value = double.Parse(h[RetentionDays] as string);
                            if (h.ContainsKey(ReportUri))
                                dlg.entPageGeneral.edtReportUri.Text = h[ReportUri] as string;
                            // Update runs after the values are set, so the page reflects the
                            // loaded settings.
                            dlg.entPageGeneral.Update();
                            ResponseType r = (ResponseType)dlg.Run();
                            if ((int)r == (int)ResponseType.Ok)
                            {
                                // For example, with the server reply 'True' and '30' and the user
                                // changing only the period to 45, changedKeys holds just
                                // RetentionDays = 45.
                                XmlRpcStruct changedKeys = new XmlRpcStruct();
                                // Only the values the user changed are sent; with no change, no
                                // server call is made.
                                if (dlg.entPageGeneral.enforceRetention.Active != bool.Parse(h[EnforceRetention] as string))
                                    changedKeys.Add(EnforceRetention, dlg.entPageGeneral.enforceRetention.Active);
                                if (dlg.entPageGeneral.spinRetentionPeriod.Value != double.Parse(h[RetentionDays] as string))
                                    changedKeys.Add(RetentionDays, dlg.entPageGeneral.spinRetentionPeriod.Value);
                                // The report URI is sent back only when the server returned it to
                                // begin with.
                                if (h.ContainsKey(ReportUri) && dlg.entPageGeneral.edtReportUri.Text != h[ReportUri] as string)
                                    changedKeys.Add(ReportUri, dlg.entPageGeneral.edtReportUri.Text);
                                if (changedKeys.Count > 0)
                                {
                                    try
                                    {
                                        SetRSSettings(changedKeys);
                                    }
                                    catch (XmlRpcFaultException x)
                                    {
                                        DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
                                    }
                                    catch (Exception x)
                                    {
                                        DialogUtils.ShowErrorDialog(MainWindow, x.Message);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The dialog is destroyed in finally, whether or not any settings were
                            // sent.
                            dlg.Destroy();
                        }
                        break;
                    }
            }
        }

        private void OnInstallRootCert(object sender, EventArgs e)
        {
            try
            {
                // The certificates are added to the current user's trusted root store, and only
                // ones not already present are added.
                X509Store s = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                // ReadWrite is needed for Add; an error while opening the store or adding a
                // certificate is shown as a dialog.
                s.Open(OpenFlags.ReadWrite);
                if (!s.Certificates.Contains(RootCertificates.DorlelioRootCert))
                {
                    s.Add(RootCertificates.DorlelioRootCert);
                }
                if (!s.Certificates.Contains(RootCertificates.DorlelioTrailCert))
                {
                    s.Add(RootCertificates.DorlelioTrailCert);
                }
                DialogUtils.ShowInfoDialog(MainWindow, "The StoragePlatform root certificate has been installed in your Trusted Root Certification Store.");
            }
            catch (Exception x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.Message);
            }
        }

        /// <summary>
        /// Activating a template row runs it as the RunNow action would; OnRunReportNow checks
        /// again which list has focus.
        /// </summary>
        private void OnRsEntTemplateListRowActivated(object sender, RowActivatedArgs args)
        {
            OnRunReportNow(null, null);
        }

        /// <summary>
        /// Activating a request row opens its properties through OnShowProperties, which requires
        /// exactly one selected row.
        /// </summary>
        private void OnRsEntReportListRowActivated(object sender, RowActivatedArgs args)
        {
            OnShowProperties(this, new EventArgs());
        }

        private void OnKeyReleasedOnEntTemplateList(object sender, KeyReleaseEventArgs args)
        {
            // The sender check keeps the handler to the template list tree it was attached to.
            if (sender != entTemplateList.Tree)
                return;

            // Marking the key as handled stops default processing of every key; only Insert
            // triggers an action.
            args.RetVal = true;
            Gdk.Key k = args.Event.Key;
            if (k == Gdk.Key.Insert)
            {
                DoAddReportRequest();
            }
        }

        private void OnKeyReleasedOnEntReportList(object sender, KeyReleaseEventArgs args)
        {
            if (sender != entReportSchedulesList.Tree)
                return;

            // Every key is marked handled, as in the template list handler; only Delete triggers
            // an action.
            args.RetVal = true;
            Gdk.Key k = args.Event.Key;
            if (k == Gdk.Key.Delete)
            {
                DoDeleteReportRequest();
                // After a delete, the key is passed on for default handling.
                args.RetVal = false;
            }
        }

        /// <summary>
        /// A right-click shows the template popup with no position arguments, and its actions use
        /// the selection as it stands.
        /// </summary>
        private void OnEntReportTemplateButtonReleased(object o, ButtonReleaseEventArgs args)
        {
            if (args.Event.Button == 3)
            {
                Menu m = (Menu)uim.GetWidget("/ReportTemplatePopup");
                if (m != null)
                {
                    m.Popup();
                }
            }
        }

        private void OnEntReportListButtonReleased(object o, ButtonReleaseEventArgs args)
        {
            if (args.Event.Button == 3)
            {
                // Any selection count other than one, including zero, shows the multi-select menu,
                // which offers only Delete.
                int i = entReportSchedulesList.Tree.Selection.CountSelectedRows();
                Menu m;
                if (i == 1)
                {
                    m = (Menu)uim.GetWidget("/ReportListPopup");
                }
                else
                {
                    m = (Menu)uim.GetWidget("/MultiReportListPopup");
                }
                if (m != null)
                {
                    m.Popup();
                }
            }
        }

        /// <summary>
        /// Returns true only for a readonly group admin whose selection holds a request with
        /// another user name; for example, user 'u1' selecting requests of 'u1' and 'u2' gets true.
        /// Other users, a missing list and an empty selection give false.
        /// </summary>
        private bool AnyNonEditableReportsSelected()
        {
            if (!AccountServerManager.ActiveUserIsReadonlyGroupAdmin || entReportSchedulesList == null)
                return false;

            TreeModel model;
            TreePath[] rows = entReportSchedulesList.Tree.Selection.GetSelectedRows(out model);
            if (rows == null || rows.Length == 0)
                return false;

            // Enumerate each group of editable reports selected
            ReportRequest[] requests = new ReportRequest[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                TreePath path = rows[i];
                TreeIter iter;
                model.GetIter(out iter, path);
                ReportRequest req = entReportSchedulesList.GetRequestForIter(model, iter);
                requests[i] = req;
            }

            var activeNS = GetActiveServerInfo();

            // A readonly group admin may only change requests they own, matched by user name; one
            // foreign request in the selection disables Delete for the whole selection.
            bool anyNonEditable = requests.Any(x => x.Username != activeNS.UserName);
            if (anyNonEditable)
                return true;

            return false;
        }

        /// <summary>
        /// Sets Delete and Configure sensitivity from focus, selection, account mode and ownership;
        /// it does nothing while the view is not showing.
        /// </summary>
        public override void update()
        {
            if (!Showing)
                return;

            var currentAccount = AccountServerManager.Instance.ActiveServer;
            // A null account counts as not read-only.
            var isReadonlyAccount = currentAccount != null && currentAccount.IsReadOnly;

            // Despite its name, this value is true when the selection contains a request that the
            // readonly group admin may not delete.
            bool deleteMultipleRequestsAllowed = AnyNonEditableReportsSelected();

            // Delete is enabled only on the request page (page 1) with at least one row selected,
            // never for a read-only account, and never when any selected row belongs to someone
            // else.
            bool deleteRequestFromSplitWindowIsEnabled = !isReadonlyAccount
                && rsNb != null
                && rsNb.CurrentPage == 1
                && entReportSchedulesList != null
                && entReportSchedulesList.Tree != null
                && entReportSchedulesList.Tree.Selection.CountSelectedRows() > 0
                && !deleteMultipleRequestsAllowed;

            // && binds tighter than ||, so this is the split-window result or the whole focus
            // chain; the focus chain does not check for a read-only account, which Configure
            // handles on its own below.
            bool deleteRequestIsEnabled = deleteRequestFromSplitWindowIsEnabled ||
                entReportSchedulesList != null
                && entReportSchedulesList.Tree != null
                && entReportSchedulesList.Tree.IsFocus
                && entReportSchedulesList.Tree.Selection.CountSelectedRows() > 0
                && !deleteMultipleRequestsAllowed;
            Gtk.Action deleteReportAction = enterpriseGroup.GetAction("DeleteReportRequest");
            if (deleteReportAction != null)
            {
                // Delete follows only the split-window value; a focused request list alone does
                // not enable it.
                deleteReportAction.Sensitive = deleteRequestFromSplitWindowIsEnabled;
            }
            Gtk.Action showPropertiesAction = commonGroup.GetAction("ShowRVProperties");
            if (showPropertiesAction != null)
            {
                // The condition below groups as (standard tree focused) or (Enterprise tree
                // focused, its root selected, user an admin): any focused Standard row enables
                // Configure, but on the Enterprise tree only an admin on the root does.
                if (isReadonlyAccount)
                {
                    showPropertiesAction.Sensitive = false;
                }
                else if (stdTree != null && stdTree.IsFocus || rsTree != null &&
                    rsTree.IsFocus && rsTree.Selection.IterIsSelected(rsRootIter) && isAdminUser)
                {
                    showPropertiesAction.Sensitive = true;
                }
                else
                {
                    // In all other cases Configure follows whether the request list has usable
                    // focus and selection.
                    showPropertiesAction.Sensitive = deleteRequestIsEnabled;
                }
            }
        }

        /// <summary>
        /// Opens the SMTP dialog for the node; the dialog can save or test through the hooked
        /// events, and on OK with changes the settings are saved again here, with any error shown
        /// over the dialog before it is destroyed.
        /// </summary>
        private void ShowGeneralPropertiesDialog(ReportsNode node)
        {
            using (SmtpPropertiesDialog dlg = new SmtpPropertiesDialog(_("SmtpTableFrameTitle"), MainWindow, node))
            {
                try
                {
                    dlg.SaveSmtpSettingsEvent += new SaveSmtpSettingsHandler(SaveSmtpSettings);
                    dlg.TestSmtpSettingsEvent += new TestSmtpSettingsHandler(TestSmtpSettings);
                    ResponseType r = (ResponseType)dlg.Run();
                    string err;
                    if ((int)r == (int)ResponseType.Ok && dlg.InfoChanged)
                    {
                        if (!SaveSmtpSettings(node, out err))
                        {
                            DialogUtils.ShowErrorDialog(dlg, err);
                        }
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
        }

        /// <summary>
        /// Opens the properties of one report; SetCurrentIter gives the dialog the row, so its save
        /// event can update that row's icon through SaveReportInfo.
        /// </summary>
        private void ShowReportPropertiesDialog(TreeIter iter, ReportInfo info)
        {
            using (ReportPropertiesDialog dlg = new ReportPropertiesDialog(string.Format(_("SpecificReportProperties"), info.Name), MainWindow, info))
            {
                try
                {
                    dlg.SetCurrentIter(iter);
                    dlg.SaveReportInfoEvent += new SaveReportInfoEventHandler(SaveReportInfo);
                    dlg.SendReportEvent += new SendReportEventHandler(OnSendReportNow);
                    ResponseType r = (ResponseType)dlg.Run();
                    string err;
                    if ((int)r == (int)ResponseType.Ok && dlg.InfoChanged)
                    {
                        if (!SaveReportInfo(info, iter, out err))
                        {
                            DialogUtils.ShowErrorDialog(dlg, err);
                        }
                    }
                }
                finally
                {
                    dlg.Destroy();
                }
            }
        }

        /// <summary>
        /// Asks the report server to mail the request now, sent as XML; the busy state is cleared
        /// before any error dialog appears.
        /// </summary>
        private void EmailReportNow(ReportRequest request)
        {
            try
            {
                StartBusySection(MainWindow);
                try
                {
                    GetRSXmlRpc().EmailReportNow(request.ToXml());
                }
                finally
                {
                    StopBusySection(MainWindow);
                }
            }
            catch (XmlRpcFaultException x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.FaultString);
            }
            catch (Exception x)
            {
                DialogUtils.ShowErrorDialog(MainWindow, x.Message);
            }
        }

        /// <summary>
        /// Acts only when the request list has focus and exactly one row is selected.
        /// </summary>
        private void OnEmailReportNow(object sender, EventArgs args)
        {
            if (entReportSchedulesList.Tree.IsFocus)
            {
                TreeModel model;
                TreePath[] selectedRows = entReportSchedulesList.Tree.Selection.GetSelectedRows(out model);
                if (selectedRows == null || selectedRows.Length != 1)
                    return;
                TreeIter iter;
                model.GetIter(out iter, selectedRows[0]);
                ReportRequest req = entReportSchedulesList.GetRequestForIter(model, iter);
                if (req != null)
                    EmailReportNow(req);
            }
        }

        /// <summary>
        /// The template list is checked first, then the request list; a template runs by its name,
        /// a request by its template and parameters.
        /// </summary>
        private void OnRunReportNow(object sender, EventArgs args)
        {
            if (!entTemplateList.Tree.IsFocus && !entReportSchedulesList.Tree.IsFocus)
                return;
            TreeModel model;
            TreeIter iter;
            if (entTemplateList.Tree.IsFocus)
            {
                entTemplateList.Tree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                ReportTemplate t = entTemplateList.GetTemplateForIter(model, iter);
                if (t != null)
                    RunReportNow(t);
            }
            else if (entReportSchedulesList.Tree.IsFocus)
            {
                TreePath[] selectedRows = entReportSchedulesList.Tree.Selection.GetSelectedRows(out model);
                if (selectedRows == null || selectedRows.Length != 1)
                    return;
                model.GetIter(out iter, selectedRows[0]);
                ReportRequest req = entReportSchedulesList.GetRequestForIter(model, iter);
                if (req != null)
                    RunReportNow(req);
            }
        }

        private void OnAddReportRequest(object sender, EventArgs e)
        {
            DoAddReportRequest();
        }

        /// <summary>
        /// Picks the wizard's start from the focused widget: the Enterprise root starts at the
        /// beginning, a category row at page 1 with CATEGORY set, a template row at page 2 with
        /// CATEGORY, TEMPLATE and DESCRIPTION set, and anything else at the wizard's default start.
        /// </summary>
        private void DoAddReportRequest()
        {
            TreeModel model;
            TreeIter iter;
            // The wizard is built before the focus checks, so an early return leaves it without
            // being destroyed.
            AddReportWizard wizard = new AddReportWizard(reportCategories, MainWindow, ResMan.GetString("CreateRequestTitle"), true);
            ReportCategory cat = null;
            if (rsTree.IsFocus)
            {
                rsTree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                TreePath path = rsStore.GetPath(iter);
                switch (path.Depth)
                {
                    case 1:
                        try
                        {
                            wizard.RunDialog();
                        }
                        finally
                        {
                            wizard.Destroy();
                        }
                        break;
                    case 2:
                        cat = (ReportCategory)model.GetValue(iter, 2);
                        try
                        {
                            wizard.WizardSettings.Add("CATEGORY", cat);
                            // Starting at page 1 skips category selection; starting at page 2 also
                            // skips template selection, because both are already known.
                            wizard.StartAtPage(1);
                            wizard.RunDialog();
                        }
                        finally
                        {
                            wizard.Destroy();
                        }
                        break;
                }
            }
            else if (entTemplateList.Tree.IsFocus)
            {
                entTemplateList.Tree.Selection.GetSelected(out model, out iter);
                if (iter.Equals(TreeIter.Zero))
                    return;
                ReportTemplate t = entTemplateList.GetTemplateForIter(model, iter);
                // The first category whose name equals the template's category is used.
                foreach (ReportCategory c in reportCategories)
                {
                    if (c.Name.Equals(t.Category))
                    {
                        cat = c;
                        break;
                    }
                }
                // If the template's category was not loaded as a tree row, no wizard is shown.
                if (cat == null)
                    return;
                try
                {
                    wizard.WizardSettings.Add("CATEGORY", cat);
                    wizard.WizardSettings.Add("TEMPLATE", t);
                    wizard.WizardSettings.Add("DESCRIPTION", t.Desc);
                    wizard.StartAtPage(2);
                    wizard.RunDialog();
                }
                finally
                {
                    wizard.Destroy();
                }
            }
            else
            {
                try
                {
                    wizard.RunDialog();
                }
                finally
                {
                    wizard.Destroy();
                }
            }
            // A null Request means the wizard was cancelled or did not produce a request.
            ReportRequest req = wizard.Request;
            // The new request is added to the request list and confirmed; when a focus branch
            // returned early this step is never reached.
            if (req != null)
            {
                entReportSchedulesList.AddReportRequest(req);
                DialogUtils.ShowInfoDialog(MainWindow, String.Format("Report '{0}' scheduled successfully", req.Name));
            }
        }

        /// <summary>
        /// Opens a request for editing in the wizard from its first page and, on OK, passes the
        /// edited copy to UpdateReportRequest along with the row's store iter.
        /// </summary>
        private void DoShowReportRequestProperties(TreeModel model, TreeIter iter)
        {
            ReportRequest req = entReportSchedulesList.GetRequestForIter(model, iter);
            // Readonly group admins may open only their own requests, matched by user name.
            if (AccountServerManager.ActiveUserIsReadonlyGroupAdmin)
            {
                var activeNS = GetActiveServerInfo();

                if (req.Username != activeNS.UserName)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, _("ReadonlyGroupAdminsCanOnlyModifyOwnReports"));
                    return;
                }
            }

            using (AddReportWizard wizard = new AddReportWizard(reportCategories, MainWindow, ResMan.GetString("ConfigureRequestTitle"), true))
            {
                try
                {
                    // The wizard edits a copy, so a failed save (Request null) leaves the row as it was.
                    wizard.Request = ReportRequest.ParseFromXml(req.ToXml());
                    wizard.StartAtPage(0);
                    int r = wizard.RunDialog();
                    if (r == (int)ResponseType.Ok && wizard.Request != null)
                    {
                        // The row's iter is one of the sorted model over the filter; the list updates its store.
                        TreeModelSort sorted = (TreeModelSort)model;
                        TreeIter storeIter = ((TreeModelFilter)sorted.Model).ConvertIterToChildIter(sorted.ConvertIterToChildIter(iter));
                        entReportSchedulesList.UpdateReportRequest(storeIter, wizard.Request);
                    }
                }
                finally
                {
                    wizard.Destroy();
                }
            }
        }

        private void OnDeleteReportRequest(object sender, EventArgs args)
        {
            DoDeleteReportRequest();
        }

        /// <summary>
        /// Deletes every selected request after an ownership check and a confirmation; one request
        /// is named in the prompt and several are counted, so three selected rows give
        /// DeleteAllRequestsPrompt with 3.
        /// </summary>
        private void DoDeleteReportRequest()
        {
            TreeModel model;
            TreePath[] selectedRows = entReportSchedulesList.Tree.Selection.GetSelectedRows(out model);
            if (selectedRows == null || selectedRows.Length == 0)
                return;

            // Enumerate each selected report request
            ReportRequest[] requests = new ReportRequest[selectedRows.Length];
            for (int i = 0; i < selectedRows.Length; i++)
            {
                TreePath path = selectedRows[i];
                TreeIter iter;
                model.GetIter(out iter, path);
                ReportRequest req = entReportSchedulesList.GetRequestForIter(model, iter);
                requests[i] = req;
            }

            // Requests are checked for ownership before confirmation, so a readonly group admin is
            // never asked about a delete that would be refused.
            if (AccountServerManager.ActiveUserIsReadonlyGroupAdmin)
            {
                var activeNS = GetActiveServerInfo();

                bool anyNonEditableReports = requests.Any(x => x.Username != activeNS.UserName);

                if (anyNonEditableReports)
                {
                    DialogUtils.ShowErrorDialog(MainWindow, _("ReadonlyGroupAdminsCanOnlyDeleteOwnReports"));
                    return;
                }
            }

            // Confirm deletion from the user.
            var result = requests.Length == 1
                       ? DialogUtils.ConfirmDialog(MainWindow, string.Format(_("DeleteReportPrompt"), requests[0].Name))
                       : DialogUtils.ConfirmDialog(MainWindow, string.Format(_("DeleteAllRequestsPrompt"), requests.Length));

            // Any answer but Yes, closing the prompt included, cancels the delete.
            if ((int)result != (int)ResponseType.Yes)
            {
                return;
            }

            // Convert to array of IDs to delete accompanying server
            var uidsToDelete = requests.Select(x => x.Uid).ToArray();

            try
            {
                // The requests are removed from the list only after the server deletes them; on a
                // fault the list stays unchanged.
                GetRSXmlRpc().DeleteReportRequests(uidsToDelete);
                entReportSchedulesList.RemoveReportRequests(uidsToDelete);
            }
            catch (XmlRpcFaultException e)
            {
                // A fault shows its code and text; any other error shows only its message.
                DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("FailedDeleteRequest2"), e.FaultCode, e.FaultString));
            }
            catch (XmlRpcException e)
            {
                DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("FailedDeleteRequest1"), e.Message));
            }
            catch (Exception e)
            {
                DialogUtils.ShowErrorDialog(MainWindow, string.Format(_("FailedDeleteRequest1"), e.Message));
            }
        }

        /// <summary>
        /// A new client is built for each call from the active server's current credentials, so
        /// changing the account takes effect on the next call.
        /// </summary>
        private static RSServiceXmlRpc GetRSXmlRpc()
        {
            AccountServerInfo currentAccountServerInfo = AccountServerManager.Instance.ActiveServer;
            return new RSServiceXmlRpc(GetActiveServerInfo().ReportServerIP, currentAccountServerInfo.UserName, currentAccountServerInfo.Password);
        }

        /// <summary>
        /// Builds a new account server client from the active server's address and credentials on
        /// each call; all Standard tree data goes through it.
        /// </summary>
        private static NSServiceXmlRPC GetXmlRpc()
        {
            AccountServerInfo info = AccountServerManager.Instance.ActiveServer;
            return new NSServiceXmlRPC(info.IpPort, info.UserName, info.Password, false);
        }

        /// <summary>
        /// Fetches the values for the report header keys from the account server.
        /// </summary>
        private static XmlRpcStruct FetchReportHeaders()
        {
            NSServiceXmlRPC x = GetXmlRpc();
            // Begin followed at once by End makes the call effectively synchronous, blocking the
            // UI thread.
            IAsyncResult res = x.BeginRefreshVariableValues(null, null, AccountServerKeys.ReportHeaderKeys);
            return x.EndRefreshVariableValues(res);
        }

        /// <summary>
        /// Fetches the values for the given report keys; OnRefresh passes a single key to refresh
        /// one row.
        /// </summary>
        private static XmlRpcStruct FetchReportDetails(string[] keys)
        {
            NSServiceXmlRPC x = GetXmlRpc();
            IAsyncResult res = x.BeginRefreshVariableValues(null, null, keys);
            return x.EndRefreshVariableValues(res);
        }

        /// <summary>
        /// Returns the server's reply string, or the fault or exception message; callers treat
        /// anything but "OK" as failure.
        /// </summary>
        private static string UpdateReportKeysOnServer(ReportsNode node)
        {
            try
            {
                XmlRpcStruct vars = ReportsNodeMapper.MapToXmlRpcStruct(node);
                return GetXmlRpc().setVariableValues(vars);
            }
            catch (XmlRpcFaultException x)
            {
                return x.FaultString;
            }
            catch (Exception x)
            {
                return x.Message;
            }
        }

        /// <summary>
        /// Same contract as UpdateReportKeysOnServer, sending one report's mapped values; 'OK'
        /// means success.
        /// </summary>
        private static string UpdateReportDetailsOnServer(ReportInfo info)
        {
            try
            {
                XmlRpcStruct vars = ReportInfoMapper.MapToXmlRpcStruct(info);
                return GetXmlRpc().setVariableValues(vars);
            }
            catch (XmlRpcFaultException x)
            {
                return x.FaultString;
            }
            catch (Exception x)
            {
                return x.Message;
            }
        }

        /// <summary>
        /// Runs when either side tree is mapped, but only the Standard tree's selection or root is
        /// considered.
        /// </summary>
        private void OnSideTreeMapped(object sender, EventArgs e)
        {
            // Auto-expanding before the main panel exists would fail, because ShowStdPanel needs
            // its content box.
            if (m_mainPanel == null)
                return;
            if (!autoloaded)
            {
                TreeModel model;
                TreeIter iter;
                stdTree.Selection.GetSelected(out model, out iter);
                // With nothing selected, the Standard root is expanded by default; for non-admins
                // this is also zero, so nothing is expanded.
                if (iter.Equals(TreeIter.Zero))
                {
                    iter = stdRootIter;
                }
                if (!iter.Equals(TreeIter.Zero))
                {
                    ExpandTreeRow(stdStore.GetPath(iter));
                    autoloaded = true;
                }
            }
        }

        /// <summary>
        /// Saves the node's SMTP settings and, when none remain, disables every scheduled Standard
        /// report; with three reports of which two are scheduled and one server update failing,
        /// both rows show disabled and the method returns false with the warning.
        /// </summary>
        private bool SaveSmtpSettings(ReportsNode node, out string error)
        {
            error = null;
            string ret = UpdateReportKeysOnServer(node);
            // The server returns the literal "OK" on success; any other string is treated as the
            // error text.
            if (!ret.Equals("OK"))
            {
                error = ret;
                return false;
            }
            bool sendsDisabled = true;
            // Without SMTP settings, reports cannot be mailed, so every scheduled standard report
            // is disabled; a failed server update is reported as a warning, but the local row is
            // still shown disabled.
            if (!node.SmtpSettingsExist)
            {
                // Only direct children of the Standard root are visited, one per report row.
                int limit = stdStore.IterNChildren(stdRootIter);
                for (int index = 0; index < limit; index++)
                {
                    TreeIter iter;
                    stdStore.IterNthChild(out iter, stdRootIter, index);
                    ReportInfo info = (ReportInfo)stdStore.GetValue(iter, 2);
                    if (info.Schedule.Frequency != StdReportFrequency.DISABLED)
                    {
                        info.Schedule.Frequency = StdReportFrequency.DISABLED;
                        ret = UpdateReportDetailsOnServer(info);
                        if (!ret.Equals("OK"))
                        {
                            sendsDisabled = false;
                        }
                        stdStore.SetValue(iter, 0, ImageStock.ReportDisabled.Name);
                    }
                }
            }
            // The General panel is refreshed whether or not a report update failed.
            generalPanel.Info = node;
            ShowStdPanel(_("General"), generalPanel);
            if (!sendsDisabled)
            {
                error = _("DisableReportsWarning");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the account server to test the stored SMTP settings; 'OK' means success, and any
        /// other reply, fault or exception becomes the error text.
        /// </summary>
        private static bool TestSmtpSettings(out string error)
        {
            error = null;
            try
            {
                string res = GetXmlRpc().testSmtp();
                if (!res.Equals("OK"))
                {
                    error = res;
                    return false;
                }
            }
            catch (XmlRpcFaultException x)
            {
                error = x.FaultString;
                return false;
            }
            catch (Exception x)
            {
                error = x.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the account server to mail the report with the given key now, with the same 'OK'
        /// contract as the SMTP test.
        /// </summary>
        private static bool OnSendReportNow(ReportInfo info, out string error)
        {
            error = null;
            try
            {
                string res = GetXmlRpc().mailReport(info.Key);
                if (!res.Equals("OK"))
                {
                    error = res;
                    return false;
                }
            }
            catch (XmlRpcFaultException x)
            {
                error = x.FaultString;
                return false;
            }
            catch (Exception x)
            {
                error = x.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Customizes the columns of the list on the current Enterprise page: page 0 is the
        /// template list, page 1 the request list.
        /// </summary>
        private void OnCustomizeColumns(object sender, EventArgs e)
        {
            if (rsNb != null)
            {
                int index = rsNb.Page;
                if (index == 0)
                {
                    entTemplateList.CustomizeColumns();
                }
                else if (index == 1)
                {
                    entReportSchedulesList.CustomizeColumns();
                }
            }
        }

        /// <summary>
        /// This handler only exists to make the top-level Reports menu action valid.
        /// </summary>
        private static void OnMainMenuDummy(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Saves first and updates the panel and row icon only after the server answers 'OK', so a
        /// failed save leaves the row icon as it was.
        /// </summary>
        private bool SaveReportInfo(ReportInfo info, TreeIter iter, out string error)
        {
            error = null;
            string ret = UpdateReportDetailsOnServer(info);
            if (!ret.Equals("OK"))
            {
                error = ret;
                return false;
            }
            reportPanel.Info = info;
            stdStore.SetValue(iter, 0, info.Enabled ? ImageStock.ReportEnabled.Name : ImageStock.ReportDisabled.Name);
            ShowStdPanel(info.Name, reportPanel);
            return true;
        }

        /// <summary>
        /// Looks up the localized string for key in the resource manager; most labels, titles and
        /// messages in this view go through it.
        /// </summary>
        public static string _(string key)
        {
            return ResMan.GetString(key);
        }
    }
}
