/*
 * Holds a ProtectionMethod with a Name and a Value. Name and Value start as empty strings, not
 * null, and Method starts at the default of its type.
 */
namespace Zalsalin.XMLHTMLConversion
{
    public class ProtectionItem
    {
        private ProtectionMethod _method;
        private string _name = string.Empty;
        private string _value = string.Empty;

        public ProtectionMethod Method
        {
            get { return _method; }
            set { _method = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

    }
}
