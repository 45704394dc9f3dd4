/*
 * Helpers that walk the rows of a Gtk tree or list store and call a callback on each row with
 * shared user data. A false return from the callback stops the walk.
 */
using Gtk;

namespace com.garmevan.console.backupagentsview
{
    /// <summary>
    /// Summary description for TreeUtil.
    /// </summary>
    public class TreeUtil
	{
		/// <summary>
		/// Pre-order, depth-first: func sees iter itself first, then each descendant. A false
		/// return prunes only that node's subtree; its siblings are still visited.
		/// </summary>
		public static void ForAllChildren(TreeIterFunc func, TreeStore store, TreeIter iter, object userData)
		{
            if (!func(iter, userData))
            {
                return;
            }
			TreeIter child;
			if (store.IterChildren(out child,iter))
			{
				do 
				{
					ForAllChildren(func, store, child, userData);
				} while (store.IterNext(ref child) == true);
			}
		}
        /// <summary>
        /// Visits only the direct children of iter, not iter itself. A false return ends the whole
        /// loop.
        /// </summary>
        public static void ForChildren(TreeIterFunc func, TreeStore store, TreeIter iter, object userData)
        {
            TreeIter child;
            if (store.IterChildren(out child, iter))
            {
                do
                {
                    if (!func(child, userData))
                    {
                        return;
                    }
                } while (store.IterNext(ref child) == true);
            }
        }
        /// <summary>
        /// Visits each top-level row from the first one and stops at the first false return.
        /// Returns at once on an empty store.
        /// </summary>
        public static void ForNodes(TreeIterFunc func, ListStore store, object userData)
        {
            TreeIter first;
            if (store.GetIterFirst(out first))
            {
                do
                {
                    if (!func(first, userData))
                    {
                        return;
                    }
                } while (store.IterNext(ref first) == true);
            }
        }
	}
}
