/*
 * Exposes static entry points that take null-terminated UTF-16 strings and plain values, copy them
 * into a worker object's fields, and return that worker's Run result as a status code. Among the
 * codes set in this file, 1 means success, -5 means a page could not be laid out or written, and
 * -13 means a null file name. The shared helpers load a page and lay it out at its own size, then
 * write it through a SerializerWriterCollator with a print ticket of the same size. AddXPSDocument
 * builds on these to splice one document's pages into another's. WritePageContent emits markup for
 * a page that an image fills, and AddXPSDocuments copies document references from an existing
 * package into a new sequence.
 */
using global::System;
using global::System.IO;
using global::System.Printing;
using global::System.Windows;
using global::System.Windows.Documents;
using global::System.Windows.Documents.Serialization;
using global::System.Windows.Markup;
using global::System.Windows.Xps.Packaging;


internal class Module1
{
	/// <summary>
	/// The null check comes before any string is built, so a null name returns -13 without starting
	/// a worker. Otherwise the XpsInfo worker writes the size of page nPageNumber and the page
	/// total through the three pointers, and the result is -9 or 1.
	/// </summary>
	internal unsafe static int XpsInteropGetPageInfo(char* pszFile, int nPageNumber, int* pnWidth, int* pnHeight, int* pnTotalPages)
	{
		if (pszFile == null)
		{
			return -13;
		}
		return new XpsInfo(pnWidth, pnHeight, pnTotalPages)
		{
			m_pszFile = new string(pszFile),
			m_pageNumber = nPageNumber
		}.Run();
	}

	/// <summary>
	/// The worker renders page nPageNumber to a PNG at pszTempFileName, with the bitmap scaled by
	/// xResFactor and yResFactor.
	/// </summary>
	internal unsafe static int XpsInteropGetXpsPage(char* pszFile, char* pszTempFileName, int nPageNumber, int nBitsPerPixel, double xResFactor, double yResFactor)
	{
		XpsLoad xpsLoad = new XpsLoad();
		xpsLoad.m_pszTempFileName = new string(pszTempFileName);
		xpsLoad.m_pszFile = new string(pszFile);
		xpsLoad.m_XResFactor = xResFactor;
		xpsLoad.m_YResFactor = yResFactor;
		xpsLoad.m_pageNumber = nPageNumber;
		return xpsLoad.Run();
	}

	/// <summary>
	/// Copies resFile into stream in chunks of up to 1024 bytes until Read returns 0. The target
	/// stream stays open and is left positioned after the copied bytes. The file is closed in the
	/// finally block even when a write throws.
	/// </summary>
	internal static void WriteStream(Stream stream, string resFile)
	{
		int bytesRead;
		byte[] buffer;
		FileStream fileStream = new FileStream(resFile, FileMode.Open, FileAccess.Read);
		try
		{
			buffer = new byte[1024];
			while (true)
			{
				bytesRead = fileStream.Read(buffer, 0, buffer.Length);
				if (bytesRead <= 0)
				{
					break;
				}
				stream.Write(buffer, 0, bytesRead);
			}
		}
		finally
		{
			fileStream.Close();
		}
	}

	/// <summary>
	/// Same pattern as the PNG entry point below: the arguments go into the worker's fields and its
	/// Run result is returned unchanged.
	/// </summary>
	internal unsafe static int XpsInteropSaveXpsJpgPage(char* pszFile, char* pszImageFile, int imageWidth, int imageHeight, int xDPI, int yDPI, int bUseImageDPI)
	{
		XpsSaveJpgPage xpsSaveJpgPage = new XpsSaveJpgPage();
		xpsSaveJpgPage.m_fileName = new string(pszFile);
		xpsSaveJpgPage.m_imageFile = new string(pszImageFile);
		xpsSaveJpgPage.m_imageWidth = imageWidth;
		xpsSaveJpgPage.m_imageHeight = imageHeight;
		xpsSaveJpgPage.m_xDPI = xDPI;
		xpsSaveJpgPage.m_yDPI = yDPI;
		xpsSaveJpgPage.m_bUseImageDPI = bUseImageDPI;
		return xpsSaveJpgPage.Run();
	}

	internal unsafe static int XpsInteropSaveXpsPngPage(char* pszFile, char* pszImageFile, int imageWidth, int imageHeight, int xDPI, int yDPI, int bUseImageDPI)
	{
		SaveXpsPngPage saveXpsPngPage = new SaveXpsPngPage();
		saveXpsPngPage.m_fileName = new string(pszFile);
		saveXpsPngPage.m_imageFile = new string(pszImageFile);
		saveXpsPngPage.m_imageWidth = imageWidth;
		saveXpsPngPage.m_imageHeight = imageHeight;
		saveXpsPngPage.m_xDPI = xDPI;
		saveXpsPngPage.m_yDPI = yDPI;
		saveXpsPngPage.m_bUseImageDPI = bUseImageDPI;
		return saveXpsPngPage.Run();
	}

	internal unsafe static int RemovePagesFromXpsFile(char* pszFile, int pageToRemove)
	{
		RemoveXpsPage removeXpsPage = new RemoveXpsPage();
		removeXpsPage.m_FileName = new string(pszFile);
		removeXpsPage.m_pageToRemove = pageToRemove;
		return removeXpsPage.Run();
	}

	/// <summary>
	/// The raw pointers are handed on without being turned into strings, so the caller's buffers
	/// must stay valid for as long as the worker reads them.
	/// </summary>
	internal unsafe static int CreateXPSStreamPages(char* targetDocument, char* leadDocument, char* origDocument, int pageNumber)
	{
		CreateXPSpages createXPSpages = new CreateXPSpages();
		createXPSpages.m_targetDocument = targetDocument;
		createXPSpages.m_leadDocument = leadDocument;
		createXPSpages.m_origDocument = origDocument;
		createXPSpages.m_pageNumber = pageNumber;
		return createXPSpages.Run();
	}

	/// <summary>
	/// Loads the page root and forces layout at the page's own Width and Height, so the page has a
	/// measured and arranged size before it is serialized. Any exception gives -5. In that case
	/// fixedPage may already hold the loaded but unlaid page.
	/// </summary>
	internal static int GetXpsFixedPage(ref FixedPage fixedPage, PageContent pageContent)
	{
		try
		{
			fixedPage = pageContent.GetPageRoot(false);
			double width = fixedPage.Width;
			double height = fixedPage.Height;
			fixedPage.Width = width;
			fixedPage.Height = height;
			fixedPage.Measure(new global::System.Windows.Size(width, height));
			fixedPage.Arrange(new Rect(default(global::System.Windows.Point), new global::System.Windows.Size(width, height)));
		}
		catch (Exception)
		{
			return -5;
		}
		return 1;
	}

	/// <summary>
	/// The collator writes visuals, so the page is wrapped in a ContainerVisual. The print ticket's
	/// media size is the page's own size in 1/96-inch units. A page that already has a visual
	/// parent cannot be added as a child, so it ends up as -5.
	/// </summary>
	internal static int AddXpsFixedPage(FixedPage fixedPage, SerializerWriterCollator vxpsd)
	{
		try
		{
			global::System.Windows.Media.ContainerVisual containerVisual = new global::System.Windows.Media.ContainerVisual();
			containerVisual.Children.Add(fixedPage);
			PrintTicket printTicket = new PrintTicket();
			printTicket.PageMediaSize = new PageMediaSize(fixedPage.Width, fixedPage.Height);
			vxpsd.Write(containerVisual, printTicket);
		}
		catch (Exception)
		{
			return -5;
		}
		return 1;
	}

	/// <summary>
	/// Sends every page of the original through the collator, numbered from 1 across all its
	/// documents; at pageNumber the lead document's page(s) go out in its place. Returns 1, or
	/// the first failure code of a page.
	/// </summary>
	internal unsafe static int AddXPSDocument(char* leadDocument, char* origDocument, int pageNumber, SerializerWriterCollator collator)
	{
		int result = 1;
		int pn = 0;
		XpsDocument origXps = new XpsDocument(new string(origDocument), FileAccess.Read);
		XpsDocument leadXps = new XpsDocument(new string(leadDocument), FileAccess.Read);
		try
		{
			foreach (DocumentReference origRef in origXps.GetFixedDocumentSequence().References)
			{
				foreach (PageContent origPage in origRef.GetDocument(false).Pages)
				{
					// pn runs across every document of the sequence. For example, with documents
					// of 3 and 2 pages and pageNumber 4, the first page of the second document is
					// the one replaced. A pageNumber of 0 or above the total replaces nothing, and
					// every original page is copied.
					++pn;
					if (pn != pageNumber)
					{
						result = AddPageContent(origPage, collator, result);
						continue;
					}
					// pn passes pageNumber only once, so the lead document's pages are inserted at
					// most once.
					foreach (DocumentReference leadRef in leadXps.GetFixedDocumentSequence().References)
					{
						foreach (PageContent leadPage in leadRef.GetDocument(false).Pages)
						{
							result = AddPageContent(leadPage, collator, result);
						}
					}
				}
			}
		}
		finally
		{
			leadXps.Close();
			origXps.Close();
		}
		return result;
	}

	/// <summary>
	/// Keeps the first failure. If result is already -5, a later success still returns -5, but
	/// every page is still processed and written.
	/// </summary>
	private static int AddPageContent(PageContent pageContent, SerializerWriterCollator collator, int result)
	{
		FixedPage fixedPage = null;
		int ret = GetXpsFixedPage(ref fixedPage, pageContent);
		if (ret == 1)
		{
			ret = AddXpsFixedPage(fixedPage, collator);
		}
		return result == 1 ? ret : result;
	}

	/// <summary>
	/// Writes the markup of a page that the image fills: with bUseImageDPI the page is the pixel
	/// size / DPI * 96, else the pixel count, in 1/96-inch units. The Viewbox is the image's own
	/// extent at xDPI/yDPI, so the image fills the page box (the Viewport) in both modes.
	/// </summary>
	internal static void WritePageContent(global::System.Xml.XmlWriter xmlWriter, XpsImage image, int width, int height, int xDPI, int yDPI, int bUseImageDPI)
	{
		// Example: a width of 1200 pixels at an xDPI of 300 gives 1200 / 300 * 96 = 384 units.
		// That value is the page width when bUseImageDPI is set; otherwise the page is 1200 wide
		// and the 384-wide image stretches to fill it.
		double imageWidth = (double)width / xDPI * 96;
		double imageHeight = (double)height / yDPI * 96;
		double pageWidth = width;
		double pageHeight = height;
		if (bUseImageDPI != 0)
		{
			pageWidth = imageWidth;
			pageHeight = imageHeight;
		}
		// The invariant culture keeps '.' as the decimal mark. Under a comma-decimal culture,
		// 384.5 would print as "384,5" and break the comma-separated box and path lists.
		global::System.Globalization.CultureInfo invariant = global::System.Globalization.CultureInfo.InvariantCulture;
		string w = pageWidth.ToString(invariant);
		string h = pageHeight.ToString(invariant);
		string box = "0,0," + w + "," + h;
		string imageBox = "0,0," + imageWidth.ToString(invariant) + "," + imageHeight.ToString(invariant);
		xmlWriter.WriteStartElement("FixedPage", "http://schemas.microsoft.com/xps/2005/06");
		xmlWriter.WriteAttributeString("Width", w);
		xmlWriter.WriteAttributeString("Height", h);
		// "und" is the language tag for an undetermined language.
		xmlWriter.WriteAttributeString("xml", "lang", null, "und");
		xmlWriter.WriteStartElement("Path");
		// A closed rectangle path covering the whole page. The ImageBrush below fills it.
		xmlWriter.WriteAttributeString("Data", "M 0,0 L " + w + ",0 " + w + "," + h + " 0," + h + " z");
		xmlWriter.WriteStartElement("Path.Fill");
		xmlWriter.WriteStartElement("ImageBrush");
		xmlWriter.WriteAttributeString("ImageSource", image.Uri.ToString());
		xmlWriter.WriteAttributeString("Viewbox", imageBox);
		xmlWriter.WriteAttributeString("ViewboxUnits", "Absolute");
		xmlWriter.WriteAttributeString("Viewport", box);
		xmlWriter.WriteAttributeString("ViewportUnits", "Absolute");
		// Closes ImageBrush, Path.Fill, Path and FixedPage in that order.
		xmlWriter.WriteEndElement();
		xmlWriter.WriteEndElement();
		xmlWriter.WriteEndElement();
		xmlWriter.WriteEndElement();
	}

	/// <summary>
	/// This overload, without a page number, hands the three pointers to AppendXpsPage, which must
	/// read them while they are valid.
	/// </summary>
	internal unsafe static int CreateXPSStreamPages(char* targetDocument, char* leadDocument, char* sourceDocument)
	{
		AppendXpsPage appendXpsPage = new AppendXpsPage();
		appendXpsPage.m_targetDocument = targetDocument;
		appendXpsPage.m_leadDocument = leadDocument;
		appendXpsPage.m_sourceDocument = sourceDocument;
		return appendXpsPage.Run();
	}

	/// <summary>
	/// Copies references to the existing documents into seqNew, keeping each BaseUri so relative
	/// Sources still resolve; a missing file adds nothing and returns null. The returned document
	/// stays open, since the references resolve through its package, and the caller closes it
	/// once the sequence is written.
	/// </summary>
	internal static XpsDocument AddXPSDocuments(string mergedDocument, FixedDocumentSequence seqNew)
	{
		if (System.IO.File.Exists(mergedDocument))
		{
			XpsDocument xpsDocument = new XpsDocument(mergedDocument, FileAccess.Read);
			try
			{
				foreach (DocumentReference current in xpsDocument.GetFixedDocumentSequence().References)
				{
					DocumentReference documentReference = new DocumentReference();
					((IUriContext)documentReference).BaseUri = ((IUriContext)current).BaseUri;
					documentReference.Source = current.Source;
					seqNew.References.Add(documentReference);
				}
			}
			catch
			{
				// Closes the package before rethrowing, so a failed copy leaves nothing open for
				// the caller to close.
				xpsDocument.Close();
				throw;
			}
			return xpsDocument;
		}
		return null;
	}
}
