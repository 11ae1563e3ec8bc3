/*
 * Maps a PSObject onto a new instance of a target class by matching PowerShellPropertyAttribute
 * names against the PSObject's property names. ParsePowerShellObject flattens the PSObject into a
 * name-to-value dictionary. The dictionary overload of Parse creates the target through its
 * parameterless constructor and fills each attributed property whose name matches a key. Array and
 * generic IList properties are filled element by element through the object overload, which reads
 * each element's public properties into a dictionary and recurses. Other properties are converted
 * from the source value's text by Enum.Parse or a static Parse(string) method, or are assigned as
 * they are.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Replay.Common.Contracts.PowerShellExecution;

namespace Replay.Common.Implementation.PowerShellExecution
{
    public static class PowerShellSerializer
    {
        public static T ParsePowerShellObject<T>(PSObject powerShellObject)
            where T : class
        {
            // Each property's Value getter runs here, so a getter that throws GetValueException
            // stops the whole parse.
            var key =
                powerShellObject.Properties.ToDictionary(
                    powerShellPropertyInfo => powerShellPropertyInfo.Name,
                    powerShellPropertyInfo => (object)powerShellPropertyInfo.Value);

            var actualObject = Parse(key, typeof(T));

            return actualObject as T;
        }

        /// <summary>
        /// Used for collection elements: the element's public CLR properties, read by reflection,
        /// become the source dictionary. A null element throws NullReferenceException at GetType.
        /// </summary>
        private static object Parse(object obj, Type type)
        {
            var members = new Dictionary<string, object>();

            var objType = obj.GetType();
            var properties = objType.GetProperties();

            foreach (var pi in properties)
            {
                var value = pi.GetValue(obj);
                members.Add(pi.Name, value);
            }

            return Parse(members, type);
        }

        /// <summary>
        /// Every source value is checked against every target property. A target property whose
        /// attribute name matches no key keeps its constructor value, and keys with no matching
        /// attribute are ignored. Names are compared with ==, which is ordinal and case-sensitive.
        /// </summary>
        private static object Parse(Dictionary<string, object> sourceValues, Type type)
        {
            var instance = CreateTypeInstance(type);

            var targetProperties = type.GetProperties();
            foreach (var sourceValue in sourceValues)
            {
                foreach (var targetProperty in targetProperties)
                {
                    var attribute =
                        targetProperty.GetCustomAttributes(typeof(PowerShellPropertyAttribute), false)
                            .FirstOrDefault() as PowerShellPropertyAttribute;

                    if (attribute != null && attribute.PowerShellPropertyName == sourceValue.Key)
                    {
                        // Arrays are checked first because they also implement IList. Generic
                        // IList types such as List<Item> go to SetEnumerableValue, and everything
                        // else, including non-generic lists, is converted as a single value.
                        if (targetProperty.PropertyType.IsArray)
                        {
                            SetArrayValue(instance, targetProperty, sourceValue);
                        }
                        else if (
                            targetProperty.PropertyType.GetInterfaces().Any(x => x == typeof(IList)) &&
                            targetProperty.PropertyType.IsGenericType)
                        {
                            SetEnumerableValue(instance, targetProperty, sourceValue);
                        }
                        else
                        {
                            SetObjectValue(instance, targetProperty, sourceValue);
                        }
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// GetConstructor with an empty type array finds only a public parameterless instance
        /// constructor; otherwise ArgumentException is thrown.
        /// </summary>
        private static object CreateTypeInstance(Type type)
        {
            var defaultConstructor = type.GetConstructor(new Type[] { });

            if (defaultConstructor == null)
            {
                throw new ArgumentException("No default constructor found");
            }

            return defaultConstructor.Invoke(null);
        }

        /// <summary>
        /// Array types expose a constructor that takes the length, so an Item[] property with a
        /// three-element source array gets a new Item[3].
        /// </summary>
        private static Array CreateArrayInstance(PropertyInfo propertyInfo, int capacity)
        {
            var defaultConstructor = propertyInfo.PropertyType.GetConstructor(new[] { typeof(int) });

            if (defaultConstructor == null)
            {
                throw new ArgumentException("No default constructor for array");
            }

            return defaultConstructor.Invoke(new object[] { capacity }) as Array;
        }

        /// <summary>
        /// A null source value leaves the property at its constructor value. The value's ToString
        /// text is parsed, so "42" into an int property becomes 42 through int.Parse, and types
        /// without a public static Parse(string) receive the raw value. Only
        /// TargetInvocationException is swallowed; it wraps exceptions thrown by Parse or by the
        /// property setter. Enum.Parse failures and type mismatches in SetValue still propagate.
        /// </summary>
        private static void SetObjectValue(
            object instance,
            PropertyInfo propertyInfo,
            KeyValuePair<string, object> sourceValue)
        {
            try
            {
                if (sourceValue.Value == null)
                {
                    return;
                }

                object sourceConvertedValue;
                var sourceStringValue = sourceValue.Value.ToString();

                if (propertyInfo.PropertyType.IsEnum)
                {
                    sourceConvertedValue = Enum.Parse(propertyInfo.PropertyType, sourceStringValue);
                }
                else
                {
                    var parseMethod = propertyInfo.PropertyType.GetMethod(
                        "Parse",
                        BindingFlags.Static | BindingFlags.Public,
                        null,
                        new[] { typeof(string) },
                        null);

                    sourceConvertedValue = parseMethod != null
                        ? parseMethod.Invoke(null, new object[] { sourceStringValue })
                        : sourceValue.Value;
                }

                propertyInfo.SetValue(instance, sourceConvertedValue);
            }
            catch (TargetInvocationException)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Only a source value that is an Array is copied; any other value, including null, leaves
        /// the property untouched. Each element is rebuilt as elementType through the object
        /// overload of Parse, so elementType needs a public parameterless constructor.
        /// </summary>
        private static void SetArrayValue(
            object instance,
            PropertyInfo propertyInfo,
            KeyValuePair<string, object> sourceValue)
        {
            var elementType = propertyInfo.PropertyType.GetElementType();

            var sourceValueArray = sourceValue.Value as Array;
            if (sourceValueArray != null)
            {
                var target = CreateArrayInstance(propertyInfo, sourceValueArray.Length);

                var i = 0;
                foreach (var item in sourceValueArray)
                {
                    target.SetValue(Parse(item, elementType), i++);
                }

                propertyInfo.SetValue(instance, target);
            }
        }

        /// <summary>
        /// Unlike SetArrayValue, this always creates and assigns the list, so a null or non-array
        /// source leaves an empty list on the property. The first generic argument is the element
        /// type, for example Item for List&lt;Item&gt;. Each element is rebuilt through the object
        /// overload of Parse and added with the Add method found by reflection.
        /// </summary>
        private static void SetEnumerableValue(
            object instance,
            PropertyInfo propertyInfo,
            KeyValuePair<string, object> sourceValue)
        {
            var enumerableItemType = propertyInfo.PropertyType.GetGenericArguments()[0];
            var addActionMethod = propertyInfo.PropertyType.GetMethod("Add");

            if (addActionMethod == null)
            {
                throw new ArgumentException("The method add was not found");
            }

            var target = CreateTypeInstance(propertyInfo.PropertyType);

            var sourceValueArray = sourceValue.Value as Array;
            if (sourceValueArray != null)
            {
                foreach (var item in sourceValueArray)
                {
                    var targetValue = Parse(item, enumerableItemType);
                    addActionMethod.Invoke(target, new[] { targetValue });
                }
            }

            propertyInfo.SetValue(instance, target);
        }
    }
}
