/*
 * Holds an integer sequence, its length, and a flag array two entries longer than the sequence,
 * with every flag false at construction.
 */
namespace BralaRen.Compare
{
	public class DiffData
	{
		public int Length;
		public int[] data;
		public bool[] modified;
		
		public DiffData (int[] initData)
		{
			data =  initData;
			Length = initData.Length;
			modified = new bool[Length + 2];
		}
		
	}
}
