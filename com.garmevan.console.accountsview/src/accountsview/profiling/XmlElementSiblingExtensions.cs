using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	/// <summary>Look-ups among the elements of a profile option.</summary>
	internal static class XmlElementSiblingExtensions
	{
		/// <summary>
		/// The first other child element of the element's parent with that name (for a type
		/// element, its option's Default), or null when there is none.
		/// </summary>
		public static XmlNode FindSibling(this XmlElement element, string name)
		{
			if (element.ParentNode == null)
			{
				return null;
			}
			foreach (XmlNode sibling in element.ParentNode.ChildNodes)
			{
				if (sibling != element && sibling.NodeType == XmlNodeType.Element && sibling.Name == name)
				{
					return sibling;
				}
			}
			return null;
		}
	}
}
