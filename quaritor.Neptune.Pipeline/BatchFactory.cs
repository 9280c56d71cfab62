/*
 * Splits one context object into several objects of the same shape, each holding one slice of
 * every collection property, and merges such objects back into a base object. CreateBatches sets
 * the number of batches from the largest array, List<T> or ICollection<T> property. It builds each
 * batch with a parameterless constructor, slices collections through GetBatchForProperty and
 * shares every other property value. Merge empties the base's collection properties and appends
 * each batch's collections in list order, so batch order decides item order. Properties marked
 * BatchIgnore take no part in slicing or merging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune.Pipeline
{
    public static class BatchFactory
    {
        /// <summary>
        /// When the untyped overload returns null because nothing is batchable, Cast receives null
        /// and throws ArgumentNullException instead of passing the null on.
        /// </summary>
        public static List<TContext> CreateBatches<TContext>(IContext baseObj, int batchSize)
            => CreateBatches(typeof(TContext), baseObj, batchSize).Cast<TContext>().ToList();

        /// <summary>
        /// Returns null when no countable collection has items; otherwise returns one new object
        /// per batch, where batch i holds the items from i*batchSize up to (i+1)*batchSize of each
        /// collection.
        /// </summary>
        public static List<IContext> CreateBatches(Type contextType, IContext baseObj, int batchSize)
        {
           Logger.Spam($"BatchFactory.CreateBatches: BatchSize[{batchSize}]");
            
           // These PropertyInfo objects come from the base object's runtime type and are later set
           // on the new instances, so those instances must be of the types that declare them, such
           // as the base object's own type.
           var props = baseObj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
           // Only declared types T[], List<T> and ICollection<T> count towards the number of
           // batches; IEnumerable<T> and dictionary properties are sliced later with the same
           // indexes but never decide how many batches there are.
           var baseObjBatches = props
               .Where(p => p.PropertyType.IsArray || 
                         (p.PropertyType.IsGenericType &&
                          p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)) ||
                         (p.PropertyType.IsGenericType && 
                          p.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)))
               .ToList();

           Logger.Spam($"BatchFactory.FindingMaxBatch: Properties[{baseObjBatches.Count}]");
           var findMaxBatchProperty = FindMaxBatchProperty(baseObj, baseObjBatches);   
           PropertyInfo maxBatchProperty = findMaxBatchProperty.MaxBatchProperty;
           int itemCount = findMaxBatchProperty.MaxItemCount;

           // Null means no countable property exists; zero means every countable property is null
           // or empty.
           if (maxBatchProperty == null || itemCount == 0)
           {
               var names = baseObjBatches.Select(p => p.Name).ToList();
               var objName = baseObj.GetType().Name;
               
               Logger.Spam($"No batchable collections[{objName}] with items found.\n maxBatchPropertyIsNull[{maxBatchProperty == null}] maxItemCount[{itemCount}].\n{string.Join(",", names)}");
               return null;
           }

           // Calculate total batches based on the largest collection
           int totalBatches = (int)Math.Ceiling((double)itemCount / batchSize);

           // Worked example: 25 items with batchSize 10 give Ceiling(2.5) = 3 batches, covering
           // items 0-9, 10-19 and 20-24.
           var contextList = new List<IContext>(totalBatches);

           // Create N batches
           for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
           {
               object batchObj = null;
               // Each batch gets a fresh instance, so contextType needs a parameterless
               // constructor; any failure is rethrown naming the type, with the original as inner
               // exception.
               try
               {
                   batchObj = Activator.CreateInstance(contextType);
               }
               catch (Exception e)
               {
                   throw new Exception($"Requires a empty default constructor {contextType}()", e);
               }

               foreach (var prop in props)
               {
                   // Ignored properties are not assigned at all; the batch keeps whatever its
                   // constructor set.
                   if (Attribute.IsDefined(prop, typeof(BatchIgnoreAttribute)))
                       continue;

                   // This test is wider than the counting filter above: IEnumerable<T> and
                   // dictionary properties are sliced here too.
                   if (IsListArrayCollection(prop))
                   {
                       var baseList = prop.GetValue(baseObj);
                       var batchList = GetBatchForProperty(prop, baseList, batchIndex, batchSize);
                       prop.SetValue(batchObj, batchList);
                   }
                   else
                   {
                       // Non-collection values are assigned as they are, so every batch refers to
                       // the same object for reference-typed properties, and a change made through
                       // one batch is seen by all.
                       var batchValue = prop.GetValue(baseObj); 
                       prop.SetValue(batchObj, batchValue);
                   }
               }

               contextList.Add(batchObj as IContext);
           }

           return contextList;
        }

        private static bool IsListArrayCollection(PropertyInfo prop)
        {
            return prop.PropertyType.IsArray ||
                   (prop.PropertyType.IsGenericType &&
                    prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>)) ||
                   (prop.PropertyType.IsGenericType &&
                    prop.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)) ||
                   (prop.PropertyType.IsGenericType &&
                    prop.PropertyType.GetGenericTypeDefinition() == typeof(IEnumerable<>)) ||
                   (typeof(IDictionary).IsAssignableFrom(prop.PropertyType));
        }
        
        /// <summary>
        /// Pair returned by FindMaxBatchProperty: the property with the most items and that item
        /// count.
        /// </summary>
        private class FoundMatchBatchProperty
        {
            public PropertyInfo MaxBatchProperty { get; set; }
            public int MaxItemCount { get; set; }
        }

        /// <summary>
        /// Keeps the first property with the strictly highest count, so on a tie the earlier
        /// property in reflection order wins; null and empty collections never replace the starting
        /// null and 0.
        /// </summary>
        private static FoundMatchBatchProperty FindMaxBatchProperty(IContext baseObj, List<PropertyInfo> batchListProperties)
        {
            Logger.Spam($"BatchFactory.FindMaxBatch: Count[{batchListProperties.Count}]");
            
            PropertyInfo maxBatchProperty = null;
            int itemCount = 0;
            foreach (var prop in batchListProperties)
            {
                var propValue = GetCollectionCount(prop.GetValue(baseObj));
                if (propValue > itemCount)
                {
                    itemCount = propValue;
                    maxBatchProperty = prop;
                }
            }

            return new FoundMatchBatchProperty
            {
                MaxBatchProperty = maxBatchProperty,
                MaxItemCount = itemCount
            };
        }

        /// <summary>
        /// Null counts as zero. ICollection answers from Count directly; other sequences, such as
        /// an ICollection&lt;T&gt; without the non-generic interface, are enumerated in full to
        /// count them.
        /// </summary>
        private static int GetCollectionCount(object collection)
        {
            if (collection == null)
                return 0;

            // Handle ICollection (List<T>, Array, etc.)
            if (collection is ICollection icollection)
                return icollection.Count;

            // Handle IEnumerable (general collections)
            if (collection is IEnumerable enumerable)
                return enumerable.Cast<object>().Count(); // Cast to count manually
            // A value that is not enumerable cannot be counted.
            throw new InvalidOperationException("Property is not a collection.");
        }

        /// <summary>
        /// A shorter collection runs out before the largest one. count then goes to zero or below,
        /// so its batch is empty.
        /// </summary>
        private static object GetBatchForProperty(PropertyInfo prop, object originalCollection, int batchIndex, int batchSize)
        {
            // A null source stays null in the batch rather than becoming an empty collection.
            if (originalCollection == null)
                return null;

            Type collectionType = prop.PropertyType;

            // Handle Array (e.g., T[])
            if (collectionType.IsArray)
            {
                var array = (Array)originalCollection;
                int start = batchIndex * batchSize;
                // Example: length 25, batchSize 10 and batchIndex 2 give start 20 and count
                // Min(10, 5) = 5; batchIndex 3 would give -5, clamped to 0.
                int count = Math.Max(0, Math.Min(batchSize, array.Length - start));

                Array batchArray = Array.CreateInstance(collectionType.GetElementType(), count);
                if (count > 0)
                    Array.Copy(array, start, batchArray, 0, count);
                return batchArray;
            }
            
            // Only types implementing the non-generic IDictionary, such as
            // Dictionary<TKey,TValue>, land here; the declared property type is instantiated, so
            // it must be a concrete class with a parameterless constructor.
            if (typeof(IDictionary).IsAssignableFrom(collectionType)) // Handle IDictionary (e.g., Dictionary<TKey, TValue>)
            {
                var dictionary = (IDictionary)originalCollection;
                int start = batchIndex * batchSize;
                // Count is not clamped, but a negative count makes start + count smaller than
                // start, so no entry passes the range test below.
                int count = Math.Min(batchSize, dictionary.Count - start);

                // Create a new dictionary of the same type using reflection
                IDictionary batchDictionary = (IDictionary)Activator.CreateInstance(collectionType);

                int currentIndex = 0;
                // Entries are picked by position in the dictionary's enumeration order, and the
                // whole dictionary is walked again for every batch.
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (currentIndex >= start && currentIndex < start + count)
                    {
                        batchDictionary.Add(entry.Key, entry.Value);
                    }
                    currentIndex++;
                }

                return batchDictionary;
            }
            // List<T> and other IList types reach here, since arrays were handled above; the
            // declared type itself is instantiated for the slice.
            if (typeof(IList).IsAssignableFrom(collectionType))
            {
                var list = (IList)originalCollection;
                int start = batchIndex * batchSize;
                int count = Math.Min(batchSize, list.Count - start);

                IList batchList = (IList)Activator.CreateInstance(collectionType); // Create instance with correct type
                for (int i = start; i < start + count; i++)
                {
                    batchList.Add(list[i]);
                }
                return batchList;
            }
            // ICollection<T> and IEnumerable<T> properties end up here, because those interfaces
            // do not extend the non-generic IList; the slice is first collected into a List<T> of
            // the first generic argument.
            if (collectionType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(collectionType))
            {
                // Handle generic IEnumerable<T>
                Type elementType = collectionType.GetGenericArguments()[0];
                Type batchListType = typeof(List<>).MakeGenericType(elementType); // Create List<T> instance

                IList batchList = (IList)Activator.CreateInstance(batchListType);
                IEnumerable sourceEnumerable = (IEnumerable)originalCollection;

                int startIndex = batchIndex * batchSize;
                int endIndex = startIndex + batchSize;
                int currentIndex = 0;

                foreach (var item in sourceEnumerable)
                {
                    if (currentIndex >= startIndex && currentIndex < endIndex)
                        batchList.Add(item);

                    currentIndex++;
                    // Once endIndex is reached the rest of the source is not enumerated, so a lazy
                    // sequence is read only as far as this batch needs.
                    if (currentIndex >= endIndex)
                        break; // Stop after filling the batch
                }

                // Ensure returned collection matches the property type
                if (collectionType.IsAssignableFrom(batchListType))
                    return batchList; // Assign the List<T> directly if possible

                // Reached only when the declared type cannot hold a List<T>; that type is then
                // created and filled through its public Add method.
                object instance = Activator.CreateInstance(collectionType);
                {
                    // Try finding an "Add" method and use dynamic invocation
                    var addMethod = collectionType.GetMethod("Add");
                    if (addMethod != null)
                    {
                        foreach (var item in batchList)
                        {
                            addMethod.Invoke(instance, new object[] { item });
                        }

                        return instance;
                    }

                    throw new InvalidOperationException($"Cannot add items to collection type {collectionType.Name}.");
                }
            }
            
            throw new InvalidOperationException($"Property {prop.Name} with [BatchListAttribute] is not a supported collection type.");
        }

        /// <summary>
        /// A single batch is returned itself and the base is left untouched; otherwise the base's
        /// collections are emptied and refilled from the batches in list order, while its
        /// non-collection properties keep their own values.
        /// </summary>
        public static IContext Merge(IContext baseContext, List<IContext> batches)
        {
            if (batches.Count <= 1)
                return batches[0];
            
            ClearIEnumerableProperties(baseContext); // make empty all properties;
            foreach (var batch in batches)
            {
                MergeIEnumerableProperties(baseContext, batch);
            }

            return baseContext;
        }

        /// <summary>
        /// Strings are treated as primitive here because they implement IEnumerable&lt;char&gt; and
        /// would otherwise be emptied as collections.
        /// </summary>
        private static bool IsPrimitive(PropertyInfo prop) => prop.PropertyType.IsPrimitive || prop.PropertyType == typeof(string) || prop.PropertyType == typeof(decimal);

        private static void ClearIEnumerableProperties(IContext context)
        {
            // GetProperties() with no flags returns public instance and static properties.
            var properties = context.GetType().GetProperties();
            foreach (var prop in properties)
            {
                if (IsPrimitive(prop)) 
                    continue; // set value may not work on primitives
                // Batches never got a marked property, so the base keeps its own.
                if (Attribute.IsDefined(prop, typeof(BatchIgnoreAttribute)))
                    continue;

                if (typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) || prop.PropertyType.IsArray)
                {
                    if (prop.PropertyType.IsArray)
                    {
                        // A zero-length array of the element type gives the merge something to
                        // concatenate onto.
                        prop.SetValue(context, Array.CreateInstance(prop.PropertyType.GetElementType(), 0));
                    }
                    else if (!prop.CanWrite)
                    {
                        // A getter-only collection is emptied in place.
                        (prop.GetValue(context) as IList)?.Clear();
                    }
                    else
                    {
                        // An interface type cannot be created, so it is left null and the merge
                        // takes the first batch's collection.
                        prop.SetValue(context, prop.PropertyType.IsInterface ? null : Activator.CreateInstance(prop.PropertyType));
                    }
                }
            }
        }
        
        /// <summary>
        /// Strings are excluded so they are not merged as character sequences.
        /// </summary>
        private static bool IsIEnumerable(PropertyInfo prop) => typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) && prop.PropertyType != typeof(string);
        private static void MergeIEnumerableProperties(IContext baseContext, IContext batch)
        {
            // Properties are read from the batch's type and applied to the base object, so both
            // must carry those properties.
            var properties = batch.GetType().GetProperties();

            foreach (var prop in properties)
            {
                if (!IsIEnumerable(prop) || Attribute.IsDefined(prop, typeof(BatchIgnoreAttribute)))
                    continue;

                var batchValue = prop.GetValue(batch);
                var baseValue = prop.GetValue(baseContext);
            
                // Here the base takes the batch's own collection object, so that batch's
                // collection grows as later batches are appended into it.
                if(baseValue == null)
                {
                    prop.SetValue(baseContext, batchValue);
                }
                else if(!TryAddItemsToCollection(baseValue, batchValue))
                {
                    // Arrays cannot grow, so a new array of the combined length is built with the
                    // base items first; for example 10 + 5 items give 15 elements, with the
                    // batch's items at indexes 10 to 14.
                    if (baseValue is Array baseArray && batchValue is Array batchArray)
                    {
                        Logger.Debug($"{baseArray.Length} + {batchArray.Length} = {baseArray.Length + batchArray.Length}");
                        int size1 = baseArray.Length;
                        int size2 = batchArray.Length;
                        int newSize = size1 + size2;
                        Array result = Array.CreateInstance(baseArray.GetType().GetElementType(), newSize);

                        // Copy elements immutably
                        Array.Copy(baseArray, 0, result, 0, size1);
                        Array.Copy(batchArray, 0, result, size1, size2);
                        
                        prop.SetValue(baseContext, result);
                    }
                    else
                        throw new InvalidOperationException($"Cannot merge collections for {batch.GetType()}.{prop.Name}.");
                }
            }
        }

        /// <summary>
        /// Appends batch items to the base collection in place and returns true, or returns false
        /// when it cannot, which leaves arrays to the caller. A null side is replaced by a new
        /// instance of the other side's type first.
        /// </summary>
        private static bool TryAddItemsToCollection(object baseValue, object batchValue)
        {
            Type type = baseValue?.GetType() ?? batchValue?.GetType();
            
            if (type == null)
                throw new InvalidOperationException("Cannot merge collections as the type are unknown. Both base and batch values are null.");
            
            if (baseValue == null)
                baseValue = Activator.CreateInstance(type);
            if (batchValue == null)
                batchValue = Activator.CreateInstance(type);
            
            // Handle Array
            if (baseValue is Array && batchValue is Array) {
               
                return false; // arrays are concatenated by the caller
            }

            // Handle IList
            if (baseValue is IList baseList)
            {
                // A batch value that is not enumerable falls through to the final false.
                if (batchValue is IEnumerable batchEnumerable)
                {
                    foreach (var item in batchEnumerable)
                    {
                        baseList.Add(item);
                    }
                    return true;
                }
            }
            else
            {
                // Handle generic collections with 'Add' method (e.g., List<T>, HashSet<T>, etc.)
                var genericInterface = baseValue.GetType().GetInterfaces()
                    .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));

                // For a Dictionary<TKey,TValue> this finds ICollection<KeyValuePair<TKey,TValue>>,
                // whose Add takes the pairs the batch yields; a key already in the base makes the
                // invoked Add fail.
                if (genericInterface != null )
                {
                    var addMethod = genericInterface.GetMethod("Add");
                    if(addMethod != null)
                    {
                        if (batchValue is IEnumerable batchEnumerable)
                        {
                            foreach (var item in batchEnumerable)
                            {
                                addMethod.Invoke(baseValue, new object[] { item });
                            }

                            return true;

                        }
                    }
                }
            }

            return false; // Unsupported collection type
        }
    }
}
