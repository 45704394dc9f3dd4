/*
 * Delegate type for a callback that receives an Exception and returns nothing.
 */
using System;

namespace com.garmevan.console.common;

public delegate void FailureHandler(Exception ex);
