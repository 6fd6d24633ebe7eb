namespace System.Collections
{
    /// <summary>
    ///  集合辅助方法类
    /// </summary>
    public static class CollectionHelper
    {
        /// <summary>
        ///  将集合内所有元素复制到一个新的数组中
        /// </summary>
        /// <typeparam name="T"> 集合里元素类型 </typeparam>
        /// <param name="This"> 集合 </param>
        /// <returns> 返回的新数组 </returns>
        public static T[] ToArray<T>(this ICollection This)
        {
            // T must match the runtime element type, or CopyTo throws; the lock only guards
            // callers that also lock SyncRoot.
            T[] array;

            lock (This.SyncRoot)
            {
                array = new T[This.Count];
                This.CopyTo(array, 0);
            }

            return array;
        }

        /// <summary>
        /// The elements start at index in the new array. At index 0 a collection that is also
        /// non-generic is copied under its SyncRoot lock.
        /// </summary>
        public static T[] ToArray<T>(this Generic.ICollection<T> This, int index)
        {
            ICollection c = This as ICollection;
            if (c != null && index == 0)
                return ToArray<T>(c);

            T[] array = new T[This.Count + index];
            This.CopyTo(array, index);
            return array;
        }

        public static TValue[] ToArray<TKey, TValue>(this Generic.Dictionary<TKey, TValue>.ValueCollection This)
        {
            TValue[] array = new TValue[This.Count];
            This.CopyTo(array, 0);
            return array;
        }

        public static string[] ToArray(this Generic.Dictionary<string, string>.ValueCollection This)
        {
            string[] array = new string[This.Count];
            This.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Each value becomes its ToString text; a null value stays null.
        /// </summary>
        public static string[] ToArray(this Generic.Dictionary<string,object>.ValueCollection This)
        {
            object[] array = new object[This.Count];
            This.CopyTo(array, 0);
            return Array.ConvertAll(array, value => value == null ? null : value.ToString());
        }
    }
}
