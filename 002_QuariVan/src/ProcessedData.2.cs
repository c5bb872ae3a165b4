/*
 * Wraps a dynamic content object and reads its named fields either as ExpandoObject dictionary
 * entries or as reflected CLR properties. Typed reads go through HasProperty first, then
 * GetContentField, then an optional Convert.ChangeType. As a result, missing or unconvertible
 * fields come back as default(T) instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;

namespace QuariVan
{
	public class ProcessedData
	{
        public dynamic ContentObject;
        /// <summary>
        /// For non-Expando content the property must exist, because GetProperty returns null for an
        /// unknown name; Get, HasValue and HasProperty&lt;T&gt; call HasProperty before reaching
        /// here.
        /// </summary>
        public object GetContentField(string property)
        {
            if (ContentObject is ExpandoObject)
            {
                dynamic val;
                ((IDictionary<string, object>)ContentObject).TryGetValue(property, out val);
                return val;
            }

            return ContentObject.GetType().GetProperty(property).GetValue(ContentObject, null);
        }

        /// <summary>
        /// Used to check if a property with the given name exists in the dynamic object.
        /// </summary>
        public bool HasProperty(string name)
        {
            if (ContentObject == null)
                return false;

            if (ContentObject is ExpandoObject)
                return ((IDictionary<string, object>)ContentObject).ContainsKey(name);

            return ContentObject.GetType().GetProperty(name) != null;
        }

        public bool HasProperty<T>(string property)
        {
            if (!HasProperty(property))
                return false;

            // A property that exists but holds null fails the is-test, so this returns false.
            return (GetContentField(property) is T);
        }

        public bool HasValue(string name)
        {
            if (!HasProperty(name))
                return false;

            if (GetContentField(name) == null)
                return false;

            return true;
        }

        public T Get<T>(string property)
        {
            if (!HasProperty(property))
                return default(T);

            object valueObject = GetContentField(property);
            Type type = typeof(T);

            //Already a value of destination type
            if (valueObject is T)
                return (T)valueObject;


            try
            {
                // Conversion is tried only for non-nullable value types. For example, a stored
                // string "42" read as int gives 42, and "abc" gives 0 through the caught
                // FormatException. Reference and Nullable targets fall through to null, so a
                // stored long 5 read as int? gives null.
                if (default(T) != null)
                    return (T)Convert.ChangeType(valueObject, type);

            }
            catch (InvalidCastException) { }
            catch (FormatException) { }
            catch (OverflowException) { }


            return default(T);

        }

        public void RemoveProperty(string property)
        {
            ((IDictionary<string, object>)ContentObject).Remove(property);
        }

        /// <summary>
        /// Like RemoveProperty, this needs ContentObject to be an ExpandoObject for the dictionary
        /// cast, and it returns null, not an empty list, when there is no content.
        /// </summary>
        public List<string> GetProperties()
        {
            if (ContentObject == null)
                return null;

            return new List<string>(((IDictionary<string, object>)ContentObject).Keys);
        }
	}
}
