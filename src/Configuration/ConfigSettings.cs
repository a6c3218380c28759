/*
 * Keeps remote configuration settings in the process-wide default MemoryCache. LoadCache fetches
 * every setting from the service helper and stores each under its key with one shared absolute
 * expiry. GetSetting serves from the cache and, on a miss, reloads the whole set once before
 * throwing; both methods log and rethrow any exception.
 */
using log4net;
using System;
using System.Runtime.Caching;

namespace CydaVio.Applications.Payment.Web.Configuration
{
    public static class ConfigSettings
    {
        static MemoryCache _cache = MemoryCache.Default;
        private static readonly ILog _log = LogManager.GetLogger(typeof(ConfigSettings));

        /// <summary>
        /// Read once when the class is first used: the minutes until cached settings expire, 10
        /// when the app setting is absent or empty. A non-numeric value makes the type initializer
        /// fail.
        /// </summary>
        static int expirationTime = String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["CacheExpirationTime"]) ? 10 : Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["CacheExpirationTime"]);

        public static void LoadCache()
        {
            try
            {
                _log.Info("ConfigSettings - Starting to load config.");

                var settings = Shared.ServiceHelper.GetConfigSettings();

                // Every entry from one load shares this instant, so they all expire together;
                // loaded at 09:00 with 10 minutes, every key drops at 09:10.
                var policy = new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(expirationTime) };

                foreach (var s in settings)
                {
                    // MemoryCache does not accept null values, so nulls are stored as empty
                    // strings.
                    _cache.Set(s.Key, s.Value == null ? "" : s.Value, policy);
                }
            }
            catch (Exception ex)
            {
                _log.Error("ConfigSettings - LoadCache Exception: ", ex);
                throw;
            }
        }

        public static string GetSetting(string key)
        {
            try
            {
                if (String.IsNullOrEmpty(key))
                {
                    throw new ArgumentNullException("key");
                }

                // A miss on any single key reloads all settings, not just that one.
                if (!_cache.Contains(key))
                {
                    LoadCache();

                    if (!_cache.Contains(key))
                    {
                        throw new Exception("Could not find setting: " + key + " in config.");
                    }
                }

                return _cache.Get(key) as String;
            }
            catch (Exception ex)
            {
                _log.Error("ConfigSettings - GetSetting Exception: ", ex);
                throw;
            }
        }
    }
}
