/*
 * Keeps an in-memory, position-ordered list of POP3 message entries (message number, size, UIDL).
 * Entries are added by Add and read back by position, message number or UIDL, and the lookups
 * return -1 when nothing matches.
 */
using System;
using System.Collections.Generic;

namespace Telvovio.Support.Mail
{
    public class GPOP3ItemArray
    {
        private List<GPOP3Item> moPOP3Messages = new List<GPOP3Item>();

        public GPOP3ItemArray()
        {
        }

        /// <summary>
        /// Throws for any index outside 0..Count-1, with a separate message for an empty list, so
        /// GetItem never passes a bad index to the list.
        /// </summary>
        private void CheckIndex(int index)
        {
            if (moPOP3Messages.Count == 0)
            {
                throw new Exception("Array is empty");
            }

            if (index < 0)
            {
                throw new Exception("Index must be greather than zero");
            }

            if (index >= moPOP3Messages.Count)
            {
                throw new Exception("Index must be lover than smaller than [" + moPOP3Messages.Count.ToString() + "]");
            }
        }

        public int Count => moPOP3Messages.Count;

        public void Add(GPOP3Item item)
        {
            moPOP3Messages.Add(item);
        }

        public void Add(int aMessageNum, long aSize, string aUidl)
        {
            GPOP3Item Item = new GPOP3Item();
            Item.MessageNum = aMessageNum;
            Item.Size = aSize;
            Item.Uidl = aUidl;
            Add(Item);
        }

        public GPOP3Item GetItem(int index)
        {
            CheckIndex(index);
            return moPOP3Messages[index];
        }

        /// <summary>
        /// A linear scan that returns the first position whose MessageNum equals msgNum, so with
        /// duplicates the earliest entry wins.
        /// </summary>
        public int IndexOfMessageNum(int msgNum)
        {
            int Res = -1;
            for (int i = 0; i < moPOP3Messages.Count; i++)
            {
                if (moPOP3Messages[i].MessageNum == msgNum)
                {
                    Res = i;
                    break;
                }
            }
            return Res;
        }

        /// <summary>
        /// Both sides are trimmed and upper-cased before comparing, so " abc " matches "ABC". The
        /// first match wins.
        /// </summary>
        public int IndexOfUIDL(string UIDL)
        {
            int Res = -1;
            for (int i = 0; i < moPOP3Messages.Count; i++)
            {
                if (moPOP3Messages[i].Uidl.Trim().ToUpper() == UIDL.Trim().ToUpper())
                {
                    Res = i;
                    break;
                }
            }
            return Res;
        }

        public void Clear()
        {
            moPOP3Messages.Clear();
        }
    }
}
