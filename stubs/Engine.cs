// Stand-in for the communication engine: the consumer agent base class and the inbox, address,
// report and outbox contracts that the engine hands to an agent or takes back from it.
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class InboxItem
    {
        public string ContentData { get; set; }
        public string CompanyCode { get; set; }
    }

    public enum AddressFieldNameEnum
    {
        Address
    }

    public class CommunicationAddressField
    {
        public AddressFieldNameEnum Name { get; set; }
        public string Value { get; set; }
    }

    public class CommunicationAddress
    {
        public List<CommunicationAddressField> Fields { get; set; } = new List<CommunicationAddressField>();
    }

    public class ProcessReport
    {
        public CommunicationAddress Recipient { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>
    /// A message that the engine delivers on its channel (mail or SMS) to a user, a business unit
    /// or an ad hoc address.
    /// </summary>
    public class OutboxItem : BaseEntity<OutboxItem>
    {
        public static EntityRepository<OutboxItem> Repository { get; } = new EntityRepository<OutboxItem>();

        public string Channel { get; set; }
        public string Recipient { get; set; }
        public string RecipientName { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
    }
}

namespace Fenlalio.Communication.Library.ConsumerAgent
{
    public abstract class ConsumerAgentBase
    {
        public abstract IEnumerable<ProcessReport> ProcessItem(InboxItem item, IEnumerable<CommunicationAddress> targetRecipients);

        protected IEnumerable<ProcessReport> AddSuccessToProcessReportList(IEnumerable<CommunicationAddress> recipients)
        {
            return recipients.Select(recipient => new ProcessReport { Recipient = recipient, Success = true }).ToList();
        }
    }
}
