/*
 * Compares hands by Id alone, so two different instances with the same Id are equal and hash
 * alike, and two nulls are also equal.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALDENO.DataProviders.Models.Comparers
{
    public class HandModelIdComparer : IEqualityComparer<HandModel>
    {
        public bool Equals(HandModel x, HandModel y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x.Id == y.Id;
        }

        public int GetHashCode([DisallowNull] HandModel obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
