using System;
using System.ComponentModel;
using System.Reflection;

namespace Garlezo.Core.Reflection
{
    public static class KxReflection
    {
        /// <summary>
        /// Sets a public writable property, found whatever the case of its name, converting the
        /// value to the property's type. False when there is no such property or the value does
        /// not convert.
        /// </summary>
        public static bool SetProperty(object target, string name, object value)
        {
            if (target == null)
            {
                return false;
            }
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                return false;
            }
            try
            {
                property.SetValue(target, ConvertTo(value, property.PropertyType), null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(value.GetType()))
            {
                return converter.ConvertFrom(value);
            }
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }
    }
}
