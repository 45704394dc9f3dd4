namespace com.garmevan.console.accountsview
{
	/// <summary>The column number of a TreeViewColumnsEnum member, for the store calls that take an int.</summary>
	internal static class TreeViewColumnsEnumExtensions
	{
		public static int ToInt(this AccountsView.TreeViewColumnsEnum column)
		{
			return (int)column;
		}
	}
}
