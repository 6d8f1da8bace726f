/*
 * Pairs a word with the WordOrigin value it was tagged with; the constructor leaves hashNumber at
 * zero.
 */
namespace BralaRen.Compare
{
    public class ComparedWord
    {
        public string Word;
        public WordOrigin Origin;

        public int hashNumber;

        public ComparedWord(string word, WordOrigin origin)
        {
            Word = word;
            Origin = origin;
        }

    }
}
