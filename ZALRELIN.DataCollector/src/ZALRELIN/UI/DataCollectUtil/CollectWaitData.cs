/*
 * Holds a named collection node, a done flag and a lazily created list of CollectDataBase entries
 * that can be built up by chained Append calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Syromex.CBS;
using Syromex.WSDATA;
namespace ZALRELIN.UI.DataCollectUtil
{
    [Obfuscation]
    public class CollectWaitData
    {
        /// <summary>
        /// Creates the list on first use, including after CollectDatas was set to null, and returns
        /// this for chaining: new CollectWaitData().Append(a).Append(b) holds two entries.
        /// </summary>
        public CollectWaitData Append(CollectDataBase collectDataBase)
        {
            if (collectDatas == null)
            {
                collectDatas = new List<CollectDataBase>();
            }
            collectDatas.Add(collectDataBase);
            return this;
        }

        private String collectNode;
        public String CollectNode
        {
            get { return collectNode; }
            set { collectNode = value; }
        }

        private Boolean hasDone;
        public Boolean HasDone
        {
            get { return hasDone; }
            set { hasDone = value; }
        }

        private List<CollectDataBase> collectDatas;

        public List<CollectDataBase> CollectDatas
        {
            get { return collectDatas; }
            // Replaces the list reference itself, so later Append calls add to the caller's list.
            set { collectDatas = value; }
        }
    }
}
