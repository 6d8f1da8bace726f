/*
 * Builds the HTML start tag for an element from a ConversionItem. The parts are appended in this
 * order: the item's opening text, attributes taken from processing instructions, mapped XML
 * attribute values, next-change markup, fixed attribute additions, the style class, and finally
 * ">". The interface's attachment methods do nothing here.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Xml;
using Zalsalin.XMLHTMLConversion.CSS;
using Zalsalin.XMLHTMLConversion.CSS.Selector;

#pragma warning disable 1584,1711,1572,1581,1580

namespace Zalsalin.XMLHTMLConversion
{
	/////////////////////////////////////////////////////////////////////////////
	// default datatype conversion. Based on element rules.
	/////////////////////////////////////////////////////////////////////////////
	class DefaultConversionProcessor : IXmlCustomProcessor
	{
		/////////////////////////////////////////////////////////////////////////////
		// Constructor
		/////////////////////////////////////////////////////////////////////////////
		public DefaultConversionProcessor()
		{
			// nothing needed
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// returns the user defined value for this processor
		/////////////////////////////////////////////////////////////////////////////
		public string GetProcessorName()
		{
			// Returns a fixed name made of the namespace and the class name joined by a comma.
			return("Zalsalin.XMLHTMLConversion, " + "DefaultConversionProcessor");
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// doesn't apply to this processor
		/////////////////////////////////////////////////////////////////////////////
		public void SetAttachmentPath(string thePath)
		{
			// Specific to image processor
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// doesn't apply to this processor
		/////////////////////////////////////////////////////////////////////////////
		public void ClearAttachmentList()
		{
			// Specific to image processor
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// doesn't apply to this processor
		/////////////////////////////////////////////////////////////////////////////
		public Collection<string> GetAttchmentFileNames()
		{
			// No attachments are tracked, and callers get null rather than an empty collection.
			return null;
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// returns the conversion HTML (full series of HTML attributes for the element)
		/////////////////////////////////////////////////////////////////////////////
		public string ConvertToHtml(ElementConverter converter, ConversionItem conversionItem, XmlDocument doc, ref XmlElement ele)
		{
			StringBuilder html = new StringBuilder(1024);

			// Everything appended after this text is attribute text, and ">" is added only at the
			// very end.
			html.Append(conversionItem.Hmtl);

			html.Append(converter.ConvertPIsToAttributes(ele));

			if (conversionItem.AttributeConversions != null &&
				conversionItem.AttributeConversions.Count > 0)
			{
				for (int i = 0; i < conversionItem.AttributeConversions.Count; i++)
				{
					AttributeConversion attConversion = conversionItem.AttributeConversions[i];
					// GetAttribute returns an empty string for a missing attribute, so missing and
					// empty values are both skipped.
					string attValue = ele.GetAttribute(attConversion.Xml);

					if (attValue != null &&
						attValue.Length > 0)
					{
						// SecurityElement.Escape turns <, >, &, " and ' into entities, so the
						// value stays inside its quotes.
						html.Append(" " + attConversion.Html + "=\"" + System.Security.SecurityElement.Escape(attValue) + "\"");					
					}
				}				
			}		

			NextChangeConversion nextChangeConverter = converter.GetNextChangeConverter();
			if (nextChangeConverter != null)
			{
				html.Append(nextChangeConverter.ConvertNextChange(ele));
			}

			if (conversionItem.AttributeAdditions != null &&
				conversionItem.AttributeAdditions.Count > 0)
			{
				for (int i = 0; i < conversionItem.AttributeAdditions.Count; i ++)
				{
					AttributeAddition attAddition = conversionItem.AttributeAdditions[i];
					// An addition is written only when both its name and its value are non-empty.
					if (attAddition.Attribute != null &&
						attAddition.Attribute.Length > 0 &&
						attAddition.Value != null &&
						attAddition.Value.Length > 0)
					{
						html.Append(" " + attAddition.Attribute + "=\"" + attAddition.Value + "\"");
					}
				}
			}

			html.Append(converter.GetStyleClass(ele));
			// Only the start tag is produced here; no end tag is written.
			html.Append(">");
			return html.ToString();
		}
	}
}
