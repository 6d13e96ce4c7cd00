/*
 * Wraps the process-wide MemoryCache.Default in static helpers that store, read and remove objects
 * by string key. Every entry gets an absolute expiry, ten days from now unless a time is given,
 * and all methods share the one cache instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
 
using System.Runtime.Caching;
using Newtonsoft.Json;

  
namespace pub
{
    public class CacheInfo
    {

        /// <summary>
        /// Shared by all the static methods; it is the same instance that clearCache(int)
        /// enumerates directly through MemoryCache.Default.
        /// </summary>
        static readonly ObjectCache cache = MemoryCache.Default;
        /// <summary>
        /// 默认缓存时间10天
        /// </summary>
        /// <param name="key"></param>
        /// <param name="obj"></param>
        public static void setCache(string key, object obj)
        {
            // A call at 09:00 on the 1st stores an entry that expires at 09:00 on the 11th, local
            // time.
            setCache(key, obj, DateTime.Now.AddDays(10));
        }

        /// <summary>
        /// 设置缓存，文件过期时间
        /// </summary>
        /// <param name="key"></param>
        /// <param name="obj"></param>
        /// <param name="dd"></param>
        public static void setCache(string key, object obj, DateTime dd)
        {
            // ObjectCache.Add does not overwrite an existing key, so the old entry is removed
            // first; this makes the call replace both the value and its expiry.
            if(cache.Contains(key))
                cache.Remove(key);
            var policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = dd;
            cache.Add(key, obj, policy);
        }

        /// <summary>
        /// 取缓存
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static dynamic getCache(String key)
        {
            if (!cache.Contains(key))
            {
                return null;
            }
            return cache.Get(key);
        }

        /// <summary>
        /// 删除缓存中的第一项
        /// </summary>
        /// <param name="index"></param>
        public static void clearCache(int index)
        {
            // Takes whichever entry the enumeration yields first; on an empty cache the default
            // pair has a null key, so nothing is removed.
            var item = MemoryCache.Default.FirstOrDefault();
            if (item.Key != null) clearCache(item.Key);
        }

        /// <summary>
        /// 删除指定KEY的缓存
        /// </summary>
        /// <param name="key"></param>
        public static void clearCache(String key)
        {
            cache.Remove(key);
        }


        /// <summary>
        /// 清除所有缓存
        /// </summary>
        public static void clarAllCache()
        {
            // The count is taken once, then the first entry is removed that many times; with 3
            // entries the loop makes three removals.
            var count = cache.Count();
            for (int i = 0; i < count; i++)
            {
                clearCache(i);
            }
        }
  
    }

}
