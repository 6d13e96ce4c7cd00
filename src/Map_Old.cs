/*
 * Keeps the same sorted string-keyed dictionary with tolerant accessors as Map: put overwrites, a
 * missing key gives null, and putAll merges entries. The difference is that get and
 * getWithClearKey return object instead of dynamic, so callers must cast the result. putAll takes
 * a Map rather than a Map_Old, so data moves from the newer type into this one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;


namespace pub
{
    [Serializable]
    public class Map_Old : SortedDictionary<string, object>
    {
        public void put(string key, object obj)
        {
            if (containKey(key))
                this[key] = obj;
            else
                base.Add(key, obj);
        }
        /// <summary>
        /// Returns object, so chained lookups need a cast, e.g. ((Map_Old)m.get("x")).get("con").
        /// </summary>
        public object get(string key)
        {

            if (containKey(key))
                return this[key];
            else
                return null;
        }

        /// <summary>
        /// 获取后将会移除该对象
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object getWithClearKey(string key)
        {
            if (containKey(key))
            {
                object re_obj = this[key];
                Remove(key);
                return re_obj;
            }
            else
                return null;
        }


        /// <summary>
        /// Values are indexed in key sort order; past Count gives null, and a negative index throws
        /// in ElementAt.
        /// </summary>
        public object get(int key)
        {
            if (key >= Count) return null;

            return Values.ElementAt<object>(key);
        }
        public bool containKey(string key)
        {
            return ContainsKey(key);
        }

        public IEnumerator<string> getKeys()
        {
            return Keys.Cast<string>().GetEnumerator();
        }
        public IDictionary<string, object> getMap()
        {
            return this;
        }
        public void reMoveKey(string key)
        {
            if (containKey(key)) Remove(key);
        }
        /// <summary>
        /// Reads entries through Map.get(string) and overwrites matching keys; null or empty input
        /// changes nothing.
        /// </summary>
        public void putAll(Map map)
        {
            if (map != null && map.Count > 0)
            {
                IEnumerator<string> e_keys = map.getKeys();


                while (e_keys.MoveNext())
                {
                    string key = e_keys.Current;
                    if (ContainsKey(key))
                        this[key] = map.get(key);
                    else
                        Add(key, map.get(key));

                }
            }
        }
    }
}
