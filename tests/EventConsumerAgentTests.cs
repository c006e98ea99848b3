/*
 * Checks what the event consumer agent stores for one business event at a time, with the in-memory
 * database as the only state shared between calls. The constructor replaces the static
 * Database.Current and seeds procedure MK.1 (Id 1) with one related PPI: MK.2, owned by BIDCO,
 * with Order 3. xUnit builds a new instance for each test, so every test starts from that state. A
 * test first changes the event ev, contentPrefix or the stored rows. It then calls Process, which
 * serializes ev into an inbox item and runs the agent to the end, and finally asserts on the
 * database lists.
 */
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
        /// <summary>
        /// Each test but the last sends to this box. Its identifier MK.1 is the seeded procedure,
        /// and its marketplace code MK matches the event's source.
        /// </summary>
        private const string Box = "PROCEDURE:MK.1";

        // The event that Process sends; a test changes what it needs before sending it
        private readonly BusinessEvent ev = new BusinessEvent { SourceClassName = "Procedure", SourceIdentifier = "MK.1", AuthorCompanyCode = "ACME", Label = "Event", EffectiveDate = new DateTime(2026, 12, 1) };
        /// <summary>
        /// Goes before the serialized XML; only the leading-character test sets it, to a question
        /// mark.
        /// </summary>
        private string contentPrefix = "";

        public EventConsumerAgentTests()
        {
            // Database.Current is static, so it is replaced here rather than cleared. Rows are
            // added straight to its lists, which bypasses Store and keeps the given ids.
            Database.Current = new Database();
            Database.Current.ProcedureProfileInstances.Add(new ProcedureProfileInstance { Id = 1, UniqueIdentifier = "MK.1" });
            Database.Current.RelatedPPIs.Add(new RelatedPPI { Id = 1, ProcedureProfileInstanceRelatedPPIsId = 1, PPI = "MK.2", OwnerCompanyCode = "BIDCO", Order = 3 });
        }

        // Does the engine's part: the event as XML in an inbox item, and one recipient an address
        private List<ProcessReport> Process(string eventTypeName, string extraInfo, params string[] addresses)
        {
            // ev is changed in place, so these fields and any the test set stay on it for later
            // calls in the same test.
            ev.EventTypeName = eventTypeName;
            ev.ExtraInfo = extraInfo;
            var item = new InboxItem { ContentData = contentPrefix + BaseEntityDeserializer.SerializeToXml(ev), CompanyCode = "ACME" };
            var recipients = addresses.Select(address => new CommunicationAddress { Fields = { new CommunicationAddressField { Name = AddressFieldNameEnum.Address, Value = address } } });
            // ToList drains the reports inside the call, so the agent has finished, or has thrown
            // into Assert.Throws, before Process returns.
            return new Fenlalio.Communication.Library.EventConsumerAgent.EventConsumerAgent().ProcessItem(item, recipients).ToList();
        }

        [Fact]
        public void AnEventIsStoredInEachBoxAndMissingBoxesAreCreated()
        {
            // Box 1 exists but the procedure box does not, so the procedure box is created with
            // the next id: 2, the highest id 1 plus one. The two events then point at boxes 1 and
            // 2 in recipient order.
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
            // Subscription 2 is limited to events authored by OTHER, while ev's author is ACME, so
            // Bob, under it, gets nothing.
            Database.Current.AlertEventSubscriptions.Add(new GetAlertEventSubscriptionByPPIQueryResultSet { Id = 2, PPI = "MK.1", EventTypeName = "MESSAGE_SENT", EventSourceType = "Procedure", RestrictedByEventAuthorCompanyCode = "OTHER" });
            Database.Current.AlertRecipients.AddRange(new[]
            {
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "MAIL", Name = "Jane", TargetUserCode = "jane" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "SMS", Name = "Sales", TargetBusinessUnitCode = "SALES" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "MAIL", Name = "Ann", EmailAddress = "ann@example.org" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "SMS", Name = "Ann", SecuritySMSNumber = "+100" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 1, AlertType = "SMS", Name = "Max", EmailAddress = "max@example.org" },
                new GetPPIAlertRecipientsBySubscriptionQueryResultSet { SubscriptionId = 2, AlertType = "MAIL", Name = "Bob", TargetUserCode = "bob" }
            });

            Process("MESSAGE_SENT", null, Box);

            // Mail items come before SMS items whatever the recipient order. The Recipient is the
            // user code, the business unit code, the e-mail address or the SMS number, whichever
            // the row holds. Mail takes the label as subject and content, SMS only as content.
            // Max, an SMS recipient with only an e-mail address, gets no item.
            Assert.Equal(new[] { "MAIL jane Jane Event Event", "MAIL ann@example.org Ann Event Event", "SMS SALES Sales  Event", "SMS +100 Ann  Event" },
                Database.Current.OutboxItems.Select(o => o.Channel + " " + o.Recipient + " " + o.RecipientName + " " + o.Subject + " " + o.Content));
        }

        [Fact]
        public void AFirstViewCreatesTheMissingRelatedPPIWithItsFirstViewer()
        {
            // MK.3 is not stored yet, so the first view creates it under procedure Id 1, the
            // instance named after PROCEDURE: in the box address. The event's date becomes its
            // first view date.
            Process("DocumentFirstView", "ppi=MK.3;side=Buyer;owner=NEWCO;viewer=jdoe;market=MK", Box);

            var relatedPPI = Database.Current.RelatedPPIs[1];
            Assert.Equal("MK.3 Buyer NEWCO 1 MK jdoe " + ev.EffectiveDate, relatedPPI.PPI + " " + relatedPPI.OriginSide + " " + relatedPPI.OwnerCompanyCode + " " + relatedPPI.ProcedureProfileInstanceRelatedPPIsId + " " + relatedPPI.OwnerMarketplaceCode + " " + relatedPPI.FirstViewerUserCode + " " + relatedPPI.FirstViewerDate);
            Assert.Single(Database.Current.BusinessEvents);
        }

        [Fact]
        public void AnAuthorityChangeMovesThePreviousBuyersRelatedPPIsToTheNewBuyer()
        {
            Database.Current.RelatedPPIs.Add(new RelatedPPI { Id = 2, ProcedureProfileInstanceRelatedPPIsId = 1, PPI = "MK.3", OwnerCompanyCode = "OTHERCO" });

            Process("OPPORTUNITY_REPLYINGAUTHORITY_CHANGED", "previous=BIDCO;new=NEWCO", Box);

            // Only the related PPI of the previous buyer, BIDCO, moves to NEWCO. The list order
            // holds because Store replaces a row at its own index.
            Assert.Equal(new[] { "NEWCO", "OTHERCO" }, Database.Current.RelatedPPIs.Select(o => o.OwnerCompanyCode));
        }

        [Fact]
        public void AFirstViewGivesTheRelatedPPIItsFirstViewer()
        {
            // MK.2 is already stored, so the view fills it in place and adds no second row.
            Process("DocumentFirstView", "ppi=MK.2;side=Buyer;owner=BIDCO;viewer=jdoe;market=MK", Box);

            var relatedPPI = Assert.Single(Database.Current.RelatedPPIs);
            Assert.Equal("jdoe " + ev.EffectiveDate + " MK", relatedPPI.FirstViewerUserCode + " " + relatedPPI.FirstViewerDate + " " + relatedPPI.OwnerMarketplaceCode);
            Assert.Single(Database.Current.BusinessEvents);
        }

        [Fact]
        public void ASecondFirstViewInABoxIsNotStoredAgain()
        {
            // This first event has no extra info. The second has the same box, source, author
            // company and type, so it is neither stored nor applied, and the first viewer stays
            // null.
            Process("DocumentFirstView", null, Box);

            Process("DocumentFirstView", "ppi=MK.2;side=Buyer;owner=BIDCO;viewer=jdoe;market=MK", Box);

            Assert.Single(Database.Current.BusinessEvents);
            Assert.Null(Database.Current.RelatedPPIs[0].FirstViewerUserCode);
        }

        [Fact]
        public void AViewCreatesTheRelatedPPIOrKeepsItsFirstViewerAndSetsItsLastViewer()
        {
            // Rows are changed straight in the stored list, since Query hands out copies.
            Database.Current.RelatedPPIs[0].FirstViewerUserCode = "bob";
            Database.Current.RelatedPPIs[0].FirstViewerDate = new DateTime(2026, 11, 1);

            // MK.2 keeps its first viewer bob and gets ann as last viewer. MK.3 is missing, so it
            // is created with ann as both, dated by the event.
            Process("DocumentView", "ppi=MK.2;side=Buyer;owner=BIDCO;viewer=ann;market=MK", Box);
            Process("DocumentView", "ppi=MK.3;side=Buyer;owner=NEWCO;viewer=ann;market=MK", Box);

            Assert.Equal(new[] { "MK.2 bob ann", "MK.3 ann ann" }, Database.Current.RelatedPPIs.Select(o => o.PPI + " " + o.FirstViewerUserCode + " " + o.LastViewerUserCode));
            Assert.Equal(ev.EffectiveDate, Database.Current.RelatedPPIs[1].FirstViewerDate);
        }

        [Fact]
        public void APPICreationCreatesTheRelatedPPIWithItsStateAndArrivalOrder()
        {
            // Order 4 is one past the seeded row's Order 3, and the business event is stored as
            // well.
            Process("PPI_CREATED", "ppi=MK.3;side=Seller;owner=NEWCO;state=Invited;market=MK;dossier=D3;show=true", Box);

            var relatedPPI = Database.Current.RelatedPPIs[1];
            Assert.Equal("MK.3 Seller NEWCO Invited 4 D3", relatedPPI.PPI + " " + relatedPPI.OriginSide + " " + relatedPPI.OwnerCompanyCode + " " + relatedPPI.State + " " + relatedPPI.Order + " " + relatedPPI.DossierUniqueIdentifier);
            Assert.Single(Database.Current.BusinessEvents);
        }

        [Fact]
        public void ARegistrationToReplyConfirmsTheInterestInReplying()
        {
            // Registration records MK.3 as a DirectBidder with confirmed interest dated by the
            // event, and stores no business event.
            Process("REGISTER_TO_REPLY", "ppi=MK.3;side=Buyer;owner=NEWCO;market=MK;dossier=D3", Box);

            var relatedPPI = Database.Current.RelatedPPIs[1];
            Assert.Equal("MK.3 DirectBidder True " + ev.EffectiveDate, relatedPPI.PPI + " " + relatedPPI.State + " " + relatedPPI.ConfirmedInterestInReplying + " " + relatedPPI.InterestInReplyingDate);
            Assert.Empty(Database.Current.BusinessEvents);
        }

        [Fact]
        public void ARegistrationToReplyOfTheProceduresOwnPPIIsNotRecorded()
        {
            // MK.1 is the procedure's own identifier, taken from the box address, so no related
            // PPI is added for it.
            Process("REGISTER_TO_REPLY", "ppi=MK.1;side=Buyer;owner=ACME;market=MK;dossier=D1", Box);

            Assert.Single(Database.Current.RelatedPPIs);
        }

        [Fact]
        public void InterestSetsTheInterestDateAndStateAndNoInterestClearsThem()
        {
            // INTERESTED dates the interest and sets DirectBidder. NOT_INTERESTED clears the date,
            // which prints as empty, sets NotInterested, and creates MK.3 when it is missing.
            Process("INTERESTED", "ppi=MK.2;side=Buyer;owner=BIDCO;-=;market=MK;dossier=D2", Box);
            Assert.Equal(ev.EffectiveDate + " DirectBidder", Database.Current.RelatedPPIs[0].InterestedRegistryDate + " " + Database.Current.RelatedPPIs[0].State);

            Process("NOT_INTERESTED", "ppi=MK.2;side=Buyer;owner=BIDCO;-=;market=MK;dossier=D2", Box);
            Assert.Equal(" NotInterested", Database.Current.RelatedPPIs[0].InterestedRegistryDate + " " + Database.Current.RelatedPPIs[0].State);

            Process("NOT_INTERESTED", "ppi=MK.3;side=Buyer;owner=NEWCO;-=;market=MK;dossier=D3", Box);
            Assert.Equal("MK.3 NotInterested", Database.Current.RelatedPPIs[1].PPI + " " + Database.Current.RelatedPPIs[1].State);
        }

        [Fact]
        public void APPIUpdateCreatesTheMissingRelatedPPI()
        {
            // The missing PPI is created with the update's state, the next Order 4, and ann as
            // first viewer at the event's date.
            Process("PPI_UPDATED", "ppi=MK.3;side=Buyer;owner=NEWCO;state=Invited;market=MK;dossier=D3;show=true;viewer=ann", Box);

            var relatedPPI = Database.Current.RelatedPPIs[1];
            Assert.Equal("MK.3 Invited 4 ann " + ev.EffectiveDate, relatedPPI.PPI + " " + relatedPPI.State + " " + relatedPPI.Order + " " + relatedPPI.FirstViewerUserCode + " " + relatedPPI.FirstViewerDate);
        }

        [Fact]
        public void APPIUpdateTakesTheStateOnlyFromANewerEventAndKeepsTheEarliestFirstViewer()
        {
            // The event's own date is earlier than both the state's last update and bob's first
            // view. So Invited stays, but ann becomes first viewer.
            var relatedPPI = Database.Current.RelatedPPIs[0];
            relatedPPI.State = RelatedPPIStateEnum.Invited;
            relatedPPI.LastUpdateEffectiveDate = new DateTime(2026, 12, 5);
            relatedPPI.FirstViewerUserCode = "bob";
            relatedPPI.FirstViewerDate = new DateTime(2026, 12, 3);

            Process("PPI_UPDATED", "ppi=MK.2;side=Buyer;owner=BIDCO;state=DirectBidder;market=MK;dossier=D2;show=true;viewer=ann", Box);
            Assert.Equal("Invited ann", Database.Current.RelatedPPIs[0].State + " " + Database.Current.RelatedPPIs[0].FirstViewerUserCode);

            // This event is later than the stored update, so it changes the state and keeps
            // Invited as PreviousState. It leaves the first viewer alone, whose date is earlier.
            ev.EffectiveDate = new DateTime(2026, 12, 10);
            Process("PPI_UPDATED", "ppi=MK.2;side=Buyer;owner=BIDCO;state=NotInterested;market=MK;dossier=D2;show=true;viewer=joe", Box);
            Assert.Equal("NotInterested Invited ann", Database.Current.RelatedPPIs[0].State + " " + Database.Current.RelatedPPIs[0].PreviousState + " " + Database.Current.RelatedPPIs[0].FirstViewerUserCode);

            // A late event between the two, then one without a date, change neither the state nor the first viewer
            ev.EffectiveDate = new DateTime(2026, 12, 7);
            Process("PPI_UPDATED", "ppi=MK.2;side=Buyer;owner=BIDCO;state=Invited;market=MK;dossier=D2;show=true;viewer=max", Box);
            ev.EffectiveDate = null;
            Process("PPI_UPDATED", "ppi=MK.2;side=Buyer;owner=BIDCO;state=Invited;market=MK;dossier=D2;show=true;viewer=max", Box);
            Assert.Equal("NotInterested ann " + new DateTime(2026, 12, 1), Database.Current.RelatedPPIs[0].State + " " + Database.Current.RelatedPPIs[0].FirstViewerUserCode + " " + Database.Current.RelatedPPIs[0].FirstViewerDate);
        }

        [Fact]
        public void AReplyStateChangeStoresAWeightedFeedbackRecordAndShowsANewHighestState()
        {
            ev.SourceIdentifier = "MK.R1";
            ev.HideFromWall = true;

            // A single feedback record is both the newest and the highest, so the stored event is
            // shown although it was sent hidden. The agent gives ReplyConfirmed weight 6, stores
            // the empty envelope as null, and links the record by its id.
            Process("REPLY_STATE_CHANGE", "state=ReplyConfirmed;lot=L1;envelope=", Box);

            var record = Assert.Single(Database.Current.TotalFeedbackInfos);
            Assert.Equal("MK.R1 ReplyConfirmed 6 L1 True", record.ReplyIdentifier + " " + record.BuyerState + " " + record.BuyerStateWeight + " " + record.LotIdentifier + " " + (record.EnvelopeName == null));
            var stored = Assert.Single(Database.Current.BusinessEvents);
            Assert.False(stored.HideFromWall);
            Assert.Equal(record.Id, Assert.Single(stored.TotalFeedbackInfo).Id);
        }

        [Fact]
        public void AReplyStateChangeRefusesAnEmptySourceIdentifierAndNeverHidesAShownEvent()
        {
            ev.SourceIdentifier = "";
            // Assert.Throws matches the exact type, so the empty identifier must raise
            // ArgumentNullException itself. The single event asserted at the end shows that this
            // failed call stored none.
            Assert.Throws<ArgumentNullException>(() => Process("REPLY_STATE_CHANGE", "state=ReplyConfirmed;lot=;envelope=", Box));

            // The older record's weight 8 outranks the newer ReplyConfirmed record's 6, so the
            // feedback calculation alone would hide the event. Yet an event sent shown stays
            // shown.
            Database.Current.TotalFeedbackInfos.Add(new TotalFeedbackInfo { Id = 1, ReplyIdentifier = "MK.R1", EffectiveDate = new DateTime(2026, 11, 1), BuyerState = BuyerStateEnum.ValidationValid, BuyerStateWeight = 8 });
            ev.SourceIdentifier = "MK.R1";
            ev.HideFromWall = false;

            Process("REPLY_STATE_CHANGE", "state=ReplyConfirmed;lot=;envelope=", Box);

            Assert.False(Assert.Single(Database.Current.BusinessEvents).HideFromWall);
        }

        [Fact]
        public void AContentWithOneCharacterBeforeTheXmlIsRead()
        {
            // One character ahead of the XML must not stop the event from being read.
            contentPrefix = "?";

            Process("MESSAGE_SENT", null, Box);

            Assert.Equal("MK.1", Assert.Single(Database.Current.BusinessEvents).SourceIdentifier);
        }

        [Fact]
        public void AnEventOfAnotherMarketplaceThanItsProcedureBoxFailsTheItem()
        {
            // The box's marketplace code, XX, differs from the MK in the event's source MK.1.
            // Exactly a plain Exception is expected, and nothing is stored.
            Assert.Throws<Exception>(() => Process("MESSAGE_SENT", null, "PROCEDURE:XX.1"));

            Assert.Empty(Database.Current.BusinessEvents);
        }
    }
}
