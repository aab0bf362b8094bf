/*
 * Type converter that turns a ConnectParam subclass into text and back. To text it uses
 * ToStringEx; from text it calls the public static TryParse that T must declare, found by
 * reflection. The two round-trip because ToStringEx writes the exact layout that TryParse accepts.
 */
namespace GLib.IO
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;

    public class ConnectParamConverter<T> : TypeConverter where T : ConnectParam
    {
        //是否可以从字符串转换
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Text is what ConvertFrom parses.
            if (sourceType == typeof(string))
            {
                return true;
            }
            else
            {
                return base.CanConvertFrom(context, sourceType);
            }
        }

        //是否可以转换为字符串
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return true;
            }
            else
            {
                return base.CanConvertTo(context, destinationType);
            }
        }

        //开始从字符串转换
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            //如果不是要转换的类型就跳过处理
            object[] parameters;
            if (value != null)
            {
                if (value is string stringValue)
                {
                    parameters = new object[] { stringValue, null };
                    // Invoke writes the out argument of TryParse back into parameters[1], which is
                    // where the parsed instance is read from. When TryParse returns false, the
                    // call falls through to the base converter, which throws
                    // NotSupportedException.
                    object v = typeof(T).GetMethod("TryParse", BindingFlags.Public | BindingFlags.Static)
                                        .Invoke(null, parameters);
                    if (v != null && v is bool b && b)
                    {
                        return parameters[1] as T;
                    }
                }
            }
            else
            {
                // A null value is refused with the standard conversion exception rather than
                // converted to null.
                throw GetConvertFromException(null);
            }

            return base.ConvertFrom(context, culture, value);
        }

        //开始转换成字符串
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            //如果不是要转换的类型就跳过处理
            if (value is T newConnectParams && destinationType == typeof(string))
            {
                return newConnectParams.ToStringEx();
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
