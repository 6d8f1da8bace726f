using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Xml;
using System.IO;

namespace Zalsalin.XMLHTMLConversion
{
	/////////////////////////////////////////////////////////////////////////////
	// Class
	// Handles Image conversions
	/////////////////////////////////////////////////////////////////////////////
	class ImageConversionProcessor : IXmlCustomProcessor
	{
		Collection<string> fileNames = new Collection<string>();
		private string attachmentPath = "";

		/////////////////////////////////////////////////////////////////////////////
		// Constructor
		/////////////////////////////////////////////////////////////////////////////
		public ImageConversionProcessor()
		{
			// nothing needs to happen here
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method 
		// clears the attachment list (prepare for a new batch)
		/////////////////////////////////////////////////////////////////////////////
		public void ClearAttachmentList()
		{
			fileNames.Clear();
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method 
		// Returns the name of this dynamic library
		/////////////////////////////////////////////////////////////////////////////
		public string GetProcessorName()
		{
			return("Zalsalin.XMLHTMLConversion, " + "ImageConversionProcessor");
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// Gets the list of filenames
		/////////////////////////////////////////////////////////////////////////////
		public Collection<string> GetAttchmentFileNames()
		{
			return fileNames;
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method
		// Sets the attachment path
		/////////////////////////////////////////////////////////////////////////////
		public void SetAttachmentPath(string thePath)
		{
			attachmentPath = Path.GetFullPath(thePath);
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method 
		// Validates the image path and returns it unchanged
		/////////////////////////////////////////////////////////////////////////////
		private string GenerateConvertedImage(string originalImagePathName)
		{
			// An absolute URL such as http://host/a.png is not a file path, so it is not validated as one.
			if(originalImagePathName.Length > 0 && originalImagePathName.IndexOf("://") < 0)
			{
                Path.GetFullPath(originalImagePathName);
			}
			return originalImagePathName;
		}

		/////////////////////////////////////////////////////////////////////////////
		// Method 
		// Main method for the ImageConversionProcessor
		// Builds the HTML start tag for the image element
		/////////////////////////////////////////////////////////////////////////////
		public string ConvertToHtml(ElementConverter converter, ConversionItem conversionItem, XmlDocument doc, ref XmlElement ele)
		{
			System.Text.StringBuilder html = new StringBuilder(1024);
			html.Append(conversionItem.Hmtl);
			html.Append(converter.ConvertPIsToAttributes(ele));

			if (conversionItem.AttributeConversions != null &&
				conversionItem.AttributeConversions.Count > 0)
			{
				for (int i = 0; i < conversionItem.AttributeConversions.Count; i++)
				{
					AttributeConversion attConversion = conversionItem.AttributeConversions[i];
					string attValue = ele.GetAttribute(attConversion.Xml);
					attValue = GenerateConvertedImage(attValue);

					if (attValue != null &&
						attValue.Length > 0)
					{
						html.Append(" " + attConversion.Html + "=\"" + System.Security.SecurityElement.Escape(attValue) + "\"");
						if(attConversion.Html == "src")
						{
							// add it to our list
							fileNames.Add(attValue);
						}
					}
				}
			}

			if (conversionItem.AttributeAdditions != null &&
				conversionItem.AttributeAdditions.Count > 0)
			{
				for (int i = 0; i < conversionItem.AttributeAdditions.Count; i ++)
				{
					AttributeAddition attAddition = conversionItem.AttributeAdditions[i];
					if (attAddition.Attribute != null &&
						attAddition.Attribute.Length > 0 &&
						attAddition.Value != null &&
						attAddition.Value.Length > 0)
					{
						html.Append(" " + attAddition.Attribute + "=\"" + attAddition.Value + "\"");
					}
				}
			}

			// Images have an alt element instead of an attribute in XML
			//<alt> aaa</alt><desc> Click for product list.</desc>
			XmlNodeList altList = ele.GetElementsByTagName("alt");
			if (altList != null &&
				altList.Count > 0)
			{
				XmlElement altField = (XmlElement)altList[0];
				if (altField.InnerText.Length > 0)
				{
					html.Append(" alt=\"" + System.Security.SecurityElement.Escape(altField.InnerText) + "\"");
				}
				// remove the node
				ele.RemoveChild(altField);
			}
			html.Append(converter.GetStyleClass(ele));

			NextChangeConversion nextChangeConverter = converter.GetNextChangeConverter();
			if (nextChangeConverter != null)
			{
				html.Append(nextChangeConverter.ConvertNextChange(ele));
			}
			html.Append(">");

			return html.ToString();
		}
	}
}
