// Stand-in for K3 Cloud's BOS utilities (Kingdee.BOS.Util, Kingdee.BOS.Resource, Kingdee.BOS.Orm):
// emptiness checks, conversions, KSQL helpers and resource strings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmpty(this object obj)
        {
            if (obj == null || obj is DBNull)
            {
                return true;
            }
            if (obj is string)
            {
                return ((string)obj).Length == 0;
            }
            if (obj is DateTime)
            {
                return (DateTime)obj == default(DateTime);
            }
            IEnumerable items = obj as IEnumerable;
            return items != null && !items.GetEnumerator().MoveNext();
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this object obj)
        {
            if (obj is string || obj is StringBuilder)
            {
                return string.IsNullOrWhiteSpace(obj.ToString());
            }
            return IsNullOrEmpty(obj);
        }

        public static T ConvertTo<T>(this object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)Convert.ToString(value);
            }
            if (typeof(T) == typeof(bool) && value is string)
            {
                string text = ((string)value).Trim();
                return (T)(object)(text == "1" || StringUtils.EqualsIgnoreCase(text, "true"));
            }
            if ((value is string && string.IsNullOrWhiteSpace((string)value)) || !(value is IConvertible)
                || !typeof(IConvertible).IsAssignableFrom(typeof(T)))
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 数组参数展开为只有一列 FID 的表
        /// </summary>
        public static string GetSqlWithCardinality(this int count, string paramName, int valueType = 1, bool withAlias = true)
        {
            return string.Format("(SELECT UNNEST({0}) AS FID)", paramName.Trim());
        }
    }

    public static class DictionaryUtils
    {
        public static T GetValue<T>(this Dictionary<string, object> dictionary, string key)
        {
            object value;
            return dictionary != null && dictionary.TryGetValue(key, out value) ? ObjectUtils.ConvertTo(value, default(T)) : default(T);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    public static class SequentialGuid
    {
        public static Guid NewGuid()
        {
            // This stub returns a plain random GUID, so consecutive values have no order, unlike
            // the platform's SequentialGuid, which generates GUIDs that sort in creation order.
            return Guid.NewGuid();
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        MFG
    }

    public static class ResManager
    {
        /// <summary>
        /// 返回 2052 的默认文本
        /// </summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            // This stub ignores id, subSystem and args and gives back the passed default text
            // unchanged, so no localized resource is looked up by id as the platform's resource
            // manager does.
            return text;
        }
    }
}
