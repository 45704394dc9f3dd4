/*
 * Numeric option type holding the range, unit label and multiplier that the number editor and
 * Option.ActualValue use. Bounds default to 0 and 65535 and the multiplier to 1 when the XML
 * element omits them.
 */
using System;
using System.Globalization;
using System.Xml;

namespace com.garmevan.console.accountsview.profiling
{
	public class IntegerType : OptionType{
		private readonly int min;
		private readonly int max = 65535;
		private readonly decimal  multiplier = decimal.One;
		private readonly string unit = string.Empty;

		public IntegerType(System.Xml.XmlElement el):base(el){
			// min and max are parsed with the current culture, but multiplier with the invariant
			// culture, so "0.5" works as a multiplier in any locale.
			if (el.HasAttribute("min")){
				min = Int32.Parse(el.GetAttribute("min"));
			}
			if (el.HasAttribute("max")){
				max = Int32.Parse(el.GetAttribute("max"));
			}
			if (el.HasAttribute("unit")){
				unit = el.GetAttribute("unit");
			}
			if (el.HasAttribute("multiplier")){
				multiplier = Decimal.Parse(
					el.GetAttribute("multiplier"),CultureInfo.InvariantCulture);
			}
		}
		/// <summary>
		/// Builds a type without XML; its name is always "integer", whatever type name the caller
		/// was handling.
		/// </summary>
		public IntegerType(int min,int max,string unit,int multiplier) : base("integer"){
			this.min = min;
			this.max = max;
			this.unit = unit;
			this.multiplier = multiplier;
		}
		
		public int Min{
			get{return min;}
		}
		public int Max{
			get{return max;}
		}
		public string Unit{
			get{return unit;}
		}
		public decimal Multiplier{
			get{return multiplier;}
		}
		public override OptionEditor Editor{
			get{return OptionEditor.NUMBER_EDITOR;}
		}
	
	}
}
