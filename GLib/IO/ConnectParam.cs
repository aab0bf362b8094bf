/*
 * Base class for connection settings that can be written as text and read back. Each subclass
 * writes itself with ToStringEx, and the static PraseConnectParam methods use regular expressions
 * to turn that text back into a TCPConnectParam or a SerialConnectParam. Equality and hashing both
 * go through ToStringEx, so two settings with the same text are equal even when they are different
 * objects. GetParam reads a named member by reflection, which lets connection classes read the
 * protected settings of a parameter object.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GLib.IO
{
    public abstract class ConnectParam : IEquatable<ConnectParam>
    {
        /// <summary>
        /// 获取可通过Parse解析的完整连接参数字符串
        /// </summary>
        public abstract string ToStringEx();

        public abstract string ToStringSimple();

        /// <summary>
        /// Channel accepts only 0, 1 or 2. Any other value is ignored without error, and the
        /// previous value, 0 by default, stays.
        /// </summary>
        public int Channel
        {
            get => channel;
            set
            {
                if (value >= 0 && value <= 2)
                {
                    channel = value;
                }
            }
        }
        private int channel;

        /// <summary>
        /// Looks for an instance field first and then a property, public or not, by exact
        /// case-sensitive name. For example, "PortName" finds the protected property of
        /// SerialConnectParam, not its private portName field. The value is cast to T, so a wrong T
        /// throws InvalidCastException, and an unknown name throws MissingMemberException.
        /// </summary>
        public T GetParam<T>(string paramName)
        {
            Type type = GetType();
            FieldInfo field = type.GetField(paramName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo property = type.GetProperty(paramName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (field != null)
            {
                return (T)field.GetValue(this);
            }
            else if (property != null)
            {
                return (T)property.GetValue(this);
            }
            else
            {
                throw new MissingMemberException();
            }

        }

        /// <summary>
        /// 将连接参数字符串 解析为 参数类型以及相关参数
        /// </summary>
        public static ConnectParam PraseConnectParam(string stringEx, out Type paramType)
        {
            string sIP = @"IPAdress:[.\d]*; Port:[\d]*; Channel:[012]?; ";
            string sSer = @"PortName:[\w\d]*; Baudrate:[\d]*; Channel:[012]?; ";
            string sGet = @":[\w\d.]*(?=;)";
            string[] paramStrings = Regex.Matches(stringEx ?? string.Empty, sGet).Cast<Match>().Select(m => m.Value.Remove(0, 1)).ToArray();
            if (stringEx != null && Regex.IsMatch(stringEx, sIP))
            {
                paramType = typeof(TCPConnectParam);
                return new TCPConnectParam(paramStrings[0], int.Parse(paramStrings[1]), int.Parse(paramStrings[2]));
            }
            else if (stringEx != null && Regex.IsMatch(stringEx, sSer))
            {
                paramType = typeof(SerialConnectParam);
                return new SerialConnectParam(paramStrings[0], int.Parse(paramStrings[1]), int.Parse(paramStrings[2]));
            }
            else
            {
                paramType = null;
                return null;
            }
        }

        /// <summary>
        /// Unlike the non-generic form, this one returns the type's NewConnectParam default instead
        /// of null when the text does not match. It returns null only for a T other than the two
        /// known types.
        /// </summary>
        public static T PraseConnectParam<T>(string stringEx) where T : ConnectParam
        {
            if (typeof(T) == typeof(SerialConnectParam))
            {
                string s = @"PortName:[\w\d]*; Baudrate:[\d]*; Channel:[012]?; ";
                if (stringEx != null && Regex.IsMatch(stringEx, s))
                {
                    string sGet = @":[\w\d]*(?=;)";
                    string[] paramStrings = Regex.Matches(stringEx, sGet).Cast<Match>().Select(m => m.Value.Remove(0, 1)).ToArray();
                    return new SerialConnectParam(paramStrings[0], int.Parse(paramStrings[1]), int.Parse(paramStrings[2])) as T;
                }
                else
                {
                    return SerialConnectParam.NewConnectParam as T;
                }
            }
            else if (typeof(T) == typeof(TCPConnectParam))
            {
                string s = @"IPAdress:[.\d]*; Port:[\d]*; Channel:[012]?; ";
                if (stringEx != null && Regex.IsMatch(stringEx, s))
                {
                    string sGet = @":[\w\d.]*(?=;)";
                    string[] paramStrings = Regex.Matches(stringEx, sGet).Cast<Match>().Select(m => m.Value.Remove(0, 1)).ToArray();
                    return new TCPConnectParam(paramStrings[0], int.Parse(paramStrings[1]), int.Parse(paramStrings[2])) as T;
                }
                else
                {
                    return TCPConnectParam.NewConnectParam as T;
                }
            }
            else
            {
                return null;
            }
        }

        #region 比较

        public bool Equals(ConnectParam other)
        {
            if (other == null)
            {
                return false;
            }

            return Equals(ToStringEx(), other.ToStringEx());
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConnectParam);
        }

        public override int GetHashCode()
        {
            return ToStringEx().GetHashCode();
        }

        #endregion
    }
}
