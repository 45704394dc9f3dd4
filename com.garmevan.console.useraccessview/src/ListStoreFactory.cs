/*
 * Builds a sortable three-column ListStore from a tenant list: the tenant object, an indented name
 * and an indented base URL. Each tenant's direct children are appended right after it, but
 * grandchildren are not visited. The store starts sorted ascending on the name column. The default
 * sort and every column's sort use TreeModelHelpers.OnDefaultCompare.
 */
using System.Collections.Generic;
using com.garmevan.console.common;
using static com.garmevan.REST.AsAccessTenantsApi;
using Gtk;

namespace com.garmevan.console.useraccessview;

public static class ListStoreFactory
{
    public static ListStore CreateTenantStore(IEnumerable<DtoTenantGet> tenants)
    {
        ListStore newStore = new(typeof(DtoTenantGet), typeof(string), typeof(string)) {DefaultSortFunc = TreeModelHelpers.OnDefaultCompare};
        newStore.SetSortColumnId(1, SortType.Ascending);

        for (int i = 0; i < newStore.NColumns; i++)
        {
            newStore.SetSortFunc(i, TreeModelHelpers.OnDefaultCompare);
        }

        foreach (DtoTenantGet tenant in tenants)
        {
            // The four leading spaces are stored in the cell text itself. Because the store is
            // sorted on column 1, where a row ends up is decided by its name, not by the order it
            // was appended.
            newStore.AppendValues(tenant, "    " + tenant.Name, "    " + tenant.BaseUrl);

            if (tenant.Children is not null)
            {
                foreach (DtoTenantGet child in tenant.Children)
                {
                    newStore.AppendValues(child, "    " + child.Name, "    " + child.BaseUrl);
                }
            }
        }

        return newStore;
    }
}
