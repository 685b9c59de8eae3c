/*
 * Clamps an int or double by applying Max then Min, so max wins whenever min exceeds max.
 */
using System;

namespace A{
    internal static class MathUtil{
        public static int Clamp(int value, int min, int max){
            return Math.Min(Math.Max(value, min), max);
        }

        public static double Clamp(double value, double min, double max){
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
