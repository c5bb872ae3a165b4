/*
 * Gives by-name access to the fields of a dynamic content object. That object is either an
 * ExpandoObject, read through its IDictionary<string, object> view, or any other object, read by
 * reflection over its public properties. HasProperty, HasValue and Get check that the name exists
 * before reading, so a missing field yields false or default(T) instead of a lookup on nothing.
 */
using System.Collections.Generic;

namespace QuariVan
{
    public partial class ProcessedData
    {
        public dynamic ContentObject;

        public object GetContentField(string property)
        {
            if (ContentObject is System.Dynamic.ExpandoObject)
            {
                var dict = ContentObject as IDictionary<string, object>;
                object retValue;
                // On the dictionary path a missing key leaves retValue null, so absence and a
                // stored null look the same to the caller.
                dict.TryGetValue(property, out retValue);

                return retValue;
            }
            else
            {
                var value = ContentObject.GetType().GetProperty(property).GetValue(ContentObject, null);
                return value;
            }
        }

        public bool HasProperty(string name)
        {
            if (null == ContentObject)
            {
                return false;
            }

            if (ContentObject is System.Dynamic.ExpandoObject)
            {
                return (ContentObject as IDictionary<string, object>).ContainsKey(name);
            }
            else
            {
                return ContentObject.GetType().GetProperty(name) != null;
            }
        }

        public bool HasProperty<T>(string property)
        {
            if (!HasProperty(property))
            {
                return false;
            }

            // A stored null fails the is T test, so this returns false even for a reference or
            // nullable T.
            if (GetContentField(property) is T)
            {
                return true;
            }

            return false;
        }

        public bool HasValue(string name)
        {
            if (!HasProperty(name))
            {
                return false;
            }

            if (null == GetContentField(name))
            {
                return false;
            }

            return true;
        }

        public T Get<T>(string property)
        {
            if (!HasProperty(property))
            {
                return default(T);
            }

            var objValue = GetContentField(property);
            var type = typeof(T);

            // fast check if value is already desirable type
            if (objValue is T)
            {
                return (T)objValue;
            }

            // other checks for data that should be of desirable type
            try
            {
                // Conversion runs only for T whose default is not null, meaning non-nullable value
                // types; for string or int? an unmatched value gives null. Example: a stored
                // string "42" read with Get<int> becomes 42 through ChangeType.
                if (null != default(T))
                {
                    return (T)System.Convert.ChangeType(objValue, type);
                }
            }
            catch (System.InvalidCastException)
            {
            }

            return default(T);
        }

        public void RemoveProperty(string property)
        {
            // Uses the dictionary view, so it only removes keys from ExpandoObject content.
            var dict = ContentObject as IDictionary<string, object>;
            dict.Remove(property);
        }

        public List<string> GetProperties()
        {
            if (null == ContentObject)
            {
                return null;
            }

            if (!(ContentObject is System.Dynamic.ExpandoObject))
            {
                var names = new List<string>();
                foreach (var info in ((object)ContentObject).GetType().GetProperties())
                {
                    names.Add(info.Name);
                }

                return names;
            }

            var dict = ContentObject as IDictionary<string, object>;

            // Keys are copied into a new list, so callers can change the list without touching the
            // content.
            return new List<string>(dict.Keys);
        }
    }
}
