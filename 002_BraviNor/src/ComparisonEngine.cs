using System;
using System.Collections.Generic;

namespace BraviNor
{
    /// <summary>
    /// Picks one item: it must pass all required criteria, then the optional criteria are ranked
    /// with earlier ones weighing more.
    /// </summary>
    public class ComparisonEngine<T>
    {
        private IEnumerable<T> items;
        public IEnumerable<Func<T, bool>> RequiredCriteria { get; set; }
        public IEnumerable<Func<T, bool>> OrderedOptionalCriteria { get; set; }

        public ComparisonEngine(IEnumerable<T> items)
        {
            this.items = items;
        }

        public T Choose()
        {
            T chosenItem = default(T);
            // Starts at -1 so that an item with weight 0 can still be chosen.
            long maxOrderedWeight = -1;

            foreach (var item in items)
            {
                // Satisfy required criteria first.
                if (this.RequiredCriteria != null)
                {
                    var unsatisfied = false;
                    foreach (var criteria in this.RequiredCriteria)
                    {
                        if (!criteria(item))
                        {
                            unsatisfied = true;
                            break;
                        }
                    }

                    if (unsatisfied)
                    {
                        // Skip this item, doesn't match required criteria.
                        continue;
                    }
                }

                if (OrderedOptionalCriteria != null)
                {
                    // Satisfy ordered optional criteria next.
                    long currentOrderedWeight = 0;
                    foreach (var criteria in this.OrderedOptionalCriteria)
                    {
                        // shift to the left to make room for the new bit and guarantee that we'll always choose an item that satisfies a higher criterion.
                        currentOrderedWeight = currentOrderedWeight << 1;
                        if (criteria(item))
                        {
                            currentOrderedWeight++;
                        }
                    }

                    // The comparison is strict, so on equal weights the earliest item wins.
                    if (currentOrderedWeight > maxOrderedWeight)
                    {
                        chosenItem = item;
                        maxOrderedWeight = currentOrderedWeight;
                    }
                }
                else if (maxOrderedWeight < 0)
                {
                    // With no optional criteria, the first item passing the required ones wins.
                    chosenItem = item;
                    maxOrderedWeight = 0;
                }
            }

            return chosenItem;
        }
    }
}
