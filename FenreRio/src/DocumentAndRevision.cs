/*
 * Holds one document number and revision pair read from a spreadsheet row, and renders it as a
 * single self-closing PDF_File XML element.
 */
using System;

namespace FenreRio
{
    public class DocumentAndRevision
    {
        private string docNumber;
        public string DocNumber
        {
            get
            {
                return docNumber;
            }
            set
            {
                docNumber = value;
            }
        }
        private string revisionNumber;
        public string RevisionNumber
        {
            get
            {
                return revisionNumber;
            }
            set
            {
                revisionNumber = value;
            }
        }

        public DocumentAndRevision()
            : base()
        {
        }

        public DocumentAndRevision(string _docnumber, string _revision)
            : base()
        {
            this.DocNumber = _docnumber;
            this.RevisionNumber = _revision;
        }

        /// <summary>
        /// Returns an empty string unless both fields are non-null and non-empty. The length check
        /// runs before trimming, so a value made only of spaces still yields an element with an
        /// empty attribute.
        /// </summary>
        public string getAsXML()
        {
            string retString = "";
            if (revisionNumber != null && revisionNumber.Length > 0 && docNumber != null && docNumber.Length > 0)
            {
                // Escape turns characters such as & or " into entities, so a value like A&B cannot
                // break the attribute quoting.
                retString = "<PDF_File DOCUMENT_NUMBER=\"" + System.Security.SecurityElement.Escape(docNumber.Trim()) + "\" DOCUMENT_REVISION=\"" + System.Security.SecurityElement.Escape(revisionNumber.Trim()) + "\"/>";
            }
            return retString;
        }
    }
}
