/*
 * Holds one attribute name and the value paired with it, through plain get and set properties that
 * do no checks.
 */
using System;

namespace Zalsalin.XMLHTMLConversion
{
	public class AttributeAddition
	{
		private string _attribute;

		private string _value;

		public String Attribute
		{
			get
			{
				return _attribute;
			}
			set
			{
				_attribute = value;
			}
		}

		public String Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;
			}
		}
	}
}
