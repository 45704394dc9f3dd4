/*
 * Shows one server's debug log in a read-only TextView and owns the DebugInfoConnection that feeds
 * it. Batches arrive in OnDebugMessageEvent on the GTK main thread. An empty batch clears the
 * buffer; any other batch is appended as colored lines after the oldest lines are trimmed. The
 * context menu is rebuilt to offer auto-scroll, go-to-account, flush, and a filter that either
 * highlights matching lines or hides the others through text tags. Scrolling is deferred:
 * ScrollToBottom sets a flag that HandleIdle acts on.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using Gdk;
using GLib;
using Gtk;
using NLog;
using static com.garmevan.console.common.Utils;
using SaveLayoutDialog = com.garmevan.console.guiutil.SaveLayoutDialog;
#endregion

namespace com.garmevan.console.debugview;

public class DebugInfoPanel : ScrolledWindow
{
  /// <summary>
  /// Line budget checked before a batch is appended, so the buffer can exceed it by up to one
  /// batch.
  /// </summary>
  public const int MaxLineCount = 200;

  #region Constructors
  public DebugInfoPanel(ServerInfo serverInfo, DebugView debugView)
  {
    this.serverInfo = serverInfo;
    this.parentdebugView = debugView;
    textView = new TextView();
    textView.PopulatePopup += new PopulatePopupHandler(PopulatePopupHandler);
    textView.Editable = false;
    textView.CursorVisible = false;
    textView.WrapMode = WrapMode.None;
    Add(textView);
  }

  /// <summary>
  /// Keeps auto-scroll in step with the menu check item; HandleIdle does not scroll while it is
  /// off.
  /// </summary>
  private void ToggleAutoScrolling(object sender, EventArgs e)
  {
    isScrollingEnabled = (sender as CheckMenuItem).Active;
  }
  #endregion

  #region Properties

  public ServerInfo ServerInfo => serverInfo;

  public string DisplayName
  {
    get
    {
      // The account-prefixed name is worked out on each read, and the other output is discarded.
      GetServerDisplayInfo(serverInfo, ServerPrependStyle.AccountName, out string _, out string displayName);
      return displayName;
    }
  }
  #endregion

  #region Events Handlers

  /// <summary>
  /// Removes seven of the text view's default popup entries by their position from the end, so it
  /// relies on the count and order of those entries. It then appends the panel's own items.
  /// </summary>
  private void PopulatePopupHandler(object o, PopulatePopupArgs args)
  {
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 1]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 2]);
    args.Menu.Remove(args.Menu.Children[args.Menu.Children.Length - 3]);

    SeparatorMenuItem sep = new();
    args.Menu.Append(sep);
    sep.ShowAll();

    // The check item reflects the current field each time, because the menu is rebuilt on every
    // popup.
    CheckMenuItem checkMenu = new("Auto-scroll");
    checkMenu.Active = isScrollingEnabled;
    checkMenu.Toggled += new EventHandler(ToggleAutoScrolling);
    args.Menu.Append(checkMenu);
    checkMenu.ShowAll();

    ImageMenuItem goToAccountMenu = new("Go To Account");
    goToAccountMenu.Activated += new EventHandler(OnGoToAccount);
    args.Menu.Append(goToAccountMenu);
    goToAccountMenu.ShowAll();

    // Clear...
    MenuItem clearMenu = new ImageMenuItem("Flush buffer");
    clearMenu.Activated += new EventHandler(menuClear_Activated);
    args.Menu.Append(clearMenu);
    clearMenu.ShowAll();

    // Filter
    if (filtered)
    {
      // When filtering is on, the item shows the active filter text.
      clearMenu = new CheckMenuItem("Filtered [" + filter + "]");
    }
    else
    {
      clearMenu = new CheckMenuItem("Filter...");
    }

    if (filtered)
    {
      // Runs before menuFilter_Activated is attached, so it sets the check mark without toggling
      // the filter.
      clearMenu.Activate();
    }

    clearMenu.Activated += new EventHandler(menuFilter_Activated);
    args.Menu.Append(clearMenu);
    clearMenu.ShowAll();
  }

  private void OnGoToAccount(object sender, EventArgs e)
  {
    // Does nothing without a selection. The selected text, hidden characters included, is passed
    // to the DebugView.
    bool validSelection = textView.Buffer.GetSelectionBounds(out TextIter start, out TextIter end);
    if (!validSelection)
    {
      return;
    }

    string selectedText = textView.Buffer.GetText(start, end, true);
    parentdebugView.GoToAccount(selectedText);
  }

  /// <summary>
  /// Toggles filtering. Turning it on opens FilterTextDialog prefilled with the last settings and
  /// keeps whatever was entered even on cancel; only OK tags the existing lines, and cancel
  /// switches filtering back off. Turning it off removes both tags from the table, which removes
  /// them from all text, and requests a scroll to the bottom.
  /// </summary>
  private void menuFilter_Activated(object sender, EventArgs e)
  {
    textView.Buffer.BeginUserAction();
    filtered = !filtered;
    if (filtered)
    {
      FilterTextDialog dialog = new("Filter / Highlight text", parentdebugView.MainWindow)
      {
        entText =
        {
          Text = filter
        }
      };

      dialog.radioHighlight.Active = highLight;
      dialog.chkIgnoreCase.Active = strComparison == StringComparison.OrdinalIgnoreCase;
      ResponseType response = (ResponseType)dialog.Run();
      filter = dialog.entText.Text;
      highLight = dialog.radioHighlight.Active;
      strComparison = dialog.chkIgnoreCase.Active ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      dialog.Destroy();

      if (response == ResponseType.Ok)
      {
        invisibleTag = new("Invisible")
        {
          Invisible = true
        };
        textView.Buffer.TagTable.Add(invisibleTag);

        highLightTag = new("HighLight")
        {
          Background = "lightgreen"
        };
        textView.Buffer.TagTable.Add(highLightTag);

        // Each line runs from its start to the start of the next line, or to the buffer end for
        // the last line, so its newline is tagged with it.
        for (int i = 0; i < textView.Buffer.LineCount; i++)
        {
          TextIter start = textView.Buffer.GetIterAtLine(i);
          TextIter end = textView.Buffer.LineCount == i + 1 ? textView.Buffer.EndIter : (textView.Buffer.GetIterAtLine(i + 1));
          string text = textView.Buffer.GetText(start, end, false);

          if (!DoApplyTag(text, filter, highLight, strComparison))
          {
            continue;
          }

          TextTag tagToApply = highLight ? highLightTag : invisibleTag;
          textView.Buffer.ApplyTag(tagToApply, start, end);
        }
      }
      else
      {
        // Clear filter
        filtered = false;
      }
    }
    else
    {
      textView.Buffer.TagTable.Remove(invisibleTag);
      textView.Buffer.TagTable.Remove(highLightTag);
      ScrollToBottom();
    }

    textView.Buffer.EndUserAction();
  }

  /// <summary>
  /// In highlight mode, lines that contain the search text are tagged; in hide mode, lines that do
  /// not. For example, "Disk full" searched for "disk" with case ignored is highlighted, or left
  /// visible in hide mode. An empty search matches every line.
  /// </summary>
  private static bool DoApplyTag(string text, string search, bool highlight, StringComparison comp)
  {
    bool found = text.IndexOf(search, comp) != -1;

    return highlight ? found : !found;
  }

  private void menuClear_Activated(object sender, EventArgs e)
  {
    textView.Buffer.Clear();
  }

  public void CopyAllToClipboard()
  {
    string all = textView.Buffer.Text;
    CopyStringToClipboard(all);
  }
  #endregion

  #region Methods

  public void Restart()
  {
    Stop();
    Clear();
    Start();
  }

  protected override bool OnMapEvent(Event evnt)
  {
    bool ret = base.OnMapEvent(evnt);

    ScrollToBottom();
    return ret;
  }

  /// <summary>
  /// Handles the connection's batches, which already arrive on the GTK main thread; an empty batch
  /// clears the buffer.
  /// </summary>
  private void OnDebugMessageEvent(object sender, DebugEventArgs e)
  {
    try
    {
      TextBuffer buffer = textView.Buffer;

      if (e.Events.Count == 0)
      {
        // Clear buffer
        buffer.Clear();
        return;
      }

      buffer.BeginUserAction();
      try
      {
        if (buffer.LineCount > MaxLineCount)
        {
          TextIter start = buffer.GetIterAtLine(0);
          TextIter end = buffer.GetIterAtLine(buffer.LineCount - MaxLineCount);
          buffer.Delete(ref start, ref end);
        }

        TextIter iter = buffer.EndIter;
        // Every message except the first one into an empty buffer gets a leading newline, so the
        // buffer never ends with a newline.
        bool needEndOfLine = buffer.Text != string.Empty;
        foreach (DebugEvent debugEvent in e.Events)
        {
          string text = debugEvent.Message;
          // A lone "-" is shown as a horizontal rule of dashes.
          if (text == "-")
          {
            text = "--------------------------------------------------------------------------------------------------";
          }

          if (needEndOfLine)
          {
            text = "\n" + text;
          }
          else
          {
            needEndOfLine = true;
          }

          TextTag tagClass;
          // While filtering, messages that DoApplyTag selects get the filter tag, recolored with
          // their own color. All other messages use one cached anonymous tag per color from
          // TxtTags.
          if (filtered && DoApplyTag(text, filter, highLight, strComparison))
          {
            tagClass = highLight ? highLightTag : invisibleTag;
            tagClass.ForegroundGdk = debugEvent.Color;
            buffer.TagTable.Add(tagClass);
          }
          else if (!TxtTags.TryGetValue(debugEvent.Color, out tagClass))
          {
            tagClass = new(null)
            {
              ForegroundGdk = debugEvent.Color
            };

            TxtTags.Add(debugEvent.Color, tagClass);
          }

          buffer.TagTable.Add(tagClass);
          buffer.InsertWithTags(ref iter, text, tagClass);
        }
      }
      finally
      {
        buffer.EndUserAction();
      }

      // Exceptions here are logged and not passed on into the GTK main loop.
      ScrollToBottom();
    }
    catch (Exception ex)
    {
      logger.ErrorException(ex.Message, ex);
    }
  }

  /// <summary>
  /// Only marks a scroll as pending; the scroll itself happens in HandleIdle.
  /// </summary>
  public void ScrollToBottom()
  {
    scrollNeeded = true;
  }

  /// <summary>
  /// Scrolls to the last line when a scroll is pending, the buffer has lines and auto-scroll is on.
  /// The flag stays set while auto-scroll is off, so turning it back on scrolls on the next call.
  /// </summary>
  public void HandleIdle()
  {
    int lines = textView.Buffer.LineCount;
    if (scrollNeeded && lines > 0 && isScrollingEnabled)
    {
      textView.ScrollToIter(textView.Buffer.GetIterAtLine(lines - 1), 0, true, 0, 1);
      scrollNeeded = false;
    }
  }

  /// <summary>
  /// The connection and its handler are created on the first Start and again after each Stop.
  /// Calling Start on a running connection has no effect.
  /// </summary>
  public void Start()
  {
    if (connection == null)
    {
      connection = new(serverInfo);
      connection.OnDebugMessage += new DebugMessageEventHandler(OnDebugMessageEvent);
    }

    connection.Start();
  }

  /// <summary>
  /// Discards the connection, so a later Start builds a fresh one with a new subscription.
  /// </summary>
  public void Stop()
  {
    if (connection == null)
    {
      return;
    }

    connection.Stop();
    connection = null;
  }

  public void Clear()
  {
    if (textView.Buffer.LineCount > 0)
    {
      textView.Buffer.Clear();
    }
  }

  public void EnsureVisible()
  {
    textView.Visible = true;
    Visible = true;
  }
  #endregion

  #region Fields

  private static readonly Logger logger = LogManager.GetCurrentClassLogger();
  private readonly DebugView parentdebugView;
  /// <summary>
  /// Tags keyed by color and reused across batches, so each color gets a single tag.
  /// </summary>
  public readonly Dictionary<Color, TextTag> TxtTags = new(10);
  private readonly ServerInfo serverInfo;
  private readonly TextView textView;
  private DebugInfoConnection connection;
  private bool filtered;
  private bool highLight;
  private TextTag highLightTag;
  private TextTag invisibleTag;
  private bool scrollNeeded;
  /// <summary>
  /// Last filter text, kept after filtering is turned off and used to prefill the dialog.
  /// </summary>
  private string filter = string.Empty;
  private StringComparison strComparison = StringComparison.OrdinalIgnoreCase;
  private bool isScrollingEnabled = true;
  private Tooltips tooltips = new();
  #endregion
}
