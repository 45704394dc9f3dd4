/*
 * Delegate signatures for saving server info with its changed keys, adding a mirror server and
 * downloading a CRL; the bool ones also give back an error string.
 */
using System;
using System.Collections.Generic;
using com.garmevan.console.common;

namespace com.garmevan.console.storageview
{
    public delegate bool SaveInfoEventHandler(ServerInfo info, List<string> changedKeys, out string error);
    public delegate void AddMirrorServerEventHandler(object sender, EventArgs args);
    public delegate bool DownloadCrlEventHandler(out string error);
}
