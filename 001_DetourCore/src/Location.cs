/*
 * Keeps a pose estimate whose position and angle fields live in a wrapped Frame, plus fit and
 * strength values, and adds LINQ helpers that return every element tied at the smallest or largest
 * key.
 */
namespace DetourCore
{
    using System;
    using System.Collections.Generic;
    using DetourCore.Types;

    public class Location
    {
        public Keyframe reference;
        public double fitW = 1;
        public float strength = 1;
        public bool hasRotation = true;
        public bool hasTranslation = true;
        public bool unstable = false;
        public static string lastInitPosFn;
        public Frame warped;
        /// <summary>
        /// The Frame is kept by reference, not copied, so the setters below change the caller's
        /// Frame and its later changes show here; a null warp makes every pose property throw.
        /// </summary>
        public Location(Frame warp)
        {
            warped = warp;
        }
        public float x
        {
            get { return warped.x; }
            set { warped.x = value; }
        }
        public float y
        {
            get { return warped.y; }
            set { warped.y = value; }
        }
        public float th
        {
            get { return warped.th; }
            set { warped.th = value; }
        }
        public float z
        {
            get { return warped.z; }
            set { warped.z = value; }
        }
        public float alt
        {
            get { return warped.alt; }
            set { warped.alt = value; }
        }
        public float roll
        {
            get { return warped.roll; }
            set { warped.roll = value; }
        }
        public long st_time
        {
            get { return warped.st_time; }
            set { warped.st_time = value; }
        }
        public int l_step
        {
            get { return warped.l_step; }
            set { warped.l_step = value; }
        }
    }
    public static class ExtremaExtensions
    {
        /// <summary>
        /// Calls MoreLinq's MinBy directly so it yields every element sharing the smallest key,
        /// e.g. keys 3, 1, 1 give both elements keyed 1.
        /// </summary>
        public static MoreLinq.IExtremaEnumerable<T> MinByAll<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
        {
            return MoreLinq.MoreEnumerable.MinBy(source, selector);
        }

        public static MoreLinq.IExtremaEnumerable<T> MaxByAll<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
        {
            return MoreLinq.MoreEnumerable.MaxBy(source, selector);
        }
    }
}
