using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using NextWay.CommonBusiness.Entities.Events;
using NextWay.Entities.Marketplace.ProcedureProfile;
using Xunit;

namespace AgentTests
{
    public class EventConsumerAgentTests
    {
        private const string Box = "PROCEDURE:MK.1";

        // The event that Process sends; a test changes what it needs before sending it
        private readonly BusinessEvent ev = new BusinessEvent { SourceClassName = "Procedure", SourceIdentifier = "MK.1", AuthorCompanyCode = "ACME", Label = "Event", EffectiveDate = new DateTime(2026, 12, 1) };
        private string contentPrefix = "";

        public EventConsumerAgentTests()
        {
            Database.Current = new Database();
            Database.Current.ProcedureProfileInstances.Add(new ProcedureProfileInstance { Id = 1, UniqueIdentifier = "MK.1" });
        }

        // Does the engine's part: the event as XML in an inbox item, and one recipient an address
        private List<ProcessReport> Process(string eventTypeName, string extraInfo, params string[] addresses)
        {
            ev.EventTypeName = eventTypeName;
            ev.ExtraInfo = extraInfo;
            var item = new InboxItem { ContentData = contentPrefix + BaseEntityDeserializer.SerializeToXml(ev), CompanyCode = "ACME" };
            var recipients = addresses.Select(address => new CommunicationAddress { Fields = { new CommunicationAddressField { Name = AddressFieldNameEnum.Address, Value = address } } });
            return new Fenlalio.Communication.Library.EventConsumerAgent.EventConsumerAgent().ProcessItem(item, recipients).ToList();
        }

        [Fact]
        public void AnEventIsStoredInEachBoxAndMissingBoxesAreCreated()
        {
            Database.Current.BusinessEventBoxes.Add(new BusinessEventBox { Id = 1, Address = "COMPANY:ACME" });

            var reports = Process("MESSAGE_SENT", null, "COMPANY:ACME", Box);

            Assert.Equal(new[] { "COMPANY:ACME", Box }, reports.Where(o => o.Success).Select(o => o.Recipient.Fields[0].Value));
            Assert.Equal(new[] { "COMPANY:ACME", Box }, Database.Current.BusinessEventBoxes.Select(o => o.Address));
            Assert.Equal(new long?[] { 1, 2 }, Database.Current.BusinessEvents.Select(o => o.BusinessEventBoxEventsId));
        }
    }
}
