namespace com.garmevan.console.common;

/// <summary>
/// Generic Delegate to support calls to functions with ref and out parameters.
/// </summary>
/// <param name="parameters">Generic array containing all parameters required for the call.</param>
public delegate void CheckedCall(params object[] parameters);
