/*
 * Keeps a typed list of DatabaseInfo records on top of CollectionBase, which runs OnValidate
 * before items are stored, and offers a forward cursor through GetNext.
 */
using System;
using System.Collections;

namespace MsSqlServerInfo
{
    public class DatabaseInfos : CollectionBase
    {
        public DatabaseInfo this[int index]
        {
            get
            {
                return ((DatabaseInfo)List[index]);
            }
            set
            {
                List[index] = value;
            }
        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of DatabaseInfo is rejected with
        /// ArgumentException.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (value.GetType() != typeof(DatabaseInfo)) 
            {
                throw new ArgumentException("value must be of type DatabaseInfo.", "value");
            }
        }

        public int Add(DatabaseInfo value)
        {
            return (List.Add(value));
        }

        public int IndexOf(DatabaseInfo value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, DatabaseInfo value)
        {
            List.Insert(index, value);
        }

        public void Remove(DatabaseInfo value)
        {
            List.Remove(value);
        }

        public bool Contains(DatabaseInfo value)
        {
            return (List.Contains(value));
        }

        public int MyCount
        {
            get
            {
                return (Count);
            }
        }

        /// <summary>
        /// Cursor for GetNext; it starts before the first item, and nothing in this class moves it
        /// back.
        /// </summary>
        private int _current = -1;

        /// <summary>
        /// Advances the cursor and returns that item, so the first call returns index 0 and a call
        /// past the last item throws from the indexer.
        /// </summary>
        public DatabaseInfo GetNext()
        {
            _current++;
            return (this[_current]);
        }
    }
}
