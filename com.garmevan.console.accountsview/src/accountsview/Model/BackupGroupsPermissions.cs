/*
 * Fetches the backup-group permissions for one group path and keeps the last fetched array in
 * Data. The account server info is checked for the right first. Without that right no call is
 * made, and Data keeps whatever it held before.
 */
using System;
using com.garmevan.console.common;
using CookComputing.XmlRpc;

namespace com.garmevan.console.accountsview.Model
{
    public class BackupGroupsPermissions
    {
        private readonly String _groupPath;
        private readonly AccountServerInfo _nsi;
        private readonly Action<IAsyncResult> _waitVisually;
        public BackupGroupsPermissions(String groupPath, AccountServerInfo nsi, Action<IAsyncResult> waitVisually)
        {
            _groupPath = groupPath;
            _nsi = nsi;
            _waitVisually = waitVisually;
        }
        public XmlRpcStruct[] Data { get; private set; }
        public XmlRpcStruct GetPermissions()
        {
            if (_nsi.UserHasRight("service.GetBackupGroupsPermissions"))
                Data = AccountUtils.GetBackupGroupsPermissions(new[] { _groupPath }, _waitVisually);
            // Only a result holding exactly one struct is returned. A null, empty or longer array
            // yields null.
            return Data?.Length == 1 ?
                Data[0] :
                null;

        }
    }
}
