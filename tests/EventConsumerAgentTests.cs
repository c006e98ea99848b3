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

        [Fact]
        public void AlertsOfMatchingSubscriptionsAreSavedAsOutboxItems()
        {
            Database.Current.AlertEventSubscriptions.Add(new GetAlertEventSubscriptionByPPIQueryResultSet { Id = 1, PPI = "MK.1", EventTypeName = "MESSAGE_SENT", EventSourceType = "Procedure" });
            Database.Current.AlertEventSubscriptions.Add(new GetAlertEventSubscriptionByPPIQueryResultSet { Id = 2, PPI = "MK.1", EventTypeName = "MESSAGE_SENT", EventSourceType = "Procedure", RestrictedByEventAuthorCompanyCode = "OTHER" });
            Database.Current.AlertRecipients.AddRange(new[]
            {
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "MAIL", Name = "Jane", TargetUserCode = "jane" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "SMS", Name = "Sales", TargetBusinessUnitCode = "SALES" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "MAIL", Name = "Ann", EmailAddress = "ann@example.org" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "SMS", Name = "Ann", SecuritySMSNumber = "+100" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 2, AlertType = "MAIL", Name = "Bob", TargetUserCode = "bob" }
            });

            Process("MESSAGE_SENT", null, Box);

            Assert.Equal(new[] { "MAIL jane Jane Event Event", "MAIL ann@example.org Ann Event Event", "SMS SALES Sales  Event", "SMS +100 Ann  Event" },
                Database.Current.OutboxItems.Select(o => o.Channel + " " + o.Recipient + " " + o.RecipientName + " " + o.Subject + " " + o.Content));
        }

        [Fact]
        public void AFirstViewCreatesTheMissingRelatedPPIWithItsFirstViewer()
        {
            Process("DocumentFirstView", "ppi=MK.2;side=Buyer;owner=BIDCO;viewer=jdoe;market=MK", Box);

            var relatedPPI = Assert.Single(Database.Current.RelatedPPIs);
            Assert.Equal("MK.2 Buyer BIDCO 1 MK jdoe " + ev.EffectiveDate, relatedPPI.PPI + " " + relatedPPI.OriginSide + " " + relatedPPI.OwnerCompanyCode + " " + relatedPPI.ProcedureProfileInstanceRelatedPPIsId + " " + relatedPPI.OwnerMarketplaceCode + " " + relatedPPI.FirstViewerUserCode + " " + relatedPPI.FirstViewerDate);
            Assert.Single(Database.Current.BusinessEvents);
        }

        [Fact]
        public void AnAuthorityChangeMovesThePreviousBuyersRelatedPPIsToTheNewBuyer()
        {
            Database.Current.RelatedPPIs.Add(new RelatedPPI { Id = 1, ProcedureProfileInstanceRelatedPPIsId = 1, PPI = "MK.2", OwnerCompanyCode = "OLDCO" });
            Database.Current.RelatedPPIs.Add(new RelatedPPI { Id = 2, ProcedureProfileInstanceRelatedPPIsId = 1, PPI = "MK.3", OwnerCompanyCode = "OTHERCO" });

            Process("OPPORTUNITY_REPLYINGAUTHORITY_CHANGED", "previous=OLDCO;new=NEWCO", Box);

            Assert.Equal(new[] { "NEWCO", "OTHERCO" }, Database.Current.RelatedPPIs.Select(o => o.OwnerCompanyCode));
        }
    }
}
