using System;
using ICSharpCode.SharpZipLib.Zip;





namespace Zalsalin.XMLHTMLConversion
{
    public enum ProtectionMethod
    {
        /// <summary>
        /// This is the only method, so every protection rule is matched by attribute.
        /// </summary>
        Attribute,
    };

}

namespace BralaRen.Compare
{
    /// <summary>
    /// A pair of coordinates returned by a mismatch search. Both default to 0.
    /// </summary>
    public struct SMSRD // Search Mismatch Struct Return Data
    {
        public int x;
        public int y;
    }

    public enum WordOrigin
    {
        Removed,
        Old,
        New,
        Undefined,
    };

}
