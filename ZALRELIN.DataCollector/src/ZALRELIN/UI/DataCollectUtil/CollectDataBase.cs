namespace ZALRELIN.UI.DataCollectUtil
{
    using System.Collections.Generic;

    /// <summary>
    /// Base of a usage record. DataCollectorHelper writes the public properties of the derived
    /// type, then the appended key/value pairs in Datas, in the order they were appended.
    /// </summary>
    public class CollectDataBase
    {
        private readonly List<KeyValuePair<string, string>> datas = new List<KeyValuePair<string, string>>();

        public CollectDataBase()
        {
        }

        public CollectDataBase(string collectName)
        {
            CollectName = collectName;
        }

        /// <summary>
        /// The action the record was made for; not written into the record.
        /// </summary>
        protected string CollectName { get; private set; }

        public List<KeyValuePair<string, string>> Datas
        {
            get { return datas; }
        }

        public CollectDataBase Append(string key, string value)
        {
            datas.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }
    }
}
