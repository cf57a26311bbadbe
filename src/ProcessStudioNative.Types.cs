/*
 * Keeps shared static settings for a preview path and test slide size, a COM message filter that
 * retries rejected calls, and plain records for font choices and shape measurements.
 */
using System;
using System.Runtime.InteropServices;

public static partial class ProcessStudioNative
{
    public static string PreviewPath = null;
    /// <summary>
    /// The default 720 by 540 gives a 4:3 slide.
    /// </summary>
    public static double TestSlideWidth = 720.0;
    public static double TestSlideHeight = 540.0;

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class BusyMessageFilter : IOleMessageFilter
    {
        public int HandleInComingCall(int callType, IntPtr caller, int ticks, IntPtr info)
        {
            return 0;
        }

        public int RetryRejectedCall(IntPtr callee, int ticks, int rejectType)
        {
            // Under the COM message filter contract, a rejected or retry-later call is retried
            // after 100 ms until 2500 ms have passed; any other case returns -1 to cancel, so at
            // ticks 2600 the call fails.
            return (((rejectType == 1) || (rejectType == 2)) && (ticks < 2500)) ? 100 : -1;
        }

        public int MessagePending(IntPtr callee, int ticks, int pendingType)
        {
            return 2;
        }
    }

    private sealed class FontChoice
    {
        public string Latin;
        public string EastAsian;
        public string Complex;
        public string Origin;

        public string Display
        {
            get
            {
                // Latin "A" with EastAsian "B" gives "A / B"; equal names show only once.
                return this.Latin + ((this.EastAsian == this.Latin) ? "" : (" / " + this.EastAsian));
            }
        }
    }

    private sealed class ShapeMetric
    {
        public string Key;
        public string Name;
        public string Latin;
        public string EastAsian;
        public double X;
        public double Y;
        public double W;
        public double H;
        public double Size;
        public int Type;
        public int Bold;
        public bool HasText;
    }
}
