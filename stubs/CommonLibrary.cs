// Stand-in for the common library: the entity base with Persist() and Clone(), repositories that
// save many, the XML deserializer, the entity lists, settings and the business transaction contexts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Fenlalio.CommonLibrary.Entities
{
    public abstract class BaseEntity<T> where T : BaseEntity<T>
    {
        public long Id { get; set; }

        public void Persist()
        {
            Database.Current.Store((T)this);
        }

        public T Clone(bool deep)
        {
            // An XML round trip copies the whole entity, so every clone is deep
            return Database.Copy((T)this);
        }
    }

    public class EntityRepository<T> where T : BaseEntity<T>
    {
        public void Save(IEnumerable<T> entities)
        {
            foreach (var entity in entities)
            {
                entity.Persist();
            }
        }
    }

    public static class BaseEntityDeserializer
    {
        public static T DeserializeFromXml<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static string SerializeToXml<T>(T entity)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, entity);
                return writer.ToString();
            }
        }
    }

    public class EntityIdListDataRecord
    {
        public EntityIdListDataRecord(IEnumerable<long> ids)
        {
            Ids = ids.ToList();
        }

        public List<long> Ids { get; private set; }
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class EntityList<T> : List<T>
    {
        public EntityList()
        {
        }

        public EntityList(IEnumerable<T> items) : base(items)
        {
        }
    }

    public class PagedList<T> : List<T>
    {
        public PagedList()
        {
        }

        public PagedList(IEnumerable<T> items) : base(items)
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string SystemUserCode = "SYSTEM";
        public static string ApplicationName = "EventConsumerAgent";
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
    }

    public class ProcessInfo
    {
    }
}
