/*
 * Declares the contract for checking a text fragment for XML well-formedness.
 */
namespace RalvaRio
{
    public interface ICheckWellFormed
    {
        string WellFormedCheck(string xml, string ignoreTags);
    }
}
