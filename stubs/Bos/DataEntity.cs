// Stand-in for K3 Cloud's ORM data entities (Kingdee.BOS.Orm): dynamic objects, their types and
// properties. A type built from form metadata also carries the table it is loaded from.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            this.DynamicObjectType = type;
        }

        public DynamicObjectType DynamicObjectType { get; }

        /// <summary>
        /// 按属性名取值（不区分大小写）；没有的属性取得 null，赋值时登记为简单属性
        /// </summary>
        public object this[string name]
        {
            get
            {
                object value;
                return this.values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                if (this.DynamicObjectType.Find(name) == null)
                {
                    this.DynamicObjectType.RegisterSimpleProperty(name);
                }
                this.values[name] = value;
            }
        }

        internal bool Contains(string name)
        {
            return this.values.ContainsKey(name);
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection()
        {
        }

        public DynamicObjectCollection(IEnumerable<DynamicObject> items)
            : base(items)
        {
        }
    }

    public static class DynamicObjectUtils
    {
        public static bool Contains(DynamicObject obj, string propertyName)
        {
            return obj != null && (obj.Contains(propertyName) || obj.DynamicObjectType.Find(propertyName) != null);
        }
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicObjectType
    {
        private readonly List<DynamicProperty> properties = new List<DynamicProperty>();

        public DynamicObjectType(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public IEnumerable<DynamicProperty> Properties
        {
            get { return this.properties; }
        }

        /// <summary>
        /// 取数的表、主键列与关联上级主键的列（由表单元数据给出）
        /// </summary>
        internal string TableName { get; set; }

        internal string PkColumn { get; set; }

        internal string FkColumn { get; set; }

        internal DynamicProperty Find(string name)
        {
            return this.properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal DynamicProperty RegisterSimpleProperty(string name, string column = null, char kind = 'S')
        {
            DynamicProperty property = new DynamicProperty(name, column, kind);
            this.properties.Add(property);
            return property;
        }
    }

    public class DynamicProperty
    {
        internal DynamicProperty(string name, string column, char kind)
        {
            this.Name = name;
            this.Column = column;
            this.Kind = kind;
        }

        public string Name { get; }

        /// <summary>
        /// 列名与种类：S 简单值，B 布尔，L 多语言名称，R 基础资料引用，C 分录集合
        /// </summary>
        internal string Column { get; }

        internal char Kind { get; }

        internal string LookupFormId { get; set; }

        internal DynamicObjectType ItemType { get; set; }

        public T GetValue<T>(Kingdee.BOS.Orm.DataEntity.DynamicObject obj)
        {
            return Kingdee.BOS.Util.ObjectUtils.ConvertTo<T>(obj[this.Name], default(T));
        }

        public void SetValue(Kingdee.BOS.Orm.DataEntity.DynamicObject obj, object value)
        {
            obj[this.Name] = value;
        }
    }
}
