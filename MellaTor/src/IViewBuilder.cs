namespace MellaTor
{
    public interface IViewBuilder
    {
        /// <summary>
        /// Exposes a method to generateHTML file from xml and css content to support isite HTML preview.
        /// Successful execution - the return value is an empty string
        /// Error - the return value is a string which may be shown as a client error dialog
        /// </summary>
        string GenerateHTMLFile(string xmlFullPathFileName, string cssFullPathFileName, string conversionFullPathFileName);

        /// <summary>
        /// SHOULD ONLY BE USED TO GET RETURN VALUE FROM GenerateHTMLFile() and GetHtmlFileName().
        /// Returns the string name of the generated html file with path that was created from the call to 
        /// GenerateHTMLFile to support isite HTML preview.
        /// </summary>
        string GetHtmlFileName();

        /// <summary>
        /// SHOULD ONLY BE USED TO GET RETURN VALUE FROM GenerateHTMLFile() and GetTarFileName().
        /// Returns the string name of the generated Tar file with path that was created in the call to 
        /// GenerateHTMLFile to support isite HTML preview.
        /// </summary>
        string GetTarFileName();

        /// <summary>
        /// Exposes a method to extract from a TAR file the files the HTML preview process needs. 
        /// A list of extracted files is generated in this method.
        /// Successful execution - the return value is an empty string.
        /// Use GetExtractedFileList() method to retrieve list of the extracted files.
        /// Error - the return value is a string which may be shown as a client error dialog
        /// </summary>
        string DoExtractFromTarFile(string tarFileName);

        /// <summary>
        /// SHOULD ONLY BE USED TO GET RETURN VALUE FROM ExtractFromTarFile().
        /// Returns string with list of extracted files after successful completion of call to ExtractFromTarFile().
        /// </summary>
        string GetExtractedFileList();

        /// <summary>
        /// JUST A PLACEHOLDER FOR TESTING COM
        /// </summary>
        string Test();

        /// <summary>
        /// Returns the helper's result string on success. On failure it returns text starting with
        /// "Error while updating xml file for edit:".
        /// </summary>
        string UpdateXMLFromHTML(string xmlFullPathFileName, string htmlFullPathFileName, string outputFullPathFileName, string conversionFullPathFileName);

        /// <summary>
        /// The input is passed straight to the helper and its result is returned without any error
        /// wrapping.
        /// </summary>
        string RepairAttributeQuotes(string htmlInput);

        /// <summary>
        /// Returns "operation|node" or "operation|node|info" on success, and an empty string on
        /// failure.
        /// </summary>
        string GetNextChangeConversionInfo(string conversionFullPathFileName);
        /// <summary>
        /// Returns the comparison result on success. On failure it returns text starting with
        /// "Error - ", which includes the case where no result was produced.
        /// </summary>
        string CompareRevisions(string ancestorXMLFileName, string descendantXMLFileName, string entityMapFileName, string cssFileName, string conversionFileName);
        /// <summary>
        /// Returns an empty string on failure, with no error detail.
        /// </summary>
        string CompareStrings(string ancestor, string descendant);
    }
}
