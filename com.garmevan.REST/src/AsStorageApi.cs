/*
 * Wraps the storage endpoints of an account server under the "api/storage" root. Each method
 * appends a relative path such as "pools" or "servers/{guid}/groups" to RequestUri and sends it
 * through the inherited call helpers. Writes first set Method and a serialized body on the
 * instance and only then make the call, so these settings are shared instance state and must be in
 * place before each request. Reads return the deserialized pools, regions or backup groups, and
 * AddStoragePool takes the new pool's id from the response's Location header.
 */
using System.Collections.Generic;
using System.Net;

namespace com.garmevan.REST
{
    public class AsStorageApi : Base
    {
        public AsStorageApi(console.common.ServerInfo accountServer)
            : base(accountServer)
        {
        }

        protected override string ApiRoot => "api/storage";

        public Structs.StoragePool GetStoragePool(int id)
        {
            var url = RequestUri + "pools/" + id;

            return DoApiCall<Structs.StoragePool>(url);
        }

        public IEnumerable<Structs.StoragePool> GetStoragePools()
        {
            var url = RequestUri + "pools";

            var collection = DoApiCall<IEnumerable<Structs.StoragePool>>(url);

            return collection;
        }

        public IEnumerable<console.common.RegionProperties> GetRegions()
        {
            var url = RequestUri + "regions";

            var collection = DoApiCall<IEnumerable<console.common.RegionProperties>>(url);

            return collection;
        }

        /// <summary>
        /// Returns the id that the server assigned to the created pool. It does not read that id
        /// from a response body.
        /// </summary>
        public int AddStoragePool(Structs.StoragePool pool)
        {
            var url = RequestUri + "pools";

            Method = "POST";
            Serialize(pool);

            string location;
            // Only the Location header is copied out inside the using block, so the response is
            // disposed before the header text is parsed.
            using (var response = DoApiCallAndGetResponse(url))
                location = response.Headers[HttpResponseHeader.Location];

            // Keeps the text after the last slash, so a Location of ".../pools/42" gives "42".
            // With no slash, LastIndexOf gives -1, the start index becomes 0 and the whole header
            // is kept.
            var intText = location.Substring(
                location.LastIndexOf("/", System.StringComparison.Ordinal) + 1);

            int newId;
            // A non-numeric tail such as "42?x=1" fails TryParse and becomes an
            // ApplicationException that carries the text.
            if (!int.TryParse(intText, out newId))
            {
                throw new System.ApplicationException("Unable to parse new Storage Pool Id: " + intText);
            }

            return newId;
        }

        public void UpdateStoragePool(Structs.StoragePool pool)
        {
            // The target URL comes from the pool's own Id, so the pool passed in must already
            // carry the id of an existing pool.
            var url = RequestUri + "pools/" + pool.Id;

            Method = "PUT";
            Serialize(pool);

            DoApiCall(url);
        }

        public bool ChangeStoragePoolPassword(int id, string oldPassword, string newPassword)
        {
            var url = RequestUri + $"pools/{id}/password";

            Method = "PUT";

            var passwordChange = new Structs.StoragePoolPasswordChange
            {
                oldPassword = oldPassword,
                newPassword = newPassword
            };
            Serialize(passwordChange);

            // Only 200 counts as success, so any other status the helper returns, even 204, gives
            // false.
            using (var response = DoApiCallAndGetResponse(url))
                return response.StatusCode == HttpStatusCode.OK;
        }

        public bool CheckStoragePoolPassword(int id, string password, out string statusDescription)
        {
            var url = RequestUri + $"pools/{id}/password/challenge";

            Method = "PUT";

            var passwordChallenge = new Structs.StoragePoolPasswordChallenge { currentPassword = password };
            Serialize(passwordChallenge);

            // statusDescription is filled from the response whatever the status, so the caller
            // gets the server's text on failure as well as on success.
            using (var response = DoApiCallAndGetResponse(url))
            {
                statusDescription = response.StatusDescription;
                return response.StatusCode == HttpStatusCode.OK;
            }
        }

        public void DeleteStoragePool(int id)
        {
            var url = RequestUri + "pools/" + id;

            Method = "DELETE";

            DoApiCall(url);
        }

        public IEnumerable<Structs.BackupGroup> GetStoragePoolGroups(int poolId)
        {
            var url = RequestUri + "pools/" + poolId + "/groups";

            var collection = DoApiCall<IEnumerable<Structs.BackupGroup>>(url);

            return collection;
        }

        public IEnumerable<Structs.BackupGroup> GetStorageServerGroups(string serverGuid)
        {
            var url = RequestUri + "servers/" + serverGuid + "/groups";

            var collection = DoApiCall<IEnumerable<Structs.BackupGroup>>(url);

            return collection;
        }
    }
}
