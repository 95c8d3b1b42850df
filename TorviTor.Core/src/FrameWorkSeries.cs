/*
 * Measures work per frame. Add sums the duration and count of calls inside the current frame, and
 * EndFrame commits those totals as one frame sample and starts the next. Committed samples feed
 * the average, the peaks and a 95th percentile. The work and call count of the frame with the
 * longest reported frame time are kept separately. Samples stay in the list until Reset.
 */
using System;
using System.Collections.Generic;

namespace TorviTor.Core
{
    public sealed class FrameWorkSeries
    {
        private readonly List<double> frames = new List<double>();
        private int callsThisFrame;
        private double workThisFrame;
        private double total;
        private double longestFrame;

        public int Calls { get; private set; }
        public int PeakCalls { get; private set; }
        public double PeakMs { get; private set; }
        public double WorkOnLongestFrameMs { get; private set; }
        public int CallsOnLongestFrame { get; private set; }
        public double AverageMs => frames.Count == 0 ? 0.0 : total / frames.Count;

        public void Reset()
        {
            frames.Clear(); Calls = PeakCalls = callsThisFrame = CallsOnLongestFrame = 0;
            PeakMs = WorkOnLongestFrameMs = longestFrame = total = workThisFrame = 0.0;
        }

        public void Add(double milliseconds)
        {
            ++callsThisFrame;
            workThisFrame += milliseconds;
        }

        public void EndFrame(double frameMs)
        {
            frames.Add(workThisFrame);
            total += workThisFrame;
            Calls += callsThisFrame;
            PeakCalls = Math.Max(PeakCalls, callsThisFrame);
            PeakMs = Math.Max(PeakMs, workThisFrame);
            // The test is strictly greater, so among equally long frames the first one keeps its
            // work and call counts.
            if (frameMs > longestFrame)
            {
                longestFrame = frameMs;
                WorkOnLongestFrameMs = workThisFrame;
                CallsOnLongestFrame = callsThisFrame;
            }
            callsThisFrame = 0; workThisFrame = 0.0;
        }

        public double P95Ms()
        {
            if (frames.Count == 0) return 0.0;
            frames.Sort();
            // Nearest-rank percentile: with 20 frames, ceil(19) - 1 = 18, which is the 19th
            // smallest. Sorting in place does no harm, since nothing else depends on the order.
            int index = (int)Math.Ceiling(frames.Count * 0.95) - 1;
            return frames[index];
        }
    }
}
