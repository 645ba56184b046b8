/*
 * Turns a string into a QR symbol of version 1 to 5 at the lowest error-correction level, and can
 * paint it to a bitmap. Encode runs a fixed pipeline: the UTF-8 bytes are packed into a byte-mode
 * bit stream and padded to the version's capacity, ComputeEcc appends Reed-Solomon check bytes,
 * the function patterns are drawn while a parallel isFunc grid records every reserved module,
 * PlaceData fills the rest, and each of the eight masks is tried to keep the lowest Penalty score.
 * isFunc must be complete before PlaceData and ApplyMask run, because both skip every module it
 * marks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace RemoteInputBridge
{
    // 极简 QR Code (Version 1-5, L 纠错) byte 编码。无第三方依赖。
    public static class QrEncoder
    {
        /// <summary>
        /// Data codeword capacity per version, indexed directly by version number; index 0 is an
        /// unused placeholder.
        /// </summary>
        static readonly int[] DataCodewords = { 0, 19, 34, 55, 80, 108 };
        /// <summary>
        /// Check bytes per version with the same indexing; a symbol carries DataCodewords plus
        /// EccCodewords bytes in total.
        /// </summary>
        static readonly int[] EccCodewords = { 0, 7, 10, 15, 20, 26 };
        /// <summary>
        /// Alignment centre coordinates per version; every pair taken from a list is a candidate
        /// centre, and version 1 has none.
        /// </summary>
        static readonly int[][] AlignPos = new[] {
            null, new int[] {}, new int[] {6,18}, new int[] {6,22}, new int[] {6,26}, new int[] {6,30}
        };

        /// <summary>
        /// Returns a square grid indexed [row, column], true meaning dark.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            int version = 1;
            while (version <= 5 && utf8.Length + 2 > DataCodewords[version]) version++;
            // Past version 5 the largest version is used, and the count and the byte loop below
            // cap the payload to what fits.
            if (version > 5) version = 5;
            int cw = DataCodewords[version];
            int ecc = EccCodewords[version];

            // 1) 数据段
            List<int> bits = new List<int>();
            // The mode indicator comes first, then the 8-bit count, both most significant bit
            // first through AddBits.
            AddBits(bits, 4, 4);                       // mode
            // Capped at cw - 2 so the count matches how many bytes the loop below can fit after
            // the 12 header bits; for version 5 that is 106.
            AddBits(bits, Math.Min(utf8.Length, cw - 2), 8);
            int idx = 0;
            // Stops before a byte would overflow, so the stream never exceeds cw × 8 bits.
            while (idx < utf8.Length && bits.Count + 8 <= cw * 8)
            {
                AddBits(bits, utf8[idx], 8); idx++;
            }
            // Terminator of up to four zero bits, shortened when less room remains.
            int term = Math.Min(4, cw * 8 - bits.Count);
            AddBits(bits, 0, term);
            while (bits.Count % 8 != 0) bits.Add(0);
            int padi = 0;
            while (bits.Count < cw * 8)
            {
                // Pad bytes alternate starting with 0xEC until the capacity is filled exactly.
                AddBits(bits, (padi++) % 2 == 0 ? 0xEC : 0x11, 8);
            }
            byte[] data = new byte[cw];
            // Packs the bit list back into bytes, most significant bit first; the list is exactly
            // cw × 8 long here.
            for (idx = 0; idx < cw; idx++)
            {
                int v = 0;
                for (int bi = 0; bi < 8; bi++) v = (v << 1) | bits[idx * 8 + bi];
                data[idx] = (byte)v;
            }

            // 2) RS ecc
            byte[] eccBytes = ComputeEcc(data, ecc);
            // Data bytes followed by check bytes, with no interleaving.
            byte[] final = new byte[cw + ecc];
            Array.Copy(data, 0, final, 0, cw);
            Array.Copy(eccBytes, 0, final, cw, ecc);

            // 3) 矩阵
            int size = version * 4 + 17;
            // m holds module colours and isFunc marks reserved modules; the side is 4 × version +
            // 17, so 21 for version 1 and 37 for version 5.
            bool[,] m = new bool[size, size];
            bool[,] isFunc = new bool[size, size];

            // Finders at the top-left, top-right and bottom-left corners, each with its light
            // separator.
            DrawFinder(m, isFunc, 0, 0);
            DrawFinder(m, isFunc, size - 7, 0);
            DrawFinder(m, isFunc, 0, size - 7);
            foreach (int r in AlignPos[version])
                foreach (int c in AlignPos[version])
                {
                    // Centres that land on a finder are skipped; for version 2 only (18, 18) of
                    // the four candidates is drawn.
                    if (isFunc[r, c]) continue;
                    DrawAlign(m, isFunc, r, c);
                }
            // Timing patterns along row 6 and column 6 between the finders, dark on even indices.
            for (int i = 8; i < size - 8; i++)
            {
                m[i, 6] = i % 2 == 0; m[6, i] = i % 2 == 0;
                isFunc[i, 6] = true; isFunc[6, i] = true;
            }
            // The single always-dark module beside the bottom-left finder.
            m[size - 8, 8] = true; isFunc[size - 8, 8] = true;
            // Format areas are only reserved here so PlaceData skips them; their bits depend on
            // the mask and are written later by DrawFormat.
            ReserveFormat(isFunc, size);

            PlaceData(m, isFunc, final, size);

            // 4) 试所有 8 个掩码
            int bestMask = 0;
            int bestPenalty = int.MaxValue;
            for (int mask = 0; mask < 8; mask++)
            {
                // Each mask is tried on a copy so m stays unmasked until the winner is applied;
                // format bits are drawn before scoring because they change the runs.
                bool[,] tmp = (bool[,])m.Clone();
                ApplyMask(tmp, isFunc, mask, size);
                DrawFormat(tmp, mask, size);
                int p = Penalty(tmp, size);
                // Strict less-than keeps the lowest-numbered mask on ties.
                if (p < bestPenalty) { bestPenalty = p; bestMask = mask; }
            }
            ApplyMask(m, isFunc, bestMask, size);
            DrawFormat(m, bestMask, size);
            return m;
        }

        /// <summary>
        /// Adds quiet modules of white border on every side at scale pixels per module; e.g. 21
        /// modules, quiet 4, scale 8 give a 232-pixel square. The caller owns the returned Bitmap.
        /// </summary>
        public static Bitmap RenderBitmap(string text, int scale, int quiet)
        {
            bool[,] m = Encode(text);
            int n = m.GetLength(0);
            int total = (n + quiet * 2) * scale;
            Bitmap bmp = new Bitmap(total, total);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(18, 18, 22)))
                {
                    for (int r = 0; r < n; r++)
                        for (int c = 0; c < n; c++)
                            if (m[r, c]) g.FillRectangle(b, (c + quiet) * scale, (r + quiet) * scale, scale, scale);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Appends the low count bits of val, most significant first; count 0 appends nothing.
        /// </summary>
        static void AddBits(List<int> bits, int val, int count)
        {
            for (int i = count - 1; i >= 0; i--) bits.Add((val >> i) & 1);
        }

        /// <summary>
        /// Draws a 7 × 7 finder with top-left at (r, c) plus its one-module light border, clipping
        /// outside the grid; every touched module is marked as function.
        /// </summary>
        static void DrawFinder(bool[,] m, bool[,] f, int r, int c)
        {
            for (int i = -1; i <= 7; i++)
                for (int j = -1; j <= 7; j++)
                {
                    int rr = r + i, cc = c + j;
                    if (rr < 0 || cc < 0 || rr >= m.GetLength(0) || cc >= m.GetLength(0)) continue;
                    bool dark = (i >= 0 && i <= 6 && j >= 0 && j <= 6)
                        && ((i >= 2 && i <= 4 && j >= 2 && j <= 4) || i == 0 || i == 6 || j == 0 || j == 6);
                    m[rr, cc] = dark;
                    f[rr, cc] = true;
                }
        }

        static void DrawAlign(bool[,] m, bool[,] f, int r, int c)
        {
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                {
                    // Dark where the Chebyshev distance from the centre is 0 or 2, giving dark
                    // centre, light ring, dark outer ring.
                    m[r + i, c + j] = Math.Max(Math.Abs(i), Math.Abs(j)) != 1;
                    f[r + i, c + j] = true;
                }
        }

        /// <summary>
        /// Marks both format copies: row 8 and column 8 up to index 8 beside the top-left finder,
        /// and the last eight modules of row 8 and of column 8.
        /// </summary>
        static void ReserveFormat(bool[,] f, int s)
        {
            for (int i = 0; i <= 8; i++) { f[8, i] = true; f[i, 8] = true; }
            for (int i = 0; i < 8; i++) { f[8, s - 1 - i] = true; f[s - 1 - i, 8] = true; }
        }

        /// <summary>
        /// Walks two-column strips from the right edge, alternating upward and downward, writing
        /// bits MSB-first into every non-function module; modules left after the data runs out stay
        /// light.
        /// </summary>
        static void PlaceData(bool[,] m, bool[,] f, byte[] data, int s)
        {
            int bitPos = 0;
            int total = data.Length * 8;
            bool up = true;
            for (int right = s - 1; right >= 1; right -= 2)
            {
                // Column 6 holds vertical timing, so the strip shifts to columns 5 and 4, then 3
                // and 2, then 1 and 0.
                if (right == 6) right = 5;
                for (int row0 = 0; row0 < s; row0++)
                {
                    int row = up ? s - 1 - row0 : row0;
                    for (int j = 0; j < 2; j++)
                    {
                        int c = right - j;
                        if (f[row, c]) continue;
                        bool b = false;
                        if (bitPos < total)
                            b = ((data[bitPos >> 3] >> (7 - (bitPos & 7))) & 1) != 0;
                        m[row, c] = b;
                        bitPos++;
                    }
                }
                up = !up;
            }
        }

        static void ApplyMask(bool[,] m, bool[,] f, int mask, int s)
        {
            for (int r = 0; r < s; r++)
                for (int c = 0; c < s; c++)
                {
                    // Function modules are never masked, so patterns and format bits stay as
                    // drawn.
                    if (f[r, c]) continue;
                    bool inv = false;
                    switch (mask)
                    {
                        case 0: inv = (r + c) % 2 == 0; break;
                        case 1: inv = r % 2 == 0; break;
                        case 2: inv = c % 3 == 0; break;
                        case 3: inv = (r + c) % 3 == 0; break;
                        case 4: inv = ((r / 2 + c / 3) % 2) == 0; break;
                        case 5: inv = (r * c % 2 + r * c % 3) == 0; break;
                        case 6: inv = ((r * c % 2 + r * c % 3) % 2) == 0; break;
                        case 7: inv = (((r + c) % 2 + r * c % 3) % 2) == 0; break;
                    }
                    if (inv) m[r, c] = !m[r, c];
                }
        }

        /// <summary>
        /// Builds 15 format bits: level and mask form a 5-bit value, the loop appends its 10-bit
        /// remainder, a fixed XOR is applied; one copy wraps the top-left finder, the other splits
        /// between bottom-left column and top-right row.
        /// </summary>
        static void DrawFormat(bool[,] m, int mask, int s)
        {
            // mask pattern + BCH
            int data = (1 << 3) | mask;
            int ng = data;
            for (int i = 0; i < 10; i++) ng = (ng << 1) ^ ((ng >> 9) * 0x537);
            int bits = ((data << 10) | ng) ^ 0x5412;

            // top-left, right + bottom
            for (int i = 0; i <= 5; i++) m[8, i] = ((bits >> (14 - i)) & 1) != 0;
            m[8, 7] = ((bits >> 8) & 1) != 0;
            m[8, 8] = ((bits >> 7) & 1) != 0;
            m[7, 8] = ((bits >> 6) & 1) != 0;
            for (int i = 0; i <= 5; i++) m[5 - i, 8] = ((bits >> (5 - i)) & 1) != 0;

            for (int i = 0; i < 7; i++) m[s - 1 - i, 8] = ((bits >> (14 - i)) & 1) != 0;
            for (int i = 0; i < 8; i++) m[8, s - 8 + i] = ((bits >> (7 - i)) & 1) != 0;
        }

        /// <summary>
        /// Scores only runs of equal colour along rows and columns: a run earns 3 on reaching five
        /// modules and 1 for each module after, so a run of 7 costs 5.
        /// </summary>
        static int Penalty(bool[,] m, int s)
        {
            int p = 0;
            for (int r = 0; r < s; r++)
            {
                int run = 1;
                for (int c = 1; c < s; c++)
                {
                    if (m[r, c] == m[r, c - 1]) { run++; if (run == 5) p += 3; else if (run > 5) p += 1; }
                    else run = 1;
                }
            }
            for (int c = 0; c < s; c++)
            {
                int run = 1;
                for (int r = 1; r < s; r++)
                {
                    if (m[r, c] == m[r - 1, c]) { run++; if (run == 5) p += 3; else if (run > 5) p += 1; }
                    else run = 1;
                }
            }
            return p;
        }

        // ---------------- Reed-Solomon over GF(256) ----------------
        static byte[] ComputeEcc(byte[] data, int eccLen)
        {
            // The generator is built with eccLen roots, successive powers of 2 in GF(256), highest
            // coefficient first with the leading 1 implicit; dividing the data by it leaves the
            // check bytes.
            byte[] gen = new byte[eccLen];
            gen[eccLen - 1] = 1;
            int root = 1;
            for (int i = 0; i < eccLen; i++)
            {
                for (int j = 0; j < eccLen; j++)
                {
                    gen[j] = GfMul(gen[j], (byte)root);
                    if (j + 1 < eccLen) gen[j] ^= gen[j + 1];
                }
                root = GfMul((byte)root, 2);
            }
            byte[] rem = new byte[eccLen];
            // Long division: each data byte XOR the remainder's head gives the factor, the
            // remainder shifts one place, and the scaled generator is folded in.
            foreach (byte b in data)
            {
                byte factor = (byte)(b ^ rem[0]);
                Array.Copy(rem, 1, rem, 0, eccLen - 1);
                rem[eccLen - 1] = 0;
                for (int i = 0; i < eccLen; i++) rem[i] ^= GfMul(gen[i], factor);
            }
            return rem;
        }

        /// <summary>
        /// Shift-and-add over y's bits from the top, reducing whenever z overflows 8 bits.
        /// </summary>
        static byte GfMul(byte x, byte y)
        {
            int z = 0;
            for (int i = 7; i >= 0; i--)
            {
                z = (z << 1) ^ ((z >> 7) * 0x11D);
                z ^= ((y >> i) & 1) * x;
            }
            return (byte)z;
        }
    }
}
