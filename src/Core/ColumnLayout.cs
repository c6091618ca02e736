/*
 * Splits a client width in pixels among a fixed set of table columns. Each column first gets a
 * target width: its floor, raised to the header text width plus CellPad, and never below
 * MinColumnWidth. When the targets fit, the surplus is handed out by the Growth ratios. When they
 * do not fit, fixed columns keep their targets and growable columns share what is left. If even
 * that is too little, every column shrinks in proportion and TrimToFit shaves off the rounding
 * excess one pixel at a time.
 */
using System;

namespace SolidWorksModifyRecord.Core
{
    public static class ColumnLayout
    {
        // 每列最小像素（再窄看不清内容）
        public const int MinColumnWidth = 24;
        // 内容之外给的呼吸垫(左右各 ~5px)
        public const int CellPad = 10;

        // 每列最小像素底线
        public static readonly int[] Floor = new int[]{ 62, 112, 30, 92, 96 };
        // 可拉伸列分得余量的比例（0 = 不拉伸）
        public static readonly float[] Growth = new float[]{ 0f, 0.4f, 0f, 0.6f, 0f };

        /// <summary>
        /// Uses the default five-column Floor and Growth, so headerWidth must have five entries or
        /// an empty array comes back.
        /// </summary>
        public static int[] Compute(int avail, int[] headerWidth)
        {
            return Compute(avail, headerWidth, Floor, Growth);
        }

        /// <summary>
        /// Returns an empty array on null or mismatched lengths, and an all-zero array when avail
        /// is zero or negative.
        /// </summary>
        public static int[] Compute(int avail, int[] headerWidth, int[] floor, float[] growth)
        {
            if (floor == null || growth == null || headerWidth == null) return new int[0];
            int n = floor.Length;
            if (growth.Length != n || headerWidth.Length != n) return new int[0];

            int[] w = new int[n];
            if (avail <= 0) return w;

            // 每列给定宽 floor，且不小于表头文字宽 + 内容呼吸垫 CellPad
            int[] cellTarget = new int[n];
            int totalTarget = 0;
            for (int i = 0; i < n; i++)
            {
                int t = Math.Max(floor[i], headerWidth[i] + CellPad);
                if (t < MinColumnWidth) t = MinColumnWidth;
                cellTarget[i] = t;
                totalTarget += t;
            }

            if (totalTarget > avail)
            {
                // 客户区容不下：不可拉伸列保持目标宽，可拉伸列分剩下的宽度。
                int fixedTarget = 0;
                int growTarget = 0;
                int growCount = 0;
                for (int i = 0; i < n; i++)
                {
                    if (growth[i] > 0f) { growTarget += cellTarget[i]; growCount++; }
                    else                 fixedTarget += cellTarget[i];
                }

                int growAvail = avail - fixedTarget;
                // Example with the defaults and headers narrow enough that the floors rule:
                // targets 62,112,30,92,96 sum to 392. With avail 300 the fixed columns take 188
                // and growAvail is 112, enough for two minimums of 24. The spare 64 gives column 1
                // 24+64*112/204=59, and column 3 gets the remaining 53.
                if (growCount > 0 && growAvail >= growCount * MinColumnWidth)
                {
                    int lastGrow = -1;
                    for (int i = 0; i < n; i++)
                        if (growth[i] > 0f) lastGrow = i;

                    // 每个可拉伸列先得最小宽，其余按目标宽比例分配，零头给最后一个可拉伸列。
                    int spareGrow = growAvail - growCount * MinColumnWidth;
                    int assignedGrow = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (growth[i] <= 0f)
                        {
                            w[i] = cellTarget[i];
                        }
                        else if (i == lastGrow)
                        {
                            // The last growable column takes the remainder, so the growable widths
                            // add up exactly to growAvail.
                            w[i] = growAvail - assignedGrow;
                        }
                        else
                        {
                            int share = MinColumnWidth + (int)((long)spareGrow * cellTarget[i] / growTarget);
                            w[i] = share;
                            assignedGrow += share;
                        }
                    }

                    TrimToFit(w, avail, growth);
                    return w;
                }

                // 连可拉伸列的最小宽都放不下：所有列按目标宽等比缩小。
                for (int i = 0; i < n; i++)
                    w[i] = Math.Max(MinColumnWidth, (int)((long)cellTarget[i] * avail / totalTarget));

                // Raising a column to MinColumnWidth can push the sum past avail. TrimToFit then
                // removes pixels from the widest columns and stops once all of them are at the
                // minimum, so the result can still exceed avail.
                TrimToFit(w, avail, null);
                return w;
            }

            // 客户区比目标宽：多出来的余量按 growth 比例分给各列，
            // 零头全部给 growth 最大的那一列。
            int spare = avail - totalTarget;
            // Ties keep the earliest index, so with all-zero growth column 0 absorbs the whole
            // surplus.
            int wIdx = 0;
            for (int i = 1; i < n; i++)
                if (growth[i] > growth[wIdx]) wIdx = i;

            int sumGrowShare = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == wIdx) continue;
                // Example with the defaults and spare 100: column 1 gets floor(100*0.4)=40, and
                // column 3, which has the largest ratio, gets the remaining 60 along with any
                // rounding loss.
                int share = (int)Math.Floor(spare * growth[i]);
                if (share < 0) share = 0;
                if (share > spare) share = spare;
                w[i] = cellTarget[i] + share;
                sumGrowShare += share;
            }
            w[wIdx] = cellTarget[wIdx] + (spare - sumGrowShare);
            return w;
        }

        /// <summary>
        /// Greedy: each pass takes one pixel from the widest eligible column above the minimum. A
        /// null shrinkable makes every column eligible.
        /// </summary>
        private static void TrimToFit(int[] widths, int avail, float[] shrinkable)
        {
            for (int sum = Sum(widths); sum > avail; sum--)
            {
                int widest = -1;
                for (int i = 0; i < widths.Length; i++)
                {
                    if (shrinkable != null && shrinkable[i] <= 0f) continue;
                    if (widths[i] <= MinColumnWidth) continue;
                    if (widest < 0 || widths[i] > widths[widest]) widest = i;
                }
                if (widest < 0) break;
                widths[widest]--;
            }
        }

        /// <summary>
        /// A null array counts as zero.
        /// </summary>
        public static int Sum(int[] values)
        {
            if (values == null) return 0;
            int sum = 0;
            foreach (int v in values) sum += v;
            return sum;
        }
    }
}
