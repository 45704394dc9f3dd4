/*
 * Builds a "Base Product" submenu for a GTK UI manager. MenuXml writes the menu layout, and
 * CreateMenuActions builds the matching ActionEntry objects. Both read the same fixed product
 * list, so each menuitem action name in the XML has an entry with the same name. Picking an item
 * calls the caller's callback with that product's numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gtk;
using com.garmevan.console.common;
using Action = System.Action;
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using AttributeUsageAttribute = System.AttributeUsageAttribute;
using Console = System.Console;
using DateTime = System.DateTime;
using EventArgs = System.EventArgs;
using IDisposable = System.IDisposable;
using IEnumerable = System.Collections.IEnumerable;
using Math = System.Math;
using String = System.String;

namespace accountsview
{
    public class BaseProductDef
    {
        public int ProductId { get; }

        public string DisplayName { get; }

        public BaseProductDef(int productId, string displayName)
        {
            this.ProductId = productId;
            this.DisplayName = displayName;
        }
    }

    public class BaseProductView
    {
        /// <summary>
        /// OrderBy is deferred, so the list is sorted by DisplayName again on each enumeration;
        /// MenuXml and CreateMenuActions therefore see the same alphabetical order. Ids must stay
        /// distinct, because each one becomes an action name.
        /// </summary>
        static readonly IEnumerable<BaseProductDef> Products = new List<BaseProductDef>
        {
            new BaseProductDef (130, "Machines"),
            new BaseProductDef (4, "Microsoft 365"),
            new BaseProductDef (5, "Google Workspace"),
            new BaseProductDef (120, "Azure Kubernetes"),
            new BaseProductDef (132, "Azure Virtual Machines"),
            new BaseProductDef (127, "Amazon Kubernetes"),
            new BaseProductDef (125, "Salesforce"),
            new BaseProductDef (108, "Xero"),
            new BaseProductDef (142, "QuickBooks"),
            new BaseProductDef (144, "Pipedrive"),
        }.OrderBy(p => p.DisplayName);

        static string MenuActionId => "SetBaseProduct";
        /// <summary>
        /// Example: the Xero entry gives "BaseProduct_108".
        /// </summary>
        static string GetBaseProductMenuActionId(BaseProductDef def) => $"BaseProduct_{def.ProductId}";

        public string MenuXml
        {
            get
            {
                var builder = new StringBuilder();
                // The outer menu uses the same action name as the first entry that
                // CreateMenuActions returns, which ties the submenu to that entry.
                builder.AppendLine($"<menu action='{MenuActionId}'>");
                foreach (var product in Products)
                {
                    builder.AppendLine($"<menuitem action='{GetBaseProductMenuActionId(product)}'/>");
                }


                builder.AppendLine("</menu>");
                return builder.ToString();
            }
        }
        public List<ActionEntry> CreateMenuActions(Action<object, EventArgs, int> setBaseProduct)
        {
            // The submenu's own entry comes first, followed by one entry per product; all of them
            // use the base-product icon.
            var list = new List<ActionEntry> ()
            {
                new ActionEntry (MenuActionId, ImageStock.GroupTypeBaseProduct.Name, "Base Product", "","", Utils.FixSubMenuItemHandler),
            };

            foreach (var product in Products)
            {
                list.Add(
                    new ActionEntry (
                        GetBaseProductMenuActionId(product),
                        ImageStock.GroupTypeBaseProduct.Name,
                        product.DisplayName,
                        "",
                        "",
                        (e, e2) => setBaseProduct(e, e2, product.ProductId))
                );
            }

            return list;
        }
    }
}
