/*
 * Turns a byte total and a transferred count into a clamped percentage plus both sizes scaled to
 * one unit chosen from the total, and reports false with a default value when the total is zero.
 */
using System;

namespace RenroRix.Notifications
{
    internal readonly record struct PadDragDropProgressPresentation(
        double Percentage,
        double TransferredSize,
        double TotalSize,
        string Unit);

    internal static class PadDragDropProgressFormatter
    {
        public static bool TryCreate(
            ulong totalLength,
            ulong transferredLength,
            out PadDragDropProgressPresentation presentation)
        {
            presentation = default;
            // A zero total would divide by zero in both the percentage and the size math, so there
            // is nothing to present.
            if (totalLength == 0)
            {
                return false;
            }

            double divisor;
            string unit;
            // The unit comes from the total only, so both sizes share it; a total of 5,000,000 is
            // under 1024³, giving MB and 5,000,000 / 1,048,576 ≈ 4.77.
            if (totalLength < 1024UL)
            {
                divisor = 1d;
                unit = "B";
            }
            else if (totalLength < 1024UL * 1024UL)
            {
                divisor = 1024d;
                unit = "KB";
            }
            else if (totalLength < 1024UL * 1024UL * 1024UL)
            {
                divisor = 1024d * 1024d;
                unit = "MB";
            }
            else
            {
                divisor = 1024d * 1024d * 1024d;
                unit = "GB";
            }

            // Clamping keeps a transferred count above the total at 100 instead of reporting more
            // than complete.
            presentation = new PadDragDropProgressPresentation(
                Math.Clamp(transferredLength * 100.0 / totalLength, 0d, 100d),
                transferredLength / divisor,
                totalLength / divisor,
                unit);
            return true;
        }
    }
}
