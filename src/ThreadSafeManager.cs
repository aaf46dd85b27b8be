/*
 * Keeps a string-keyed set of items that many threads can add to, read and remove from, with every
 * dictionary access taking the same private lock. Each item gets either a caller-chosen name or a
 * new GUID string as its key. Default values (null, or zero for value types) are refused with
 * false, and so are duplicates. Refused defaults are logged when a logger was given. Lookups
 * return default(T) on a miss, and GetAllItemsFromInstanceList hands back a copy so callers can
 * iterate without holding the lock.
 */
using System.Collections.Generic;

namespace LordeVan.XStream.Library
{
    public sealed class ThreadSafeManager<T>
    {
        private Dictionary<string, T> _synchronizedObjects
        {
            get;
            set;
        }

        private log4net.ILog _Logger
        {
            get;
            set;
        }

        /// <summary>
        /// Lock object guarding _synchronizedObjects; each method that reads or changes the
        /// dictionary takes it.
        /// </summary>
        private object _threadSynObj = new object();

        public ThreadSafeManager(log4net.ILog logger)
        {
            _Logger = logger;
            _synchronizedObjects = new Dictionary<string, T>();
        }
        /// <summary>
        /// The count can change as soon as the lock is released.
        /// </summary>
        public int GetItemCount()
        {
            lock (_threadSynObj)
            {
                return _synchronizedObjects.Count;
            }
        }

        /// <summary>
        /// Clears the sychronized list.
        /// </summary>

        public void Clear()
        {
            lock (_threadSynObj)
            {
                _synchronizedObjects.Clear();
            }
        }

        /// <summary>
        /// Returns the item with the name passed if found, if not found an empty/null T object will be returned.  
        /// </summary>
	    public T GetItemFromInstanceList(string objectName)
        {
            lock(_threadSynObj)
            {
                if(_synchronizedObjects.ContainsKey(objectName))
                {
                    return _synchronizedObjects[objectName];
                }
            }
            return default(T);
        }
        /// <summary>
        /// Returns all the items in the synchronized collection or an empty list.
        /// </summary>
        public List<T> GetAllItemsFromInstanceList()
        {
            // The list is filled under the lock, so later changes to the set do not affect a copy
            // already returned.
            List<T> itemList = new List<T>();
            lock (_threadSynObj)
            {
                foreach(KeyValuePair<string, T> kvPair in _synchronizedObjects)
                {
                    itemList.Add(kvPair.Value);
                }
            }
            return itemList;
        }
        /// <summary>
        /// Safely adds an item to the internal list
        /// </summary>
        public bool SafelyAddItemToInstanceList(T objectVal)
        {
            // The default-value check runs outside the lock because it touches no shared state.
            if (EqualityComparer<T>.Default.Equals(objectVal, default(T)))
            {
                if(_Logger != null)
                    _Logger.Error("An attempt was made to add a null item to the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?");
                return false;
            }

            lock (_threadSynObj)
            {
                // Duplicate detection scans the whole dictionary, comparing with the default
                // equality comparer. The GUID key is not returned, so an item added this way can
                // only be found through GetAllItemsFromInstanceList or removed by value.
                if(_synchronizedObjects.ContainsValue(objectVal))
                {
                    return false;
                }
                string id = System.Guid.NewGuid().ToString();
                _synchronizedObjects[id] = objectVal;
                return true;
            }
        }

        /// <summary>
        /// Safely adds an item to the internal list
        /// </summary>
        public bool SafelyAddItemToInstanceList(string objectName, T objectVal)
        {
            // Blank names are refused with the same log message as default values.
            if (string.IsNullOrWhiteSpace(objectName) || EqualityComparer<T>.Default.Equals(objectVal, default(T)))
            {
                if(_Logger != null)
                    _Logger.Error("An attempt was made to add a null item to the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?");
                return false;
            }
            lock (_threadSynObj)
            {
                // An existing name is left untouched and false is returned; nothing is replaced.
                if(_synchronizedObjects.ContainsKey(objectName))
                {
                    return false;
                }
                _synchronizedObjects[objectName] = objectVal;
                return true;
            }
        }

        /// <summary>
        /// Safely removes an item from the internal list
        /// </summary>
        public bool SafelyRemoveItemFromInstanceList(T objectVal)
        {
            if (EqualityComparer<T>.Default.Equals(objectVal, default(T)))
            {
                if (_Logger != null)
                    _Logger.Error("An attempt was made to remove a null object from the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?");
                return false;
            }
            lock (_threadSynObj)
            {
                string objName = string.Empty;
                // Every entry is scanned, and the key of the last equal value is kept. Since blank
                // keys are never stored, an empty objName means no match.
                foreach(KeyValuePair<string, T> kvp in _synchronizedObjects)
                {
                    if(kvp.Value.Equals(objectVal))
                    {
                        objName = kvp.Key;
                    }
                }
                if(!string.IsNullOrWhiteSpace(objName))
                {
                    return _synchronizedObjects.Remove(objName);
                }
            }
            return false;
        }

        /// <summary>
        /// Safely removes an item from the internal list
        /// </summary>
        public bool SafelyRemoveItemFromInstanceList(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                if (_Logger != null)
                    _Logger.Error("An attempt was made to remove a null object from the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?");
                return false;
            }
            lock (_threadSynObj)
            {
                // Returns false when no item has this name.
                return _synchronizedObjects.Remove(objectName);
            }
        }
  
    }
}
