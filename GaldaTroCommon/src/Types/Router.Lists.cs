using System.Linq;

namespace GaldaTro.Common.Types
{
    public partial class Router
    {
        /// <summary>
        /// Compares two lists item by item, in order; a null list counts as an empty one.
        /// </summary>
        private static bool ListsEqual(string[] first, string[] second)
        {
            return (first ?? new string[0]).SequenceEqual(second ?? new string[0]);
        }
    }
}
