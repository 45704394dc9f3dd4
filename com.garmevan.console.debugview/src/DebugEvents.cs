/*
 * Carries batches of colored debug lines from the polling connection to the panel. DebugEvents is
 * a typed list of DebugEvent message and color pairs, handed over inside DebugEventArgs. An empty
 * batch serves as the signal to clear the view.
 */
#region Using Directives
using System;
using System.Collections;
using Gdk;
using static com.garmevan.console.common.Utils;
#endregion

namespace com.garmevan.console.debugview;

public class DebugEventArgs : EventArgs
{
  #region Constructors
  public DebugEventArgs(DebugEvents events)
  {
    Events = events;
  }
  #endregion

  #region Fields
  public readonly DebugEvents Events;
  #endregion
}
public class DebugEvents : CollectionBase
{
  #region Properties
  public DebugEvent this[int index] => (DebugEvent)List[index];

  #endregion

  #region Methods
  public int Add(DebugEvent value)
  {
    return List.Add(value);
  }
  #endregion
}
public class DebugEvent
{
  public readonly string Message;
  public readonly Color Color;

  public DebugEvent(string message, Color color)
  {
    Message = message;
    Color = color;
  }
}
