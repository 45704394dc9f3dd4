using System;
using System.Collections.Generic;
using System.Text;

using CookComputing.XmlRpc;

using com.garmevan.console.common;
using com.garmevan.console.framework;
using com.garmevan.console.guiutil;
using com.garmevan.rpc;

using Gtk;

namespace com.garmevan.console.accountsview
{
	public partial class AccountsView : ViewPlugin
	{
		private enum GroupSelectionType
		{
			NonSelected = 0,
			AdminGroup,
			BackupGroup,
			Invalid
		}

		private enum GroupSpecificDefaultCols
		{
			typeImage = 0,
			user,
			limit,
			dataProtected,
			dataProtectedAll,
			dataProtectedDup,
			savingLocalPerc,
			OnDisk,
			AccUsage,
			arcCount,
			lastBackupDate,
			createDate,
			enabled,
			overLimit,
			fsIP,
			version,
			plugins,
			lastBackupStatus,
			type,
			lastIP,
			fileFolderCount,
			dataSelected,
			filesSelected,
			savingLocalSize,
			mirrorEnabled,
			os,
			java,
			brand,
			guid,
			fsIpOverride,
			onDiskFootprint,
			archiveSize,
			archiveCount,
			lastArchiveDate,
			lastSearchDate,
			searchIndexedPerc,
			maxVersion,
			decomissioned,
			locale
		}

		private enum GroupSpecificMap
		{
			Account = 0,
			limit,
			enabled,
			type,
			onDisk,
			arcCount,
			filesSelected,
			mirrorEnabled,
			fileFolderCount,
			licences,
			overLimit,
			fsIP,
			lastIP,
			createDate,
			lastBackupDate,
			dataSelected,
			dataProtected,
			fsActivity,
			fsActivityPerc,
			licencingCombo,
			fsOK,
			cBriefSize,
			AccUsage,
			version,
			os,
			java,
			brand,
			guid,
			fsIpOverride,
			dataProtectedAll,
			dataProtectedDup,
			savingSize,
			savingPerc,
			rowNo,
			lastBackupStatus,
			lastBackupMessage,
			onDiskFootprint,
			archiveSize,
			archiveCount,
			lastArchiveDate,
			lastSearchDate,
			searchIndexedPerc,
			maxVersion,
			mirrorPriority,
			decomissioned,
			locale
		}

		private enum GroupSummaryDefaultCols
		{
			groupName = 0,
			limit,
			maxUsers,
			monthEnds,
			expiryDate,
			mirrorEnabled,
			enabled,
			type,
			updates,
			profiling,
			hsmEnabled,
			defAccSize,
			overSpill,
			maxVersion,
			groupLevel
		}

		internal enum GroupSummaryMap
		{
			groupName = 0,
			maxLimit,
			maxUsers,
			defAccountSize,
			monthEnds,
			groupEnabled,
			mirrorEnabled,
			hsmEnabled,
			autoUpdate,
			disabledDate,
			createKey,
			cert,
			profiling,
			eval,
			stockName,
			overSpill,
			adminGroup,
			groupPath,
			features,
			hasSearchCert,
			customStoragePools,
			groupGuid,
			groupId,
			maxVersion,
			groupLevel,
			company
		}

		private enum LeftTreeMap
		{
			imageStock = 0,
			groupName,
			groupTypePlus1,
			enabled,
			groupType,
			groupPath,
			groupId,
			prefFS,
			storagePoolId,
			level,
			groupCert,
			companyName
		}

		private enum Level
		{
			Invalid = 0,
			Root,
			AdminGroups,
			Groups,
			Agent
		}
	}

	public static class TreeModelExtensions
	{
		#region Find

		/// <summary>
		/// Returns the first top-level row matching the predicate, or TreeIter.Zero for an empty
		/// store. If nothing matches, the last row visited is returned rather than Zero, so callers
		/// must check the predicate again. Child rows are never visited.
		/// </summary>
		public static TreeIter Find(this TreeStore store, Predicate<TreeIter> predicate)
		{
			TreeIter iter;

			if (!store.GetIterFirst(out iter))
				return TreeIter.Zero;

			bool predicateResult = false;
			do {
				predicateResult = predicate(iter);
			} while (!predicateResult && store.IterNext(ref iter));

			return iter;
		}

		#endregion
	}

	/// <summary>
	/// Various utils used for Account creation and editing.
	/// </summary>
	public static class AccountUtils
	{
		/// <summary>
		/// Removes every occurrence of each listed string; for example, "a_b@c" becomes "abc". A
		/// null argument throws.
		/// </summary>
		public static string FilterAccountNameChars(string s)
		{
			foreach (string c in _illegalCharacters) {
				s = s.Replace(c, "");
			}

			return s;
		}

		/// <summary>
		/// Test a string to see if it is one of the illegal characters that are not permissable
		/// in MSP account names.
		/// </summary>
		/// <param name="s">The string to be tested</param>
		/// <returns><value>true</value> If the string is one of the illegal characters.</returns>
		public static bool AccountNameContainsIllegalCharacters(string s)
		{
			// Matches only when the whole argument equals one listed entry, so "a*" returns false.
			return Array.Exists(_illegalCharacters, c => c == s);
		}

		/// <summary>
		/// Given a validatation message containing possibly only token breaks (" "),
		/// this routine tokenizes this message into a dialog with bound partial display
		/// width.
		/// </summary>
		/// <param name="msg">The validation message to be gone through.</param>
		/// <param name="width">The width measure of the dialog box displaying the msg variable</param>
		/// <returns>A string containing the same message amended with newlines</returns>
		public static string AddLineBreaksToValidationMessage(string msg, int width)
		{
			// Width is counted in characters; a message no longer than it comes back unchanged.
			if (msg.Length <= width) {
				return msg;
			}

			//StringBuilder to amend new lines
			StringBuilder resultMsg = new StringBuilder(msg);

			//This variable oracles through the added removed spaces in length
			int insertedChars = 0;

			//Init these
			//current remaining length of the message
			int remainLength = msg.Length;
			// runningLengthSpaces is the index in the original message where the current line
			// starts. insertedChars is how far resultMsg has grown, and it shifts original indices into
			// resultMsg.
			int runningLengthSpaces = 0;

			//Go through the message until the remaining message fits within the dialog
			//most width
			while (remainLength > width) {
				//Where would the newline go if it has to
				int splitAt = runningLengthSpaces + width;
				//Identify how far there is to go to hit a token that can split
				int currentTokenBreak = msg.LastIndexOfAny(new char[] { ' ' }, splitAt);

				//We can as part of the splicing untill the current token break
				if (currentTokenBreak > runningLengthSpaces) {
					//Where would the newLine go if it has to
					int splicing = currentTokenBreak + insertedChars;
					//Cut the intended whitespace
					resultMsg.Remove(splicing, 1);
					//Insert new Environment based newline instead
					resultMsg.Insert(splicing, Environment.NewLine);

					//New running length
					runningLengthSpaces = currentTokenBreak + 1;

					//The newline replaced one space, so the buffer grew by its length less one
					insertedChars += Environment.NewLine.Length - 1;
				} else {
					//currentTokenBreak > runningLengthSpaces is not true
					//We need to quickly resort to splitting up splitting
					//the message as is
					int splicing = splitAt + insertedChars;
					//Insert new Environment based newline instead
					resultMsg.Insert(splicing, Environment.NewLine);

					//New running length

					runningLengthSpaces = splitAt;
					// Inserting a newline grows the buffer by its length; replacing a space grows it
					// by one less.
					insertedChars += Environment.NewLine.Length;
				}

				//recalculate length
				remainLength = msg.Length - runningLengthSpaces;
			}

			return resultMsg.ToString();
		}

		/// <summary>
		/// With no server given, the active account server supplies the URL and credentials.
		/// </summary>
		public static NSServiceXmlRPC GetNSServiceXmlRPC(ServerInfo accountServer = null)
		{
			if (accountServer == null) {
				accountServer = AccountServerManager.Instance.ActiveServer;
			}

			return new NSServiceXmlRPC(accountServer.Url, accountServer.UserName, accountServer.Password, false);
		}

		#region GetBackupGroupsPermissions

		/// <summary>
		/// Begins the call asynchronously so the caller can show progress through waitVisually.
		/// EndGetBackupGroupsPermissions still blocks until the result arrives, and with a null
		/// callback this is a plain blocking call.
		/// </summary>
		public static XmlRpcStruct[] GetBackupGroupsPermissions(string[] groupNames, Action<IAsyncResult> waitVisually)
		{
			NSServiceXmlRPC rpcProxy = GetNSServiceXmlRPC();
			IAsyncResult ar = rpcProxy.BeginGetBackupGroupsPermissions(groupNames);

			// Call db2 service to retrieve backup group permissions and
			// create UI
			waitVisually?.Invoke(ar);

			return rpcProxy.EndGetBackupGroupsPermissions(ar);
		}

		#endregion

		/// <summary>
		/// Entries are whole strings, not single characters; the backslash entry is a single
		/// backslash.
		/// </summary>
		private static string[] _illegalCharacters = new string[] {
			"*", "/", "\\", "<", ">", "|", "'", "\"", "?", ":", "_", "&", "#", "@", "!"
		};
	}
}
