/*
 * Extension methods compute mean, variance and standard deviation over a whole list of doubles or
 * over the half-open index range from start up to, but not including, end. The whole-list forms
 * return 0 for a null list, and Mean and StandardDeviation also return 0 for an empty one;
 * otherwise they delegate to the range forms. StandardDeviation takes the square root of the range
 * variance around the range mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CordonelPreadjustmentUi.Helper.Extensions
{
    /// <summary>
    /// This handles the calculation of meanValue, variance and standard deviation.
    /// </summary>
    public static class ListDoubleCalculationExt
    {

        public static Double Mean(this List<Double> values)
        {
            if (values == null)
            {
                return 0;
            }
            return (values.Count == 0) ? 0 : Mean(values, 0, values.Count);
        }

        public static Double Mean(this List<Double> values, int start, int end)
        {
            if (values == null)
            {
                return 0;
            }

            Double s = 0;
            for (int i = start; i < end; i++)
            {
                s += values[i];
            }

            // Divides by the range length; for example, 2, 4 and 6 over 0..3 give 12 / 3 = 4.
            return s / (end - start);
        }

        public static Double Variance(this List<Double> values)
        {
            if (values == null)
            {
                return 0;
            }
            return Variance(values, Mean(values), 0, values.Count);
        }

        public static Double Variance(this List<Double> values, Double mean)
        {
            if (values == null)
            {
                return 0;
            }
            return Variance(values, mean, 0, values.Count);
        }

        public static Double Variance(this List<Double> values, Double mean, int start, int end)
        {
            if (values == null)
            {
                return 0;
            }

            Double s = 0; int size;
            for (int i = start; i < end; i++)
            {
                s += (Double)Math.Pow(values[i] - mean, 2);
            }
            // The divisor is the range length, reduced by one only when the range starts past
            // index 0. For 2, 4 and 6 with mean 4 over 0..3, the squared deviations sum to 8,
            // giving 8 / 3; over 1..3 with mean 5 they sum to 2, giving 2 / 1.
            size = (end - start);
            if (start > 0) size -= 1;
            return s / size;
        }

        public static Double StandardDeviation(this List<Double> values)
        {
            if (values == null)
            {
                return 0;
            }

            return (values.Count == 0) ? 0 : StandardDeviation(values, 0, values.Count);
        }

        public static Double StandardDeviation(this List<Double> values, int start, int end)
        {
            Double m = Mean(values, start, end), v = Variance(values, m, start, end);
            return (Double)Math.Sqrt(v);
        }
    }
}
