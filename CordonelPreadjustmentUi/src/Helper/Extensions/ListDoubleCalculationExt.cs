/*
 * Extension methods that compute the mean, variance and standard deviation of a List<double>,
 * either over the whole list or over the index range from start up to but not including end. The
 * whole-list forms return 0 for a null list and pass 0 and Count to the range forms. Standard
 * deviation is the square root of the range variance taken around the range mean.
 */
using System.Collections.Generic;
using System.Linq;

namespace CordonelPreadjustmentUi.Helper.Extensions
{
    public static class ListDoubleCalculationExt
    {
        public static double Mean(this List<double> values)
        {
            if (values == null)
                return 0;

            if (values.Count==0)
                return 0;

            return Mean(values, 0, values.Count);
        }

        public static double Mean(this List<double> values, int start,int end)
        {
            if (values == null)
                return 0;

            double sum = 0;

            // Sums indices start to end-1, so for [2,4,6,8] with start 1 and end 3 the result is
            // (4+6)/2 = 5. An empty range divides 0 by 0 and gives NaN.
            for (int i = start; i < end; i++)
            {
                sum += values[i];
            }
            return sum / (end - start);
        }

        public static double Variance(this List<double> values)
        {
            if (values == null)
                return 0;

            var mean = Mean(values);
            return Variance(values, mean, 0, values.Count);
        }

        public static double Variance(this List<double> values, double mean)
        {
            if (values == null)
                return 0;

            return Variance(values, mean, 0, values.Count);
        }

        public static double Variance(this List<double> values, double mean, int start, int end)
        {
            if (values == null)
                return 0;

            double sumOfSquares = 0;


            for (int i = start; i < end; i++)
            {
                sumOfSquares += System.Math.Pow(values[i] - mean, 2);
            }
            // The divisor is the element count, reduced by one only when start is above zero:
            // [1,2,3] around mean 2 over 0 to 3 gives sumOfSquares 2 and divisor 3, so 0.667,
            // while the range 1 to 3 around its mean 2.5 gives 0.5 divided by 1.
            var divisor = (end - start);

            if (start > 0) divisor--;

            return sumOfSquares / divisor;
        }

        public static double StandardDeviation(this List<double> values)
        {
            if (values == null)
                return 0;

            if (values.Count == 0)
                return 0;

            return StandardDeviation(values, 0, values.Count);
        }

        public static double StandardDeviation(this List<double> values, int start, int end)
        {
            var mean = Mean(values, start, end);
            var variance = Variance(values, mean, start, end);
            return System.Math.Sqrt(variance);
        }
    }
}
