/*
 * Exposes an XMLHelper instance to COM clients through IViewBuilder and turns the helper's
 * bool-returning, ref-parameter calls into single string results. For most operations an empty
 * string means success and any other text is an error message. GenerateHTMLFile and
 * DoExtractFromTarFile store their outputs in fields, which the getters return afterwards, so a
 * client must call the operation first and then the getter. Each of these two operations clears
 * its fields before running, so after a failure the getters return empty strings rather than older
 * values.
 */
using System;
using Zalsalin.XMLHTMLConversion;
namespace MellaTor
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach these
    /// members only through the interfaces the class implements, here IViewBuilder.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class MellaTor : IViewBuilder
    {
        /// <summary>
        /// These three fields hold the results of the last GenerateHTMLFile or DoExtractFromTarFile
        /// call; they stay empty until one of those calls succeeds.
        /// </summary>
        private string htmlFile = "";
        private string tarFile = "";
        private string extractedFiles = "";
        /// <summary>
        /// One helper instance serves every call made on this object.
        /// </summary>
        private XMLHelper impl = new XMLHelper();

        public MellaTor()
        {
        }

        public string GetHtmlFileName()
        {
            return this.htmlFile;
        }
        public string GetTarFileName()
        {
            return this.tarFile;
        }
        public string GetExtractedFileList()
        {
            return this.extractedFiles;
        }

        /// <summary>
        /// On failure this returns an empty string and drops the helper's error text, so a caller
        /// sees the same result as an empty comparison.
        /// </summary>
        public string CompareStrings(string ancestor, string descendant)
        {
            string errors = "";
            string strResults = "";
            if (this.impl.CompareStrings(ancestor, descendant, ref strResults, ref errors) == false)
            {
                return "";
            }
            else
            {
                return strResults;
            }            
        }
        /// <summary>
        /// The helper's outputs are joined with '|': operation "insert" and node "p" give
        /// "insert|p", and with additional info "x" they give "insert|p|x". On failure the result
        /// is an empty string and the error text is dropped.
        /// </summary>
        public string GetNextChangeConversionInfo(string conversionFullPathFileName)
        {
            string errors = "";
            string operationStr = "";
            string nodeChanged = "";
            string additionalInfo = "";
            bool ret = this.impl.GetNextChangeInfo(conversionFullPathFileName, ref operationStr, ref nodeChanged, ref additionalInfo, ref errors);
            if(ret == true)
            {
                if (additionalInfo.Length > 0)
                {
                    return operationStr + "|" + nodeChanged + "|" + additionalInfo;
                }
                else
                {
                    return operationStr + "|" + nodeChanged;
                }
            }            
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The helper's string is returned as it is; only a thrown exception becomes the prefixed
        /// message built below.
        /// </summary>
        public string UpdateXMLFromHTML(string xmlFullPathFileName, string htmlFullPathFileName, string outputFullPathFileName, string conversionFullPathFileName)
        {
            string errors = "";
            try
            {
                return this.impl.UpdateXMLFromHTML(xmlFullPathFileName, htmlFullPathFileName, outputFullPathFileName, conversionFullPathFileName);
            }
            catch (Exception ex)
            {
                errors = "Error while updating xml file for edit: " + ex.Message;
            }
            return errors;

        }
        public string RepairAttributeQuotes(string html)
        {
            return this.impl.RepairAttributeQuotes(html);
        }

        /// <summary>
        /// Errors are checked before results, so any error text wins even when results were also
        /// produced. If there are neither errors nor results, a fixed error string is returned.
        /// </summary>
        public string CompareRevisions(string ancestorXMLFileName, string descendantXMLFileName, string entityMapFileName, string cssFileName, string conversionFileName)
        {
            string strResults = "";
            string errors = "";

            this.impl.CompareRevisions(ancestorXMLFileName, descendantXMLFileName, entityMapFileName, cssFileName, conversionFileName, ref strResults, ref errors);            
            
            if (errors != null && errors.Length > 0)
            {
                errors = "Error - " + errors;
                return errors;
            }

            if (strResults != null && strResults.Length > 0)
            {
                return strResults;
            }

            return "Error - could not generate comparison file";
        }

        /// <summary>
        /// Both fields are reset before the call, and names are stored only when the helper reports
        /// success.
        /// </summary>
        public string GenerateHTMLFile(string xmlFullPathFileName, string cssFullPathFileName, string conversionFullPathFileName)
        {
            string errors = "";
            this.htmlFile = "";
            this.tarFile = "";
            string htmlFileName = "";
            string tarFileName = "";

            if (this.GenerateHtmlFileComplete(xmlFullPathFileName, cssFullPathFileName, conversionFullPathFileName, ref htmlFileName, ref tarFileName, ref errors) == true)
            {
                this.htmlFile = htmlFileName;
                this.tarFile = tarFileName;
                return "";
            }

            return errors;
        }

        /// <summary>
        /// Calls XMLHelper implementation class to generate a complete html file from xml and css.
        /// </summary>
        public bool GenerateHtmlFileComplete(string xmlFullPathFileName, string cssFullPathFileName, string conversionFullPathFileName, ref string outputFullPathHtmlFileName, ref string tarFullPathFileName, ref string errors)
        {
            // If the helper throws, any ref outputs it assigned before throwing keep those values,
            // while errors is replaced with the exception message.
            try
            {
                return this.impl.GenerateHtmlFileComplete(xmlFullPathFileName, cssFullPathFileName, conversionFullPathFileName, ref outputFullPathHtmlFileName, ref tarFullPathFileName, ref errors);
            }
            catch (Exception ex)
            {
                errors = "Error while generating preview file: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// The field is cleared first, and the file list is stored only when the extraction
        /// succeeds.
        /// </summary>
        public string DoExtractFromTarFile(string tarFileName)
        {
            string errors = "";
            this.extractedFiles = "";
            string allFiles = "";

            if (this.ExtractFromTarFile(tarFileName, ref allFiles, ref errors) == true)
            {
                this.extractedFiles = allFiles;
                return "";
            }
            
            return errors;
        }

        /// <summary>
        /// Calls XMLHelper implementation class to extract files from a tar file containing preview data.
        /// </summary>
        public bool ExtractFromTarFile(string tarFileName, ref string extractedfiles, ref string errors)
        {
            try
            {
                // The ref parameters are filled by the helper. If it throws, extractedfiles keeps
                // the caller's value and only errors is overwritten.
                return this.impl.ExtractFromTarFile(tarFileName, ref extractedfiles, ref errors);
            }            
            catch (Exception ex)
            {
                errors = "Error while while trying to extract preview data: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// This returns a fixed string and uses neither the helper nor the stored state.
        /// </summary>
        public string Test()
        {
            return "This is a test string from MellaTor";
        }
    }
}
