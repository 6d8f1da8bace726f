/*
 * Declares ProtectionMethod with a single member, Attribute, whose value is 0.
 */
namespace Zalsalin.XMLHTMLConversion
{
    public enum ProtectionMethod
    {
        Attribute,
    };

}
