using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// The value of <paramref name="key"/> as a <typeparamref name="T"/> (converted when it is stored as another
        /// type, e.g. a bool read back from JSON as a string); false with the default value when the key is
        /// missing or the value does not convert.
        /// </summary>
        public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T value)
        {
            value = default(T);
            if (dictionary == null || key == null || !dictionary.TryGetValue(key, out object stored) || stored == null)
            {
                return false;
            }
            try
            {
                value = stored is T typed ? typed : (T)Convert.ChangeType(stored, typeof(T));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
