/*
 * Splits a list into consecutive chunks with Skip and Take: 25 items at size 10 give chunks of 10,
 * 10 and 5; an empty list gives none.
 */
using System.Collections.Generic;
using System.Linq;

namespace quaritor.Neptune.Pipeline
{
    public static class BatchUtils 
    {
        public static List<List<T>> CreateBatches<T>(List<T> objs, int batchSize)
        {
            var batches = new List<List<T>>();

            for (int i = 0; i < objs.Count; i+=batchSize)
            {
                batches.Add(objs.Skip(i).Take(batchSize).ToList());
            }
            
            return batches;
        }
    }
}
