// Stand-in for the marketplace's database: one in-memory object holding a list a stored entity
// type, which the stand-in repositories read and write, loaded from and saved to an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Entities.Communications;
using NextWay.CommonBusiness.Entities.Events;
using NextWay.Entities.Marketplace.ProcedureProfile;

namespace Fenlalio.CommonLibrary.Entities
{
    public class Database
    {
        public static Database Current = new Database();

        public List<BusinessEventBox> BusinessEventBoxes { get; set; } = new List<BusinessEventBox>();
        public List<BusinessEvent> BusinessEvents { get; set; } = new List<BusinessEvent>();
        public List<TotalFeedbackInfo> TotalFeedbackInfos { get; set; } = new List<TotalFeedbackInfo>();
        public List<ProcedureProfileInstance> ProcedureProfileInstances { get; set; } = new List<ProcedureProfileInstance>();
        public List<RelatedPPI> RelatedPPIs { get; set; } = new List<RelatedPPI>();
        public List<GetAlertEventSubscriptionByPPIQueryResultSet> AlertEventSubscriptions { get; set; } = new List<GetAlertEventSubscriptionByPPIQueryResultSet>();
        public List<GetPPIAlertRecipientsBySubscriptionQueryResultSet> AlertRecipients { get; set; } = new List<GetPPIAlertRecipientsBySubscriptionQueryResultSet>();
        public List<OutboxItem> OutboxItems { get; set; } = new List<OutboxItem>();

        public static void LoadFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                Current = (Database)new XmlSerializer(typeof(Database)).Deserialize(stream);
            }
        }

        public static void SaveFile(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(Database)).Serialize(stream, Current);
            }
        }

        public static T Copy<T>(T entity)
        {
            return BaseEntityDeserializer.DeserializeFromXml<T>(BaseEntityDeserializer.SerializeToXml(entity));
        }

        /// <summary>
        /// Copies of the stored rows that match, so that a change reaches the database only when it is saved.
        /// </summary>
        public List<T> Query<T>(Func<T, bool> predicate)
        {
            return Table<T>().Where(predicate).Select(Copy).ToList();
        }

        /// <summary>
        /// Stores a copy of the entity, giving a new entity the next id.
        /// </summary>
        public void Store<T>(T entity) where T : BaseEntity<T>
        {
            var table = Table<T>();
            if (entity.Id == 0)
            {
                entity.Id = table.Count == 0 ? 1 : table.Max(o => o.Id) + 1;
            }

            var index = table.FindIndex(o => o.Id == entity.Id);
            if (index < 0)
            {
                table.Add(Copy(entity));
            }
            else
            {
                table[index] = Copy(entity);
            }
        }

        private List<T> Table<T>()
        {
            return (List<T>)GetType().GetProperties().Single(p => p.PropertyType == typeof(List<T>)).GetValue(this);
        }
    }
}
