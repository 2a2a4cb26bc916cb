/*
 * Exact arithmetic on doubles, built from expansions: arrays of non-overlapping components stored
 * smallest magnitude first, whose exact sum is the value. Expansion supplies the error-free
 * building blocks (sum, difference, Dekker split, product with its round-off) and then merges,
 * scales and multiplies expansions while dropping zero components. RobustPredicates2d first
 * evaluates the orientation and incircle determinants in plain floating point. Only when a result
 * lies within a rounding bound of zero does it rebuild the determinant from expansions. Callers
 * own every output buffer and must size it for the worst-case component count. Every call here
 * passes an output array separate from its inputs, which the merges need because they write h
 * while still reading e and f.
 */
using System;

namespace RenmeTor.TerrainEdit.Geometry.Predicates
{
    // Adaptive floating-point expansion arithmetic on double.
    internal static class Expansion
    {
        /// <summary>
        /// Dekker's splitter for 53-bit doubles. Multiplying by 2^27 + 1 lets Split cut a double
        /// into two halves of about 26 significant bits each, so the product of any two halves fits
        /// in a double without rounding.
        /// </summary>
        private const double Splitter = 134217729.0; // 2^27 + 1

        /// <summary>sum = a+b, err = exact round-off (Knuth)</summary>
        public static double TwoSum(double a, double b, out double err)
        {
            // Knuth's scheme needs no ordering of |a| and |b|: bVirtual and aVirtual are the parts
            // of each input that reached the rounded sum, and the round-offs are what was lost.
            // Example: a = 1, b = 2^-60 gives sum = 1, bVirtual = 0 and aVirtual = 1, so err =
            // 2^-60 and sum + err equals a + b. Overflow of a + b breaks this.
            double sum = a + b;
            double bVirtual = sum - a;
            double aVirtual = sum - bVirtual;
            double bRoundoff = b - bVirtual;
            double aRoundoff = a - aVirtual;
            err = aRoundoff + bRoundoff;
            return sum;
        }

        /// <summary>sum = a-b, err = exact round-off</summary>
        public static double TwoDiff(double a, double b, out double err)
        {
            // Same scheme as TwoSum applied to a - b, where bVirtual is the amount actually
            // subtracted. Example: a = 1, b = 2^-60 gives sum = 1, bVirtual = 0 and bRoundoff =
            // -2^-60, so err = -2^-60.
            double sum = a - b;
            double bVirtual = a - sum;
            double aVirtual = sum + bVirtual;
            double bRoundoff = bVirtual - b;
            double aRoundoff = a - aVirtual;
            err = aRoundoff + bRoundoff;
            return sum;
        }

        /// <summary>a = hi + lo (Dekker)</summary>
        public static void Split(double a, out double hi, out double lo)
        {
            // c - (c - a) rounds a to its upper bits. Example: a = 1 + 2^-52 gives c = 2^27 + 1 +
            // 2^-25 after rounding and abig = 2^27 + 2^-25, so hi = 1 and lo = 2^-52.
            double c = Splitter * a;
            double abig = c - a;
            hi = c - abig;
            lo = a - hi;
        }

        /// <summary>prod = a*b, err = exact round-off</summary>
        public static double TwoProduct(double a, double b, out double err)
        {
            // prod is the rounded product. The error term starts from the largest partial product
            // of the halves, ahi*bhi, subtracts prod, then adds the three smaller partial
            // products, so prod + err reproduces a*b. Overflow in a*b or in Splitter*a breaks the
            // split.
            double prod = a * b;
            double ahi, alo, bhi, blo;
            Split(a, out ahi, out alo);
            Split(b, out bhi, out blo);
            err = ahi * bhi - prod + ahi * blo + alo * bhi + alo * blo;
            return prod;
        }

        /// <summary>prod = a*a, err exact (half cost)</summary>
        public static double Square(double a, out double err)
        {
            // TwoProduct with b = a: the two cross terms ahi*alo collapse into one doubled term,
            // and only one split is needed.
            double prod = a * a;
            double ahi, alo;
            Split(a, out ahi, out alo);
            err = ahi * ahi - prod + 2.0 * ahi * alo + alo * alo;
            return prod;
        }

        /// <summary>expansion + expansion (zero elimination)</summary>
        public static int FastExpansionSumZeroElim(double[] e, int elen, double[] f, int flen, double[] h)
        {
            // Merges e and f, each ordered by increasing magnitude, into h. A running sum Q is
            // carried through TwoSum, and each nonzero round-off goes to h in order, so h must
            // hold elen + flen entries. Example: e = {1}, f = {2^-60}: Q starts at 2^-60, then
            // TwoSum(2^-60, 1) gives Q = 1 and tail 2^-60, so h = {2^-60, 1} and the method
            // returns 2.
            int eIdx = 0, fIdx = 0, hIdx = 0;
            // An empty side passes the other through unchanged. Two empty inputs therefore return
            // 0 and write nothing, while the merging path below always emits at least one
            // component.
            if (elen == 0) { Array.Copy(f, h, flen); return flen; }
            if (flen == 0) { Array.Copy(e, h, elen); return elen; }

            double Q, enow;
            // Q starts from the smaller-magnitude head of the two inputs; a tie takes f's
            // component.
            if (System.Math.Abs(f[0]) > System.Math.Abs(e[0])) { Q = e[0]; eIdx++; }
            else { Q = f[0]; fIdx++; }

            while (eIdx < elen && fIdx < flen)
            {
                double A = e[eIdx], B = f[fIdx];
                // Each step absorbs the smaller of the two next components, so the inputs are
                // consumed in overall magnitude order.
                if (System.Math.Abs(B) > System.Math.Abs(A)) { Q = TwoSum(Q, A, out enow); eIdx++; }
                else { Q = TwoSum(Q, B, out enow); fIdx++; }
                // Skipping zero round-offs keeps the result short when components cancel or add
                // exactly.
                if (enow != 0.0) h[hIdx++] = enow;
            }

            while (eIdx < elen)
            {
                Q = TwoSum(Q, e[eIdx++], out enow);
                if (enow != 0.0) h[hIdx++] = enow;
            }

            while (fIdx < flen)
            {
                Q = TwoSum(Q, f[fIdx++], out enow);
                if (enow != 0.0) h[hIdx++] = enow;
            }

            // The final Q is the largest component. It is kept when nonzero, or as a single 0 when
            // every component vanished, so a merge that reaches here never reports length 0.
            if (Q != 0.0 || hIdx == 0) h[hIdx++] = Q;
            return hIdx;
        }

        /// <summary>expansion * scalar (zero elimination)</summary>
        public static int ScaleExpansionZeroElim(double[] e, int elen, double b, double[] h)
        {
            // b is split once and reused for every component after the first. e must have at least
            // one component because e[0] is read unconditionally, and h needs room for 2 * elen
            // entries.
            Split(b, out double bhi, out double blo);
            double Q = TwoProduct(e[0], b, out double product1);
            int hIdx = 0;
            if (product1 != 0.0) h[hIdx++] = product1;

            for (int eIdx = 1; eIdx < elen; eIdx++)
            {
                // product0 + product1p is the exact product e[eIdx]*b, using TwoProduct's error
                // formula with b's halves hoisted. The small part is folded into the carry Q
                // first, then the large part, and each step emits its nonzero tail, so each input
                // component adds at most two outputs.
                double product0 = e[eIdx] * b;
                Split(e[eIdx], out double ahi, out double alo);
                double product1p = ahi * bhi - product0 + ahi * blo + alo * bhi + alo * blo;
                double sumP = TwoSum(Q, product1p, out double enow);
                if (enow != 0.0) h[hIdx++] = enow;
                Q = TwoSum(product0, sumP, out double enow2);
                if (enow2 != 0.0) h[hIdx++] = enow2;
            }

            // As in the merge, the carry is emitted whenever it is nonzero or the output would
            // otherwise be empty.
            if (Q != 0.0 || hIdx == 0) h[hIdx++] = Q;
            return hIdx;
        }

        /// <summary>expansion * expansion: e scaled by each component of f, summed</summary>
        public static int MultiplyExpansions(double[] e, int elen, double[] f, int flen, double[] h)
        {
            // scaled holds one scaled copy of e, at most 2 * elen components. The running product
            // lives in h: each pass adds the next scaled copy into the scratch array sum and
            // copies the result back, since the merge cannot write into one of its inputs. Earlier
            // contents of h are ignored because hlen starts at 0. h must hold 2 * elen * flen
            // entries, flen = 0 returns 0, and elen must be at least 1.
            double[] scaled = new double[2 * elen];
            double[] sum = new double[h.Length];
            int hlen = 0;
            for (int fIdx = 0; fIdx < flen; fIdx++)
            {
                int slen = ScaleExpansionZeroElim(e, elen, f[fIdx], scaled);
                hlen = FastExpansionSumZeroElim(h, hlen, scaled, slen, sum);
                Array.Copy(sum, h, hlen);
            }
            return hlen;
        }

        /// <summary>return the sum of the components of e (approx value)</summary>
        public static double Estimate(double[] e, int elen)
        {
            // Adds the components in stored order, smallest first, giving a rounded approximation
            // of the expansion. The predicates below return this value as their result.
            double q = 0.0;
            for (int i = 0; i < elen; i++) q += e[i];
            return q;
        }
    }

    /// <summary>Shewchuk orient2d / incircle predicates (Adapt variants).</summary>
    internal static class RobustPredicates2d
    {
        // Machine epsilon: 2^-53
        private const double Epsilon = 1.1102230246251565E-16; // 1 / (2^53)

        // Shewchuk error bound constants for orient2d
        private const double CcwErrBoundA = (3.0 + 16.0 * Epsilon) * Epsilon;
        /// <summary>
        /// The B and C bounds are used by Orient2dAdaptive, where both are multiplied by detsum.
        /// The A bound above applies to the plain floating-point determinant.
        /// </summary>
        private const double CcwErrBoundB = (2.0 + 12.0 * Epsilon) * Epsilon;
        private const double CcwErrBoundC = (9.0 + 64.0 * Epsilon) * Epsilon * Epsilon;

        // Shewchuk error bound constants for incircle
        private const double IccErrBoundA = (10.0 + 96.0 * Epsilon) * Epsilon;
        /// <summary>
        /// These incircle bounds are multiples to be applied to the permanent computed in InCircle.
        /// </summary>
        private const double IccErrBoundB = (4.0 + 48.0 * Epsilon) * Epsilon;
        private const double IccErrBoundC = (44.0 + 576.0 * Epsilon) * Epsilon * Epsilon;

        /// <summary>2D orientation test: > 0 CCW, < 0 CW, = 0 collinear (exact).</summary>
        public static double Orient2d(Rhino.Geometry.Point2d a, Rhino.Geometry.Point2d b, Rhino.Geometry.Point2d c)
        {
            // Computes the sign of the 2x2 determinant (a - c) x (b - c), positive when a, b, c
            // turn counterclockwise. Example: a = (0,0), b = (1,0), c = (0,1) gives detleft = 0
            // and detright = -1, so det = 1.
            double detleft = (a.X - c.X) * (b.Y - c.Y);
            double detright = (a.Y - c.Y) * (b.X - c.X);
            double det = detleft - detright;

            double detsum;
            // If the two products differ in sign, or detleft is zero, the subtraction cannot
            // cancel and the rounded det already has the right sign. Otherwise detsum = |detleft|
            // + |detright| scales the error bound.
            if (detleft > 0.0)
            {
                if (detright <= 0.0) return det; // different signs -> exact
                detsum = detleft + detright;
            }
            else if (detleft < 0.0)
            {
                if (detright >= 0.0) return det; // different signs -> exact
                detsum = -detleft - detright;
            }
            else
            {
                return det; // zero deterministic
            }

            // A det farther from zero than CcwErrBoundA * detsum keeps its sign. Only results near
            // zero go on to the adaptive stage.
            double errbound = CcwErrBoundA * detsum;
            if (det >= errbound || -det >= errbound) return det;

            return Orient2dAdaptive(a, b, c, detsum);
        }

        /// <summary>2D incircle test: > 0 inside, < 0 outside, = 0 cocircular.</summary>
        public static double InCircle(Rhino.Geometry.Point2d a, Rhino.Geometry.Point2d b,
            Rhino.Geometry.Point2d c, Rhino.Geometry.Point2d d)
        {
            // Translates the points so d is the origin. det is the lifted 3x3 determinant,
            // positive when d lies inside the circle through a, b, c given counterclockwise; the
            // sign flips for clockwise input.
            double adx = a.X - d.X, bdx = b.X - d.X, cdx = c.X - d.X;
            double ady = a.Y - d.Y, bdy = b.Y - d.Y, cdy = c.Y - d.Y;

            double bdxcdy = bdx * cdy;
            double cdxbdy = cdx * bdy;
            double cdxady = cdx * ady;
            double adxcdy = adx * cdy;
            double adxbdy = adx * bdy;
            double bdxady = bdx * ady;

            double alift = adx * adx + ady * ady;
            double blift = bdx * bdx + bdy * bdy;
            double clift = cdx * cdx + cdy * cdy;

            double det = alift * (bdxcdy - cdxbdy) + blift * (cdxady - adxcdy) + clift * (adxbdy - bdxady);

            // permanent is the same sum with every product taken in absolute value, so it bounds
            // how large the rounding error can grow. The test against IccErrBoundA * permanent
            // uses strict comparisons, so a det exactly on the bound goes to the exact stage.
            double permanent = (System.Math.Abs(bdxcdy) + System.Math.Abs(cdxbdy)) * alift
                             + (System.Math.Abs(cdxady) + System.Math.Abs(adxcdy)) * blift
                             + (System.Math.Abs(adxbdy) + System.Math.Abs(bdxady)) * clift;

            double errbound = IccErrBoundA * permanent;
            if (det > errbound || -det > errbound) return det;

            return InCircleAdaptive(a, b, c, d, permanent);
        }

        // ----------------- orient2d exact adaptive stage (Shewchuk) ------------

        private static double Orient2dAdaptive(Rhino.Geometry.Point2d a, Rhino.Geometry.Point2d b,
            Rhino.Geometry.Point2d c, double detsum)
        {
            // Refines in stages and returns as soon as an estimate clears its bound. The first
            // stage is the exact expansion of the products of rounded differences. The second
            // corrects that estimate with first-order difference tails. The last builds the full
            // product expansions including the tails.
            double acx = a.X - c.X;
            double bcx = b.X - c.X;
            double acy = a.Y - c.Y;
            double bcy = b.Y - c.Y;

            double detleftTail, detrightTail;
            double detleft = Expansion.TwoProduct(acx, bcy, out detleftTail);
            double detright = Expansion.TwoProduct(acy, bcx, out detrightTail);

            // B = detleft - detright as expansion (reverse sign of detright)
            double[] axbc = new double[4] { detleftTail, detleft, 0.0, 0.0 };
            double[] negAcycb = new double[4] { -detrightTail, -detright, 0.0, 0.0 };
            double[] B = new double[8];
            // Each product and its tail form a two-component expansion, tail first. Negating the
            // second turns the merge into detleft - detright, with at most 4 components.
            int Blen = Expansion.FastExpansionSumZeroElim(axbc, 2, negAcycb, 2, B);

            double det = Expansion.Estimate(B, Blen);
            double errbound = CcwErrBoundB * detsum + CcwErrBoundC * detsum;

            if (det >= errbound || -det >= errbound) return det;

            // Exact tail terms
            Expansion.TwoDiff(a.X, c.X, out double axErr);
            // These calls recover what the rounded subtractions acx, bcx, acy and bcy lost. The
            // returned differences are discarded because they equal the values already computed.
            // When all four tails are zero the differences were exact, so B was already the exact
            // determinant.
            Expansion.TwoDiff(b.X, c.X, out double bxErr);
            Expansion.TwoDiff(a.Y, c.Y, out double ayErr);
            Expansion.TwoDiff(b.Y, c.Y, out double byErr);

            // If all tails are zero, det is already final.
            if (axErr == 0.0 && bxErr == 0.0 && ayErr == 0.0 && byErr == 0.0)
                return det;

            // The correction adds the first-order cross terms acx*byErr + bcy*axErr - (acy*bxErr +
            // bcx*ayErr) of the expanded product. The second-order tail*tail terms are left to the
            // last stage.
            errbound = CcwErrBoundB * detsum + CcwErrBoundC * detsum;
            det += (acx * byErr + bcy * axErr) - (acy * bxErr + bcx * ayErr);

            if (det >= errbound || -det >= errbound) return det;

            // partial and u alternate as input and output because a merge must write to a separate
            // array. Each side sums four two-component products, reaching at most 8 components,
            // and the final difference reaches at most 16.
            double[] u = new double[8];
            double[] v = new double[8];
            double[] partial = new double[16];
            double[] leftExp = new double[8];
            double[] rightExp = new double[8];
            double[] result = new double[16];

            double tmp, tmpTail;

            // (acx + axErr) * (bcy + byErr) as expansion
            tmp = Expansion.TwoProduct(acx, bcy, out tmpTail);
            // The left side (acx + axErr)(bcy + byErr) is the sum of its four cross products, each
            // kept as a tail/value pair; the right side below repeats this for (acy + ayErr)(bcx +
            // bxErr).
            u[0] = tmpTail; u[1] = tmp;
            tmp = Expansion.TwoProduct(acx, byErr, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            int len = Expansion.FastExpansionSumZeroElim(u, 2, v, 2, partial);
            tmp = Expansion.TwoProduct(axErr, bcy, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            len = Expansion.FastExpansionSumZeroElim(partial, len, v, 2, u);
            tmp = Expansion.TwoProduct(axErr, byErr, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            int leftLen = Expansion.FastExpansionSumZeroElim(u, len, v, 2, leftExp);

            // (acy + ayErr) * (bcx + bxErr) as expansion
            tmp = Expansion.TwoProduct(acy, bcx, out tmpTail);
            u[0] = tmpTail; u[1] = tmp;
            tmp = Expansion.TwoProduct(acy, bxErr, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            len = Expansion.FastExpansionSumZeroElim(u, 2, v, 2, partial);
            tmp = Expansion.TwoProduct(ayErr, bcx, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            len = Expansion.FastExpansionSumZeroElim(partial, len, v, 2, u);
            tmp = Expansion.TwoProduct(ayErr, bxErr, out tmpTail);
            v[0] = tmpTail; v[1] = tmp;
            int rightLen = Expansion.FastExpansionSumZeroElim(u, len, v, 2, rightExp);
            // Negating every component negates the expansion, so the next merge yields left -
            // right.
            for (int i = 0; i < rightLen; i++) rightExp[i] = -rightExp[i];

            int resultLen = Expansion.FastExpansionSumZeroElim(leftExp, leftLen, rightExp, rightLen, result);

            // Returns the rounded sum of the final expansion.
            return Expansion.Estimate(result, resultLen);
        }

        // ----------------- incircle adaptive stage (Shewchuk) ------------

        private static double InCircleAdaptive(Rhino.Geometry.Point2d a, Rhino.Geometry.Point2d b,
            Rhino.Geometry.Point2d c, Rhino.Geometry.Point2d d, double permanent)
        {
            // Each difference is kept exactly, as its rounded value above its round-off.
            double[] adx = Diff(a.X, d.X), bdx = Diff(b.X, d.X), cdx = Diff(c.X, d.X);
            // Each two-component Diff is exact, so this stage rebuilds the whole determinant from
            // the input coordinates rather than from the floating-point values above.
            double[] ady = Diff(a.Y, d.Y), bdy = Diff(b.Y, d.Y), cdy = Diff(c.Y, d.Y);

            // B, C1 and D receive the 2x2 minors that multiply the lifts of a, b and c. A product
            // of two two-component expansions has at most 8 components, so each minor fits in 16.
            double[] B = new double[16];
            double[] C1 = new double[16];
            double[] D = new double[16];
            double[] temp1 = new double[8];
            double[] temp2 = new double[8];
            double[] temp8 = new double[16];

            int aDim = TwoTwoDiffExpand(bdx, bdy, cdx, cdy, B, temp1, temp2, temp8);
            int bDim = TwoTwoDiffExpand(cdx, cdy, adx, ady, C1, temp1, temp2, temp8);
            int cDim = TwoTwoDiffExpand(adx, ady, bdx, bdy, D, temp1, temp2, temp8);

            // Lifts are exact expansions too, so the whole determinant is exact.
            double[] adxS = new double[16];
            double[] bdxS = new double[16];
            double[] cdxS = new double[16];
            // Each lift is an exact expansion of dx^2 + dy^2 with at most 16 components.
            int aS = Lift(adx, ady, adxS, temp1, temp2);
            int bS = Lift(bdx, bdy, bdxS, temp1, temp2);
            int cS = Lift(cdx, cdy, cdxS, temp1, temp2);

            // A minor times a lift can reach 2 * 16 * 16 = 512 components, and the two merges can
            // reach 1024 and 1536, which sets these buffer sizes.
            double[] scB = new double[512];
            double[] scC = new double[512];
            double[] scD = new double[512];

            int sB = Expansion.MultiplyExpansions(B, aDim, adxS, aS, scB);
            int sC = Expansion.MultiplyExpansions(C1, bDim, bdxS, bS, scC);
            int sD = Expansion.MultiplyExpansions(D, cDim, cdxS, cS, scD);

            double[] scSum = new double[1024];
            int nSumBC = Expansion.FastExpansionSumZeroElim(scB, sB, scC, sC, scSum);

            double[] scAll = new double[1536];
            int nScAll = Expansion.FastExpansionSumZeroElim(scSum, nSumBC, scD, sD, scAll);

            double det = Expansion.Estimate(scAll, nScAll);

            return det; // the exact determinant's sign, from its full expansion
        }

        /// <summary>
        /// Returns an exact difference as a two-component expansion, smaller part first, as the
        /// expansion routines require.
        /// </summary>
        private static double[] Diff(double a, double b)
        {
            double hi = Expansion.TwoDiff(a, b, out double lo);
            return new double[2] { lo, hi };
        }

        /// <summary>
        /// temp1 and temp2 each need room for 8 components (2 * 2 * 2), and the result has at most
        /// 16. Both are overwritten.
        /// </summary>
        private static int Lift(double[] x, double[] y, double[] outLift, double[] temp1, double[] temp2)
        {
            // x*x + y*y as expansion
            int xxLen = Expansion.MultiplyExpansions(x, 2, x, 2, temp1);
            int yyLen = Expansion.MultiplyExpansions(y, 2, y, 2, temp2);
            return Expansion.FastExpansionSumZeroElim(temp1, xxLen, temp2, yyLen, outLift);
        }

        /// <summary>
        /// Computes an exact ax*by - ay*bx for two-component inputs. temp2 is negated in place
        /// before the merge, and both temps are overwritten on every call, so no result can be kept
        /// in them between calls.
        /// </summary>
        private static int TwoTwoDiffExpand(double[] ax, double[] ay, double[] bx, double[] by,
            double[] outDet, double[] temp1, double[] temp2, double[] temp3)
        {
            // det = ax*by - ay*bx as expansion
            int abpLen = Expansion.MultiplyExpansions(ax, 2, by, 2, temp1);
            int abnLen = Expansion.MultiplyExpansions(ay, 2, bx, 2, temp2);

            for (int i = 0; i < abnLen; i++) temp2[i] = -temp2[i];
            return Expansion.FastExpansionSumZeroElim(temp1, abpLen, temp2, abnLen, outDet);
        }
    }
}
