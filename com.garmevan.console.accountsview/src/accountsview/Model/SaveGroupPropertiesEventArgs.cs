/*
 * Pairs the group data being saved with a Cancel flag.
 */
using System;
using CookComputing.XmlRpc;
namespace com.garmevan.console.accountsview.Model
{
    public class SaveGroupPropertiesEventArgs
    {
        public GroupData GroupData;
        public Boolean Cancel;
    }
}
