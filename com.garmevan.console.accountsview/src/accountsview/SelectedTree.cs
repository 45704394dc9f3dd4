/*
 * Names two trees plus None, fixed at 0, 1 and 2.
 */
namespace com.garmevan.console.accountsview
{
	public enum SelectedTree
	{
		None			=0,
		LeftTree		=1,
		GroupSummary	=2
	};
}
