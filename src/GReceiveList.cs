using System;
using System.Collections.Generic;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Seznam potvrzení o doručení zprávy (GSingleReceive).
    /// </summary>
    public class GReceiveList : Telvovio.General.IGObject
    {
        /// <summary>
        /// pokusí se přidat potvrzení doručení zprávy
        /// </summary>
        /// <param name="strcontent">obsah jednoho potvrzení o doručení</param>
        /// <returns>True pokud se podařilo potvrzení umístit do seznamu přijatých potvrzení.</returns>
        public bool TryAdd(string strcontent)
        {
            // Content that cannot be parsed is discarded, the list stays unchanged and the method
            // returns false.
            GSingleReceive gsr = new GSingleReceive();
            if (gsr.TryParse(strcontent))
            {
                AList.Add(gsr);
                return true;
            }
            return false;
        }

        public GSingleReceive Get(int index)
        {
            // An index out of range returns null instead of throwing. The indexer relies on this.
            if (index >= 0 && index < AList.Count)
            {
                return AList[index];
            }
            return null;
        }

        #region Konstruktory

        private readonly List<GSingleReceive> AList = new List<GSingleReceive>();

        #endregion
        /// <summary>
        /// Počet potvrzení v seznamu 
        /// </summary>
        public int Count { get => AList.Count; }

        /// <summary>
        /// Potvrzení přijaté zprávy na zadaném indexu v seznamu
        /// </summary>
        /// <param name="index">index v seznamu (0.. Count-1)</param>
        /// <returns>Potvrzení nebo null, pokud neni zadaný platný index</returns>
        public GSingleReceive this[int index] { get => Get(index); }

        /// <summary>
        /// Vrací první nalezené potvrzení, které začíná specifikovaným textem
        /// </summary>
        /// <param name="By">text začátku</param>
        /// <returns>nalezená instance nebo null, pokud nebylo nic nalezeno</returns>
        public GSingleReceive GetReceiveBy(string By)
        {
            // Case-insensitive prefix match, returning the first hit in insertion order. Only the
            // stored By value is trimmed, so leading spaces in the search text prevent a match.
            GSingleReceive R = null;
            GSingleReceive Receive;
            for (int i = 0; i < Count; i++)
            {
                Receive = this[i];
                if (Receive.By.ToUpper().Trim().StartsWith(By.ToUpper()))
                {
                    R = Receive;
                    break;
                }
            }
            return R;
        }
        /// <summary>
        /// Vrací poslední potvrzení v seznamu
        /// </summary>
        /// <returns>poslední nalezená instance nebo null, pokud nebylo nic nalezeno</returns>
        public GSingleReceive GetLastReceive()
        {
            // Returns the entry with the latest Date. On a tie the earlier index wins, because the
            // comparison is strict. Entries dated DateTime.MinValue are never picked, so a list
            // holding only those returns null.
            DateTime MaxDate = DateTime.MinValue;
            DateTime TmpDate = DateTime.MinValue;
            int Index = -1;

            GSingleReceive R = null;

            for (int i = 0; i < Count; i++)
            {
                TmpDate = this[i].Date;
                if (TmpDate > MaxDate)
                {
                    MaxDate = TmpDate;
                    Index = i;
                }
            }
            if (Index >= 0)
            {
                R = this[Index];
            }
            return R;
        }
        /// <summary>
        /// Vymaže všechna potvrzení ze seznamu potvrzení
        /// </summary>
        public void Clear()
        {
            AList.Clear();
        }
    }
}
