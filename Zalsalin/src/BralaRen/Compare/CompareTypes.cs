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
