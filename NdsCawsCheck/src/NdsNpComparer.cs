/*
 * Non-generic equality comparer that calls two objects equal whenever their hash codes match; a
 * null first argument throws NullReferenceException.
 */
#region

using System.Collections.Generic;
using System.Collections;

#endregion

namespace NdsCawsCheck
{
    class NdsNpComparer : IEqualityComparer
    {
        public bool Equals(object x, object y)
        {
            return x.GetHashCode() == y.GetHashCode();
        }

        public int GetHashCode(object obj)
        {
            return obj.GetHashCode();
        }
    }
}
