/*
 * Identifies a snapshot by account guid and snapshot date, so it can be used as a dictionary key
 * and for sorting. Ordering compares the guid first and looks at the date only on a tie. Hashing
 * is taken from the guid and date strings joined together.
 */
using System;

namespace com.garmevan.console.snapshots
{
	class SnapshotKey : IEquatable<SnapshotKey>, IComparable<SnapshotKey>
	{
		private readonly string _accountGuid;
		private readonly string _snapshotDate;

		public SnapshotKey(string accountGuid, string snapshotDate)
		{
			_accountGuid = accountGuid;
			_snapshotDate = snapshotDate;
		}
		public int CompareTo(SnapshotKey other)
		{
			if (other == null)
			{
				return 1;
			}
			// With a null own guid, compare is null and the result is 1; with equal guids, dates
			// "a" and "b" give a negative value.
			var compare = _accountGuid?.CompareTo(other._accountGuid);
			if (compare == 0)
			{
				compare = _snapshotDate?.CompareTo(other._snapshotDate);
			}
			return compare ?? 1;
		}
		public override bool Equals(object right)
		{
			if (ReferenceEquals(this, right))
			{
				return true;
			}
			return Equals(right as SnapshotKey);
		}
		public bool Equals(SnapshotKey right)
		{
			return GetHashCode() == right?.GetHashCode();
		}
		/// <summary>
		/// Compares the two fields directly as ordinal strings, without building a second key.
		/// </summary>
		public bool Equals(string accountGuid, string snapshotDate)
		{
			if (_accountGuid != accountGuid)
			{
				return false;
			}
			if (_snapshotDate != snapshotDate)
			{
				return false;
			}
			return true;
		}
		public override int GetHashCode()
		{
			return (_accountGuid + _snapshotDate).GetHashCode();
		}
		public static bool operator ==(SnapshotKey left, SnapshotKey right)
		{
			// A null left side is equal only to null.
			return left?.Equals(right) ?? ReferenceEquals(right, null);
		}
		public static bool operator !=(SnapshotKey left, SnapshotKey right)
		{
			return !(left == right);
		}
	}
}
