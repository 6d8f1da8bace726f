using System;

namespace BralaRen.Compare
{
    public class ShortestMiddleSnake
    {

        /// <summary>
        /// This is the divide and conquer implementation of the longest common-subsequence (LCS)
        /// algorithm.
        /// The published algorithm passes recursively parts of the A and B sequences.
        /// To avoid copying these arrays the lower and upper bounds are passed while
        /// the sequences stay constant.
        /// </summary>
        /// <param name="DataA">sequence A</param>
        /// <param name="LowerA">lower bound of the actual range in DataA</param>
        /// <param name="UpperA">upper bound of the actual range in DataA (exclusive)</param>
        /// <param name="DataB">sequence B</param>
        /// <param name="LowerB">lower bound of the actual range in DataB</param>
        /// <param name="UpperB">upper bound of the actual range in DataB (exclusive)</param>
        public static SMSRD SMS(DiffData DataA, int LowerA, int UpperA, DiffData DataB, int LowerB, int UpperB)
        {

            SMSRD smsrd = new SMSRD();

            // Sized from the whole sequences, not the ranges, so every diagonal touched stays
            // inside the vectors; lengths 3 and 4 give MAX 8 and vectors of 18.
            int MAX = DataA.Length + DataB.Length + 1;

            int DownK = LowerA - LowerB; // the k-line to start the forward search
            int UpK = UpperA - UpperB; // the k-line to start the reverse search

            // Difference of the range lengths; its parity picks the pass that tests for overlap:
            // forward when odd, reverse when even.
            int Delta = UpperA - LowerA - (UpperB - LowerB);
            bool oddDelta = (Delta & 1) != 0;

            // The vectors in the publication accepts negative indexes. the vectors implemented here are 0-based
            // and are access using a specific offset: UpOffset UpVector and DownOffset for DownVect
            int[] DownVector = new int[2 * MAX + 2];
            int[] UpVector = new int[2 * MAX + 2];

            // Each offset puts its own starting diagonal at index MAX.
            int DownOffset = MAX - DownK;
            int UpOffset = MAX - UpK;

            // Ranges of 3 and 4 give MaxD 4.
            int MaxD = ((UpperA - LowerA + UpperB - LowerB) / 2) + 1;

            // init vectors
            DownVector[DownOffset + DownK + 1] = LowerA;
            // Seeds sit on the neighbouring diagonal so that at D = 0 the forward path starts at
            // LowerA and the reverse path at UpperA.
            UpVector[UpOffset + UpK - 1] = UpperA;

            for (int D = 0; D <= MaxD; D++)
            {

                // Extend the forward path.
                for (int k = DownK - D; k <= DownK + D; k += 2)
                {
                    // find the only or better starting point
                    int x, y;
                    // The lowest diagonal can only be reached by a step down.
                    if (k == DownK - D)
                    {
                        x = DownVector[DownOffset + k + 1]; // down
                    }
                    else
                    {
                        x = DownVector[DownOffset + k - 1] + 1; // a step to the right
                        // Down also wins a tie, so the path keeps the furthest x.
                        if (k < DownK + D && DownVector[DownOffset + k + 1] >= x)
                            x = DownVector[DownOffset + k + 1]; // down
                    }
                    y = x - k;

                    // find the end of the furthest reaching forward D-path in diagonal k.
                    while (x < UpperA && y < UpperB && DataA.data[x] == DataB.data[y])
                    {
                        x++; y++;
                    }
                    DownVector[DownOffset + k] = x;

                    // overlap ?
                    if (oddDelta && UpK - D < k && k < UpK + D)
                    {
                        // The paths meet once the reverse x is at or below the forward x on the
                        // same diagonal; the forward end is returned as the split point.
                        if (UpVector[UpOffset + k] <= DownVector[DownOffset + k])
                        {
                            smsrd.x = DownVector[DownOffset + k];
                            smsrd.y = DownVector[DownOffset + k] - k;
                            return (smsrd);
                        } // if
                    } // if
                } // for k

                // Extend the reverse path.
                for (int k = UpK - D; k <= UpK + D; k += 2)
                {
                    // find the only or better starting point
                    int x, y;
                    if (k == UpK + D)
                    {
                        x = UpVector[UpOffset + k - 1]; // up
                    }
                    else
                    {
                        x = UpVector[UpOffset + k + 1] - 1; // left
                        // Up is taken only when it reaches a strictly smaller x.
                        if (k > UpK - D && UpVector[UpOffset + k - 1] < x)
                            x = UpVector[UpOffset + k - 1]; // up
                    } // if
                    y = x - k;

                    // Compares the elements before x and y because this path runs backwards.
                    while (x > LowerA && y > LowerB && DataA.data[x - 1] == DataB.data[y - 1])
                    {
                        x--; y--; // diagonal
                    }
                    UpVector[UpOffset + k] = x;

                    // overlap ?
                    if (!oddDelta && DownK - D <= k && k <= DownK + D)
                    {
                        if (UpVector[UpOffset + k] <= DownVector[DownOffset + k])
                        {
                            smsrd.x = DownVector[DownOffset + k];
                            smsrd.y = DownVector[DownOffset + k] - k;
                            return (smsrd);
                        } // if
                    } // if

                } // for k

            } // for D

            // this algorithm should never come here.
            throw (new ApplicationException("the algorithm should never come here."));
        } // SMS

    } // class ShortestMiddleSnake
}
