// Stand-in for Apple's Foundation framework, which cannot run on Linux: only the members that
// this project calls.
using System;

namespace Foundation
{
    public class NSObject
    {
        /// <summary>
        /// The stand-in has no run loop, so the action runs at once on the calling thread.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            action();
        }
    }

    public struct NSRange
    {
        public nint Location;
        public nint Length;

        public NSRange(nint start, nint len)
        {
            Location = start;
            Length = len;
        }
    }
}
