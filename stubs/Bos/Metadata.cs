// Stand-in for K3 Cloud's form metadata and ORM loading (Kingdee.BOS.Core.Metadata and its elements):
// a form's entities and fields are read from the stand-in tables T_META_ENTITY / T_META_FIELD,
// and data entities are loaded from the tables those rows name.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        internal FormMetadata(BusinessInfo businessInfo)
        {
            this.BusinessInfo = businessInfo;
        }

        public BusinessInfo BusinessInfo { get; }

        /// <summary>
        /// 读取表单元数据；没有登记的表单得到空的业务信息
        /// </summary>
        internal static FormMetadata Load(Context ctx, string formId)
        {
            SqlParam param = new SqlParam("@FormId", KDDbType.AnsiString, formId);
            List<Entity> entities = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM T_META_ENTITY WHERE FFORMID=@FormId ORDER BY FKEY", parameters: param)
                .Select(e => Entity.Create(e)).ToList();
            List<Field> fields = DBUtils.ExecuteDynamicObject(ctx, "SELECT * FROM T_META_FIELD WHERE FFORMID=@FormId ORDER BY FENTITYKEY, FKEY", parameters: param)
                .Select(f => Field.Create(f, entities)).ToList();
            return new FormMetadata(new BusinessInfo(formId, entities, fields, new Form()));
        }
    }

    public class BusinessInfo
    {
        private readonly string formId;
        private readonly List<Entity> entities;
        private readonly List<Field> fields;
        private readonly Form form;

        internal BusinessInfo(string formId, List<Entity> entities, List<Field> fields, Form form)
        {
            this.formId = formId;
            this.entities = entities;
            this.fields = fields;
            this.form = form;
            foreach (Entity entity in entities.Where(e => string.IsNullOrEmpty(e.ParentKey)))
            {
                this.BuildType(entity);
            }
        }

        public Form GetForm()
        {
            return this.form;
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            Entity head = this.entities.FirstOrDefault(e => string.IsNullOrEmpty(e.ParentKey));
            return head == null ? new DynamicObjectType(this.formId) : head.DynamicObjectType;
        }

        public BusinessInfo GetSubBusinessInfo(List<string> fieldKeys)
        {
            List<Entity> subEntities = this.entities.Select(e => e.Copy()).ToList();
            List<Field> subFields = this.fields.Where(f => fieldKeys.Contains(f.Key, StringComparer.OrdinalIgnoreCase))
                .Select(f => f.Copy(subEntities)).ToList();
            return new BusinessInfo(this.formId, subEntities, subFields, this.form);
        }

        public Entity GetEntity(string key)
        {
            return this.entities.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public EntryEntity GetEntryEntity(string key)
        {
            return this.GetEntity(key) as EntryEntity;
        }

        public Field GetField(string key)
        {
            return this.fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public BillStatusField GetBillStatusField()
        {
            return this.fields.OfType<BillStatusField>().FirstOrDefault();
        }

        // 实体的动态类型：主键 Id、分录序号 Seq、各字段（引用字段另有 _Id 属性）与下级分录集合
        private void BuildType(Entity entity)
        {
            DynamicObjectType type = new DynamicObjectType(entity.Key)
            {
                TableName = entity.TableName,
                PkColumn = entity.EntryPkFieldName,
                FkColumn = entity.FkFieldName
            };
            entity.DynamicObjectType = type;
            if (!string.IsNullOrEmpty(entity.EntryPkFieldName))
            {
                type.RegisterSimpleProperty("Id", entity.EntryPkFieldName);
            }
            if (entity is EntryEntity && !string.IsNullOrEmpty(entity.SeqFieldName))
            {
                ((EntryEntity)entity).SeqDynamicProperty = type.RegisterSimpleProperty("Seq", entity.SeqFieldName);
            }
            foreach (Field field in this.fields.Where(f => f.Entity == entity))
            {
                field.DynamicProperty = type.RegisterSimpleProperty(field.PropertyName, field.FieldName, field.Kind);
                field.DynamicProperty.LookupFormId = field.LookupFormId;
                if (field.Kind == 'R')
                {
                    type.RegisterSimpleProperty(field.PropertyName + "_Id", field.FieldName);
                }
            }
            foreach (Entity child in this.entities.Where(e => e.ParentKey == entity.Key))
            {
                this.BuildType(child);
                type.RegisterSimpleProperty(child.PropertyName, null, 'C').ItemType = child.DynamicObjectType;
            }
        }
    }

    /// <summary>
    /// 按元数据给出的表加载数据包（主键、简单值、多语言名称、下级分录，需要时连同引用的基础资料）
    /// </summary>
    internal static class OrmLoader
    {
        internal static DynamicObject[] Load(Context ctx, IEnumerable<object> ids, DynamicObjectType type, bool withReferences)
        {
            DynamicObject[] objs = Load(ctx, ids, type, type.PkColumn).Select(p => p.Value).ToArray();
            if (withReferences)
            {
                LoadReferences(ctx, objs, type);
            }
            return objs;
        }

        internal static void LoadReferences(Context ctx, IEnumerable<DynamicObject> objs, DynamicObjectType type)
        {
            foreach (DynamicProperty property in type.Properties.Where(p => p.Kind == 'R'))
            {
                List<object> ids = objs.Select(o => o[property.Name + "_Id"]).Where(id => !Kingdee.BOS.Util.ObjectUtils.IsNullOrEmpty(id) && Convert.ToString(id) != "0").ToList();
                DynamicObjectType lookupType = FormMetadata.Load(ctx, property.LookupFormId).BusinessInfo.GetDynamicObjectType();
                Dictionary<string, DynamicObject> refs = Load(ctx, ids, lookupType, true).ToDictionary(r => Convert.ToString(r["Id"]));
                foreach (DynamicObject obj in objs)
                {
                    DynamicObject value;
                    obj[property.Name] = refs.TryGetValue(Convert.ToString(obj[property.Name + "_Id"]), out value) ? value : null;
                }
            }
            foreach (DynamicProperty property in type.Properties.Where(p => p.Kind == 'C'))
            {
                LoadReferences(ctx, objs.SelectMany(o => (DynamicObjectCollection)o[property.Name]).ToList(), property.ItemType);
            }
        }

        private static List<KeyValuePair<string, DynamicObject>> Load(Context ctx, IEnumerable<object> ids, DynamicObjectType type, string keyColumn)
        {
            List<KeyValuePair<string, DynamicObject>> result = new List<KeyValuePair<string, DynamicObject>>();
            SqlParam idsParam = new SqlParam("@Ids", KDDbType.udt_varchartable, ids.Select(Convert.ToString).Distinct().ToArray());
            if (string.IsNullOrEmpty(type.TableName))
            {
                return result;
            }
            string sql = string.Format("SELECT T.* FROM {0} T INNER JOIN (SELECT UNNEST(@Ids) AS FID) TT ON TT.FID=T.{1} ORDER BY T.{2}",
                type.TableName, keyColumn, type.PkColumn);
            foreach (DynamicObject row in DBUtils.ExecuteDynamicObject(ctx, sql, parameters: idsParam))
            {
                DynamicObject obj = new DynamicObject(type);
                foreach (DynamicProperty property in type.Properties.Where(p => p.Kind == 'S' || p.Kind == 'B'))
                {
                    object value = row[property.Column];
                    obj[property.Name] = property.Kind == 'B' ? (object)(Convert.ToString(value) == "1") : value;
                }
                result.Add(new KeyValuePair<string, DynamicObject>(Convert.ToString(row[keyColumn]), obj));
            }
            List<object> pks = result.Select(p => p.Value["Id"]).ToList();
            foreach (DynamicProperty property in type.Properties.Where(p => p.Kind == 'L'))
            {
                string nameSql = string.Format("SELECT L.{0} AS FKEY, L.{1} AS FNAME FROM {2}_L L INNER JOIN (SELECT UNNEST(@Ids) AS FID) TT ON TT.FID=L.{0} WHERE L.FLOCALEID={3}",
                    type.PkColumn, property.Column, type.TableName, ctx.UserLocale.LCID);
                Dictionary<string, string> names = DBUtils.ExecuteDynamicObject(ctx, nameSql,
                        parameters: new SqlParam("@Ids", KDDbType.udt_varchartable, pks.Select(Convert.ToString).ToArray()))
                    .ToDictionary(n => Convert.ToString(n["FKEY"]), n => Convert.ToString(n["FNAME"]));
                foreach (DynamicObject obj in result.Select(p => p.Value))
                {
                    string name;
                    obj[property.Name] = names.TryGetValue(Convert.ToString(obj["Id"]), out name) ? new LocaleValue(name, ctx.UserLocale.LCID) : null;
                }
            }
            foreach (DynamicProperty property in type.Properties.Where(p => p.Kind == 'C'))
            {
                ILookup<string, DynamicObject> children = Load(ctx, pks, property.ItemType, property.ItemType.FkColumn).ToLookup(c => c.Key, c => c.Value);
                foreach (DynamicObject obj in result.Select(p => p.Value))
                {
                    obj[property.Name] = new DynamicObjectCollection(children[Convert.ToString(obj["Id"])]);
                }
            }
            return result;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
    }

    public class SysReportForm : Form
    {
        public string ReportSQL { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; private set; }

        public DynamicObjectType DynamicObjectType { get; internal set; }

        public string EntryPkFieldName { get; private set; }

        internal string PropertyName { get; private set; }

        internal string TableName { get; private set; }

        internal string ParentKey { get; private set; }

        internal string FkFieldName { get; private set; }

        internal string SeqFieldName { get; private set; }

        internal static Entity Create(DynamicObject row)
        {
            Entity entity = string.IsNullOrEmpty(Convert.ToString(row["FPARENTKEY"])) ? new Entity() : new EntryEntity();
            entity.Key = Convert.ToString(row["FKEY"]);
            entity.PropertyName = Convert.ToString(row["FPROPERTYNAME"]);
            entity.TableName = Convert.ToString(row["FTABLENAME"]);
            entity.EntryPkFieldName = Convert.ToString(row["FPKFIELD"]);
            entity.ParentKey = Convert.ToString(row["FPARENTKEY"]);
            entity.FkFieldName = Convert.ToString(row["FFKFIELD"]);
            entity.SeqFieldName = Convert.ToString(row["FSEQFIELD"]);
            return entity;
        }

        internal Entity Copy()
        {
            Entity copy = (Entity)this.MemberwiseClone();
            copy.DynamicObjectType = null;
            return copy;
        }
    }

    public class EntryEntity : Entity
    {
        public DynamicProperty SeqDynamicProperty { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    /// <summary>
    /// 字段种类：S 简单值，B 布尔，L 多语言名称，R 基础资料引用，X 单据状态
    /// </summary>
    public class Field
    {
        public string Key { get; private set; }

        public string FieldName { get; private set; }

        public DynamicProperty DynamicProperty { get; internal set; }

        public string TableName
        {
            get { return this.Entity.TableName; }
        }

        internal string PropertyName { get; private set; }

        internal char Kind { get; private set; }

        internal string LookupFormId { get; private set; }

        internal Entity Entity { get; private set; }

        internal static Field Create(DynamicObject row, List<Entity> entities)
        {
            char kind = Convert.ToString(row["FFIELDTYPE"])[0];
            Field field = kind == 'R' ? new BaseDataField() : kind == 'X' ? new BillStatusField() : new Field();
            field.Key = Convert.ToString(row["FKEY"]);
            field.PropertyName = Convert.ToString(row["FPROPERTYNAME"]);
            field.FieldName = Convert.ToString(row["FFIELDNAME"]);
            field.Kind = kind == 'X' ? 'S' : kind;
            field.LookupFormId = Convert.ToString(row["FLOOKUPFORMID"]);
            field.Entity = entities.First(e => e.Key == Convert.ToString(row["FENTITYKEY"]));
            return field;
        }

        internal Field Copy(List<Entity> entities)
        {
            Field copy = (Field)this.MemberwiseClone();
            copy.Entity = entities.First(e => e.Key == this.Entity.Key);
            copy.DynamicProperty = null;
            return copy;
        }
    }

    public class BaseDataField : Field
    {
    }

    public class BillStatusField : Field
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.QueryElement
{
    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            this.Key = key;
        }

        public string Key { get; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        public List<Kingdee.BOS.Core.Metadata.QueryElement.SelectorItemInfo> SelectItems { get; set; }

        public string FilterClauseWihtKey { get; set; }
    }
}
