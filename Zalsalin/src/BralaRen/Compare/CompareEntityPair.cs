/*
 * Holds two strings, AncestorEntityID and DescendatEntityID, which both start as empty strings
 * rather than null; the setters store any value, null included.
 */
namespace BralaRen.Compare
{
    public class CompareEntityPair
    {
        public string AncestorEntityID
        {
            get { return ancestorEntityID; }
            set { ancestorEntityID = value; }
        }

        public string DescendatEntityID
        {
            get { return descendatEntityID; }
            set { descendatEntityID = value; }
        } 

        private string ancestorEntityID = "";
        private string descendatEntityID = "";
    }
}
