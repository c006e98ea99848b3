/*
 * Takes inbox items that carry a serialized business event and fans the event out as one copy per
 * target event box. For each copy it applies side effects by event type to related procedure
 * records and reply feedback, then saves the copies that survive and queues mail and SMS alerts
 * for them. ProcessItem drives the flow: it deserializes the XML, finds or creates the boxes,
 * clones the event per box and runs the type switch, which may persist RelatedPPI or
 * TotalFeedbackInfo rows and may drop a copy, then batch-saves the kept copies. ProcessAlerts
 * matches those saved copies against procedure alert subscriptions, FillRecipientsLists sorts
 * recipients by channel and kind, and SaveOutboxItems writes one outbox row per recipient. Three
 * static lock objects, shared by every instance in the process, serialize box creation,
 * related-record updates and event saving.
 */
using NextWay.CommonBusiness.Entities.Events;
using NextWay.CommonBusiness.Entities.Helpers;
using NextWay.CommonBusiness.Library.IEventBoxCreatorPlugin;
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.Communication.Library.ConsumerAgent;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.BusinessTransactions;
using NextWay.Entities.Marketplace.Tendering.BusinessTransactions;
using NextWay.Entities.Marketplace.ProcedureProfile;
using Fenlalio.CommonLibrary.Collections;

namespace Fenlalio.Communication.Library.EventConsumerAgent
{
    /// <summary>
    /// Consumer agent whose ProcessItem override turns one inbox item into per-box business events.
    /// The private helpers below serve only that flow: weight ranking for buyer states, alert
    /// dispatch, recipient bucketing and arrival ordering.
    /// </summary>
    public class EventConsumerAgent : ConsumerAgentBase
    {
        /// <summary>
        /// Channel tags compared against each recipient row's AlertType, and also written as the
        /// outbox item's Channel. Rows whose AlertType matches neither value are ignored when
        /// recipients are sorted.
        /// </summary>
        private const string AlertTypeSMS = "SMS";
        private const string AlertTypeMail = "MAIL";

        /// <summary>
        /// Static, so it guards box creation across every agent instance in the process, not just
        /// this one. It pairs with the re-query inside the lock in ProcessItem.
        /// </summary>
        static readonly object businessEventBoxLock = new object();
        /// <summary>
        /// Held around each read, modify and persist of related PPI rows, so two items touching the
        /// same procedure do not both create a row for the same PPI and owner. The procedure itself
        /// is loaded before the lock is taken.
        /// </summary>
        static readonly object relatedPPILock = new object();
        /// <summary>
        /// Serializes only the final batch save of event copies. Box creation and related-record
        /// updates use their own locks, so those steps can overlap with a save running on another
        /// thread.
        /// </summary>
        static readonly object businessEventLock = new object();

        /// <summary>
        /// Returns success reports for all target recipients once every box has been handled. Any
        /// exception thrown on the way, such as a parse failure, a missing SourceIdentifier or a
        /// marketplace mismatch, leaves the method before the batch event save and the alerts. Each
        /// recipient must have a field named Address, because First throws when it is absent.
        /// </summary>
        public override IEnumerable<ProcessReport> ProcessItem(InboxItem item, IEnumerable<CommunicationAddress> targetRecipients)
        {
            // Fix event data
            if (!item.ContentData.StartsWith("<"))
            {
                // Drops exactly one leading character when the content does not open with '<', so
                // the XML deserializer starts at the root element. Content that already starts
                // with '<' is left as is.
                item.ContentData = item.ContentData.Remove(0, 1);
            }

            // get event from item content
            var ev = BaseEntityDeserializer.DeserializeFromXml<NextWay.CommonBusiness.Entities.Events.BusinessEvent>(item.ContentData);

            // get all event boxes from all cas
            var addresses = targetRecipients.Select(rec => rec.Fields.First(fld => fld.Name == AddressFieldNameEnum.Address).Value);

            // Get any existing event boxes
            var eventBoxes = EventBoxHelper.GetEventBoxessFromAddresses(addresses, false).ToList();

            // would get the addresses that are not registered as boxes
            var nonExistantEventBoxes = addresses.Except(eventBoxes.Select(b => b.Address));

            // Declared outside the loop but reassigned for every missing address, because the
            // factory chooses a creator plugin from the address itself.
            IEventBoxCreatorPlugin eventBoxCreatorPlugin = null;

            // Register new eventbox addresses to businesseventbox
            if (nonExistantEventBoxes.Count() > 0)
            {
                // Double-checked creation. The unlocked check avoids taking the lock in the common
                // case where every box exists. The re-query inside the lock makes a second thread
                // that waited here see the boxes the first thread saved, so it does not create
                // them again.
                lock (businessEventBoxLock)
                {
                    // Re-reads the boxes under the lock and replaces the list built before it, so
                    // boxes saved meanwhile by another thread are included and their ids are used
                    // below.
                    eventBoxes = EventBoxHelper.GetEventBoxessFromAddresses(addresses, false).ToList();
                    // Except gives set semantics and is lazily evaluated. Duplicate target
                    // addresses therefore yield a single new box, and the sequence is re-evaluated
                    // on each enumeration. For example, addresses A, B, B with only A registered
                    // yield one new box for B.
                    nonExistantEventBoxes = addresses.Except(eventBoxes.Select(b => b.Address));

                    // If another thread created all the missing boxes while this one waited on the
                    // lock, nothing is created and the re-read list is used as is.
                    if (nonExistantEventBoxes.Count() > 0)
                    {
                        // Collects only the boxes created here so they can be saved in one call.
                        // eventBoxes gets the same objects so the per-box loop below covers them
                        // too.
                        var newEventBoxes = new EntityList<NextWay.CommonBusiness.Entities.Events.BusinessEventBox>();

                        NextWay.CommonBusiness.Entities.Events.BusinessEventBox newEventBox = null;

                        foreach (var newEventBoxAddress in nonExistantEventBoxes)
                        {
                            // Get business event box
                            eventBoxCreatorPlugin = NextWay.CommonBusiness.Library.IEventBoxCreatorPlugin.EventCreatorFactory.GetEventBoxCreatorPlugin(newEventBoxAddress);

                            // The new box is added to eventBoxes before it is saved. Its Id is
                            // read later, in the per-box loop, only after the Save call below has
                            // run.
                            newEventBox = eventBoxCreatorPlugin.CreateEventBox(newEventBoxAddress);
                            eventBoxes.Add(newEventBox);
                            newEventBoxes.Add(newEventBox);
                        }

                        // One save for all new boxes, done while the lock is still held, so a
                        // waiting thread's re-query finds them.
                        NextWay.CommonBusiness.Entities.Events.BusinessEventBox.Repository.Save(newEventBoxes);
                    }
                }
            }

            // Lazy projection over eventBoxes. It is enumerated once here, after any new boxes
            // have been added and saved, so every box contributes one event copy.
            var eventBoxesIds = eventBoxes.Select(box => box.Id);
            // Only copies whose keepEvent flag survives the type switch are put here. This list
            // feeds both the batch save and ProcessAlerts.
            var events = new List<BusinessEvent>();

            // Create event for each event box
            foreach (var eventBoxId in eventBoxesIds)
            {
                // Clone ev template for each eventbox
                ev.BusinessEventBoxEventsId = eventBoxId;

                // Save in accordance with current box id
                var node = ev.Clone(true);

                // Get current eventbox
                var currentBox = eventBoxes.Find(o => o.Id == eventBoxId);

                // Only events with this flag still true are added to the save list. A case
                // that sets it to false drops the event for this box.
                var keepEvent = true;

                // Pre save event validations
                switch (node.EventTypeName)
                {
                    // A first-view copy is dropped when the box already holds a first view from
                    // the same source and author company. Otherwise it is kept, and the
                    // procedure's related PPI row for the viewer is created or stamped with
                    // first-viewer data.
                    case "DocumentFirstView":

                        // Any non-null result means a matching first-view event is already stored
                        // for this box address, source identifier and author company.
                        var result = BusinessEvent.Repository.FirstViewEventAlreadyAppearsInEventBox(currentBox.Address, node.SourceIdentifier, node.AuthorCompanyCode, "DocumentFirstView");

                        if (result != null)
                        {
                            keepEvent = false;
                        }
                        else
                        {
                            // routine to update firstViewerDate
                            if (!string.IsNullOrEmpty(node.ExtraInfo))
                            {
                                // Related PPI rows hang off the procedure named by the box
                                // address, so each box resolves its own procedure. A copy on a
                                // non-procedure box is looked up by whatever identifier this
                                // yields, and nothing is updated when no procedure matches.
                                var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                                var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier, true, true);

                                // Both the null checks and the update run under the shared lock.
                                // Here the existing rows are searched in the procedure's loaded
                                // RelatedPPIs list, not through a repository query.
                                lock (relatedPPILock)
                                {
                                    // When the procedure has no loaded RelatedPPIs list, nothing
                                    // is recorded, but the event copy is still kept.
                                    if (ppi != null && ppi.RelatedPPIs != null)
                                    {
                                        // ExtraInfo is read as positional key=value pairs split on
                                        // ';', keeping the text after the first '='. For example,
                                        // "a=P1;b=Side;c=C1;d=U1;e=M1" gives PPI P1, origin side
                                        // Side, owner C1, first viewer U1 and marketplace M1.
                                        // Fewer than five segments, or a segment without '=',
                                        // throws IndexOutOfRangeException, and a value containing
                                        // '=' is cut at that second '='.
                                        var ppiNumber = node.ExtraInfo.Split(";".ToCharArray())[0].Split("=".ToCharArray())[1];
                                        // Enum.Parse with no ignore-case flag, so the side text
                                        // must match a ProcedureOriginSideEnum name (or number)
                                        // exactly in case, or ArgumentException is thrown.
                                        var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), node.ExtraInfo.Split(";".ToCharArray())[1].Split("=".ToCharArray())[1]);
                                        var ownerCode = node.ExtraInfo.Split(";".ToCharArray())[2].Split("=".ToCharArray())[1];
                                        var firstViewerCode = node.ExtraInfo.Split(";".ToCharArray())[3].Split("=".ToCharArray())[1];
                                        var ownerMarketCode = node.ExtraInfo.Split(";".ToCharArray())[4].Split("=".ToCharArray())[1];

                                        // A row matches only when both the PPI number and the
                                        // owner company code agree, so the same PPI under a
                                        // different owner creates a separate row.
                                        var relatedPPI = ppi.RelatedPPIs.Find(o => o.PPI == ppiNumber && o.OwnerCompanyCode == ownerCode);
                                        if (relatedPPI != null)
                                        {
                                            // PPI and owner are rewritten with the same values the
                                            // match was made on. Only side, marketplace and
                                            // first-viewer fields actually change.
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.FirstViewerUserCode = firstViewerCode;
                                            // EffectiveDate is nullable. An undated event stamps
                                            // the current UTC time instead.
                                            relatedPPI.FirstViewerDate = node.EffectiveDate ?? DateTime.UtcNow;
                                            relatedPPI.Persist();
                                        }
                                        else
                                        {
                                            // A new row is attached to the procedure through its
                                            // Id. Unlike the PPI_CREATED path, no Order, State or
                                            // dossier identifier is set here.
                                            relatedPPI = new RelatedPPI();
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.FirstViewerUserCode = firstViewerCode;
                                            relatedPPI.FirstViewerDate = node.EffectiveDate ?? DateTime.UtcNow;
                                            relatedPPI.Persist();
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Every view is recorded in the related PPI rows, and the event copy is always
                    // kept. The first-viewer fields are filled only once, while the last-viewer
                    // fields are overwritten on each view.
                    case "DocumentView":
                        {
                            // An empty ExtraInfo skips the bookkeeping entirely, and the copy is
                            // still saved.
                            if (!string.IsNullOrEmpty(node.ExtraInfo))
                            {
                                var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                                var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier, true, true);

                                lock (relatedPPILock)
                                {
                                    // Unlike the first-view case, the existing rows come from a
                                    // repository query by procedure, PPI and owner, so a procedure
                                    // without a loaded RelatedPPIs list still gets a row.
                                    if (ppi != null)
                                    {
                                        var ppiNumber = node.ExtraInfo.Split(";".ToCharArray())[0].Split("=".ToCharArray())[1];
                                        var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), node.ExtraInfo.Split(";".ToCharArray())[1].Split("=".ToCharArray())[1]);
                                        var ownerCode = node.ExtraInfo.Split(";".ToCharArray())[2].Split("=".ToCharArray())[1];
                                        var viewerCode = node.ExtraInfo.Split(";".ToCharArray())[3].Split("=".ToCharArray())[1];
                                        var ownerMarketCode = node.ExtraInfo.Split(";".ToCharArray())[4].Split("=".ToCharArray())[1];

                                        // check if exists
                                        var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);

                                        // A null or empty result is treated as no row. The new row
                                        // gets the same user and date as both first and last
                                        // viewer.
                                        if (relatedPPIs == null || relatedPPIs.Count == 0)
                                        {
                                            // create

                                            var relatedPPI = new RelatedPPI();
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.LastViewerUserCode = viewerCode;
                                            relatedPPI.LastViewerDate = node.EffectiveDate ?? DateTime.UtcNow;
                                            relatedPPI.FirstViewerUserCode = viewerCode;
                                            relatedPPI.FirstViewerDate = node.EffectiveDate ?? DateTime.UtcNow;

                                            relatedPPI.Persist();
                                        }
                                        else
                                        {
                                            // update
                                            foreach (var relatedPPI in relatedPPIs)
                                            {
                                                // The first viewer is set only while still empty, so
                                                // later views never overwrite it. Each matched row
                                                // is persisted on its own.
                                                if (relatedPPI.FirstViewerDate == null)
                                                {
                                                    relatedPPI.FirstViewerDate = node.EffectiveDate ?? DateTime.UtcNow;
                                                    relatedPPI.FirstViewerUserCode = viewerCode;
                                                }

                                                // Last viewer and last view date always move to this
                                                // event, even when its date is older than the stored
                                                // one.
                                                relatedPPI.LastViewerUserCode = viewerCode;

                                                relatedPPI.LastViewerDate = node.EffectiveDate ?? DateTime.UtcNow;

                                                relatedPPI.Persist();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Records a PPI's creation in the procedure's related rows. By default the
                    // event copy is dropped once the procedure is found; an optional seventh field
                    // can keep it. If no procedure matches, nothing is parsed and the copy is
                    // kept.
                    case "PPI_CREATED":
                        {
                            // The box address identifies the receiving procedure. The created PPI
                            // itself is named in ExtraInfo.
                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);
                            if (ppi != null)
                            {
                                // Set before parsing, so a copy whose ExtraInfo lacks the seventh
                                // field is not saved or alerted.
                                keepEvent = false;

                                lock (relatedPPILock)
                                {
                                    // Six mandatory fields in order: PPI number, origin side,
                                    // owner code, new state, owner marketplace and dossier
                                    // identifier. Fewer segments throw IndexOutOfRangeException,
                                    // and a null ExtraInfo throws on Split.
                                    var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                                    var ppiNumber = ppiDetails[0].Split("=".ToCharArray())[1];
                                    var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), ppiDetails[1].Split("=".ToCharArray())[1]);
                                    var ownerCode = ppiDetails[2].Split("=".ToCharArray())[1];
                                    var newState = (RelatedPPIStateEnum)Enum.Parse(typeof(RelatedPPIStateEnum), ppiDetails[3].Split("=".ToCharArray())[1]);
                                    var ownerMarketCode = ppiDetails[4].Split("=".ToCharArray())[1];
                                    var dossierUniqueIdentifier = ppiDetails[5].Split("=".ToCharArray())[1];
                                    // Count() on the array gives its length. For example, seven
                                    // segments ending in "keep=true" keep the copy, while six
                                    // segments leave it dropped.
                                    if (ppiDetails.Count() >= 7)
                                    {
                                        // bool.Parse accepts "true" or "false" in any case. Any
                                        // other text throws FormatException and fails the whole
                                        // item.
                                        keepEvent = bool.Parse(ppiDetails[6].Split("=".ToCharArray())[1]);
                                    }

                                    // check if exists
                                    var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);

                                    // Only creates. When a row for this PPI and owner already
                                    // exists, nothing is changed by this event.
                                    if (relatedPPIs == null || relatedPPIs.Count == 0)
                                    {
                                        // create

                                        var relatedPPI = new RelatedPPI();
                                        relatedPPI.PPI = ppiNumber;
                                        relatedPPI.OriginSide = originSide;
                                        relatedPPI.OwnerCompanyCode = ownerCode;
                                        relatedPPI.OwnerUserCode = node.AuthorLoginName;
                                        relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                        relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                        // The next arrival order is derived from the procedure's
                                        // loaded related rows: their highest Order plus one.
                                        relatedPPI.Order = GetRelatedPPIArrivalOrder(ppi);
                                        relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                        // On a freshly built row, PreviousState receives the
                                        // type's default State, not a value read from storage.
                                        relatedPPI.PreviousState = relatedPPI.State;
                                        relatedPPI.State = newState;
                                        relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                        relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                        relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;

                                        relatedPPI.Persist();
                                    }

                                }
                            }
                        }
                        break;

                    // Marks the sender as a direct bidder who confirmed interest in replying. As
                    // with PPI_CREATED, the copy is dropped by default once the procedure is
                    // found, unless an optional sixth field says to keep it.
                    case "REGISTER_TO_REPLY":
                        {
                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);
                            if (ppi != null)
                            {
                                // Set before parsing, so an ExtraInfo with only the five mandatory
                                // fields drops the copy.
                                keepEvent = false;

                                lock (relatedPPILock)
                                {
                                    var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                                    var ppiNumber = ppiDetails[0].Split("=".ToCharArray())[1];
                                    var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), ppiDetails[1].Split("=".ToCharArray())[1]);
                                    var ownerCode = ppiDetails[2].Split("=".ToCharArray())[1];
                                    var ownerMarketCode = ppiDetails[3].Split("=".ToCharArray())[1];
                                    var dossierUniqueIdentifier = ppiDetails[4].Split("=".ToCharArray())[1];
                                    // Five mandatory fields here: PPI, side, owner, marketplace
                                    // and dossier. The sixth is the optional keep flag.
                                    if (ppiDetails.Count() >= 6)
                                    {
                                        keepEvent = bool.Parse(ppiDetails[5].Split("=".ToCharArray())[1]);
                                    }

                                    // A PPI number equal to the procedure's own identifier is
                                    // ignored, so a procedure is never recorded as related to
                                    // itself.
                                    if (!ppi.UniqueIdentifier.Equals(ppiNumber))
                                    {
                                        // check if exists
                                        var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);

                                        if (relatedPPIs == null || relatedPPIs.Count == 0)
                                        {
                                            // create

                                            var relatedPPI = new RelatedPPI();
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.Order = GetRelatedPPIArrivalOrder(ppi); //So order is correctly managed when first view event arives before Ppi Creation Event
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.PreviousState = relatedPPI.State;
                                            relatedPPI.State = RelatedPPIStateEnum.DirectBidder;
                                            relatedPPI.InterestInReplyingDate = node.EffectiveDate;
                                            relatedPPI.ConfirmedInterestInReplying = true;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                            relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;

                                            relatedPPI.Persist();
                                        }
                                        else
                                        {
                                            // Existing rows only get the interest date, the
                                            // confirmation flag and the DirectBidder state.
                                            // PreviousState, marketplace and dossier are left as
                                            // they were.
                                            foreach (var relatedPPI in relatedPPIs)
                                            {
                                                relatedPPI.InterestInReplyingDate = node.EffectiveDate;
                                                relatedPPI.ConfirmedInterestInReplying = true;
                                                relatedPPI.State = RelatedPPIStateEnum.DirectBidder;
                                            }

                                            // Existing rows are saved in one repository call
                                            // rather than one Persist per row.
                                            RelatedPPI.Repository.Save(relatedPPIs);
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Like REGISTER_TO_REPLY but without the confirmation flag, and the copy is
                    // always kept. It needs at least six segments even though the fourth is never
                    // read.
                    case "INTERESTED":
                        {
                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);
                            if (ppi != null)
                            {
                                lock (relatedPPILock)
                                {
                                    var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                                    var ppiNumber = ppiDetails[0].Split("=".ToCharArray())[1];
                                    var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), ppiDetails[1].Split("=".ToCharArray())[1]);
                                    var ownerCode = ppiDetails[2].Split("=".ToCharArray())[1];
                                    // Index 3 is skipped. Segment five is the marketplace and
                                    // segment six the dossier, the same positions as in
                                    // PPI_CREATED and PPI_UPDATED.
                                    var ownerMarketCode = ppiDetails[4].Split("=".ToCharArray())[1];
                                    var dossierUniqueIdentifier = ppiDetails[5].Split("=".ToCharArray())[1];

                                    // The procedure's own PPI number is ignored, as in
                                    // REGISTER_TO_REPLY.
                                    if (!ppi.UniqueIdentifier.Equals(ppiNumber))
                                    {
                                        // check if exists
                                        var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);

                                        if (relatedPPIs == null || relatedPPIs.Count == 0)
                                        {
                                            // create
                                            var relatedPPI = new RelatedPPI();
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.Order = GetRelatedPPIArrivalOrder(ppi); //So order is correctly managed when first view event arives before Ppi Creation Event
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.PreviousState = relatedPPI.State;
                                            relatedPPI.State = RelatedPPIStateEnum.DirectBidder;
                                            relatedPPI.InterestedRegistryDate = node.EffectiveDate;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                            relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;

                                            relatedPPI.Persist();
                                        }
                                        else
                                        {
                                            // Existing rows get only the registry date and the
                                            // DirectBidder state, and are saved together below.
                                            foreach (var relatedPPI in relatedPPIs)
                                            {
                                                relatedPPI.InterestedRegistryDate = node.EffectiveDate;
                                                relatedPPI.State = RelatedPPIStateEnum.DirectBidder;
                                            }

                                            RelatedPPI.Repository.Save(relatedPPIs);
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Mirror of INTERESTED, with the same field layout and the copy kept. It sets
                    // the NotInterested state and clears the interest registry date instead of
                    // stamping it.
                    case "NOT_INTERESTED":
                        {
                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);
                            if (ppi != null)
                            {
                                lock (relatedPPILock)
                                {
                                    var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                                    var ppiNumber = ppiDetails[0].Split("=".ToCharArray())[1];
                                    var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), ppiDetails[1].Split("=".ToCharArray())[1]);
                                    var ownerCode = ppiDetails[2].Split("=".ToCharArray())[1];
                                    // Index 3 is skipped here as well, so at least six segments
                                    // are still required.
                                    var ownerMarketCode = ppiDetails[4].Split("=".ToCharArray())[1];
                                    var dossierUniqueIdentifier = ppiDetails[5].Split("=".ToCharArray())[1];

                                    if (!ppi.UniqueIdentifier.Equals(ppiNumber))
                                    {
                                        // check if exists
                                        var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);

                                        if (relatedPPIs == null || relatedPPIs.Count == 0)
                                        {
                                            // create

                                            var relatedPPI = new RelatedPPI();
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.Order = GetRelatedPPIArrivalOrder(ppi); //So order is correctly managed when first view event arives before Ppi Creation Event
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                            relatedPPI.PreviousState = relatedPPI.State;
                                            relatedPPI.State = RelatedPPIStateEnum.NotInterested;
                                            // The registry date is cleared on new rows too, so a
                                            // NotInterested row never carries an interest date.
                                            relatedPPI.InterestedRegistryDate = null;
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                            relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;

                                            relatedPPI.Persist();
                                        }
                                        else
                                        {
                                            foreach (var relatedPPI in relatedPPIs)
                                            {
                                                // Clearing the date on existing rows undoes an
                                                // earlier INTERESTED stamp. InterestInReplyingDate
                                                // from REGISTER_TO_REPLY is not touched.
                                                relatedPPI.InterestedRegistryDate = null;
                                                relatedPPI.State = RelatedPPIStateEnum.NotInterested;
                                            }

                                            RelatedPPI.Repository.Save(relatedPPIs);
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Updates or creates the related row for a PPI while guarding against
                    // out-of-order events. State changes apply only when the event is newer than
                    // the last applied one, and the first viewer moves only to an earlier date.
                    // The copy is always kept, but an optional seventh field can change its wall
                    // visibility.
                    case "PPI_UPDATED":
                        {
                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);
                            if (ppi != null)
                            {
                                lock (relatedPPILock)
                                {
                                    var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                                    var ppiNumber = ppiDetails[0].Split("=".ToCharArray())[1];
                                    var originSide = (ProcedureOriginSideEnum)Enum.Parse(typeof(ProcedureOriginSideEnum), ppiDetails[1].Split("=".ToCharArray())[1]);
                                    var ownerCode = ppiDetails[2].Split("=".ToCharArray())[1];
                                    var newState = (RelatedPPIStateEnum)Enum.Parse(typeof(RelatedPPIStateEnum), ppiDetails[3].Split("=".ToCharArray())[1]);
                                    var ownerMarketCode = ppiDetails[4].Split("=".ToCharArray())[1];
                                    var dossierUniqueIdentifier = ppiDetails[5].Split("=".ToCharArray())[1];
                                    // Stays empty when the optional eighth field is absent. The
                                    // first-viewer updates below then store an empty user code.
                                    var firstViewerUserCode = string.Empty;

                                    if (ppiDetails.Count() >= 7)
                                    {
                                        // The seventh field reads as "visible", so true clears
                                        // HideFromWall and false sets it. Without the field, the
                                        // flag from the deserialized event stands.
                                        node.HideFromWall = !bool.Parse(ppiDetails[6].Split("=".ToCharArray())[1]);
                                    }

                                    if (ppiDetails.Count() >= 8)
                                    {
                                        // The optional eighth field carries the first viewer's
                                        // user code.
                                        firstViewerUserCode = ppiDetails[7].Split("=".ToCharArray())[1];
                                    }

                                    var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, ppiNumber, ownerCode);
                                    // Every matching row is updated and persisted one by one.
                                    // Fields that are not date-guarded are overwritten
                                    // unconditionally.
                                    if (relatedPPIs != null && relatedPPIs.Count > 0)
                                    {
                                        foreach (var relatedPPI in relatedPPIs)
                                        {
                                            relatedPPI.PPI = ppiNumber;
                                            relatedPPI.OriginSide = originSide;
                                            relatedPPI.OwnerCompanyCode = ownerCode;
                                            relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                            relatedPPI.LastAttachedMessage = node.AttachedMessage;

                                            // Only a newer dated event replaces the state. For
                                            // example, with a stored date of 10:00, an event dated
                                            // 11:00 gives CompareTo < 0 and applies, while one
                                            // dated 09:00 does not. An undated event boxes to
                                            // null, and DateTime.CompareTo(null) returns a
                                            // positive number, so it never changes the state of a
                                            // row that already has a date.
                                            if (relatedPPI.LastUpdateEffectiveDate == null || relatedPPI.LastUpdateEffectiveDate.Value.CompareTo(node.EffectiveDate) < 0)
                                            {
                                                relatedPPI.PreviousState = relatedPPI.State;
                                                relatedPPI.State = newState;
                                                relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;
                                            }

                                            // The first viewer is replaced only when none exists
                                            // or this dated event predates the stored one. This keeps
                                            // the earliest view.
                                            if (relatedPPI.FirstViewerDate == null || (node.EffectiveDate != null && relatedPPI.FirstViewerDate.Value.CompareTo(node.EffectiveDate) > 0))
                                            {
                                                relatedPPI.FirstViewerUserCode = firstViewerUserCode; // Only update if first viewer is empty or more recent than the new one, because this is an event from the past
                                                relatedPPI.FirstViewerDate = node.EffectiveDate;
                                            }
                                            relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                            relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                            relatedPPI.Persist();
                                        }
                                    }
                                    else // If there is no  related PPI for this PPI, we need to create it with basic information of the Event
                                    {

                                        // With no existing row, one is created from the event. Its
                                        // state, first viewer and order are set here, because
                                        // there is no earlier record to compare against.
                                        var relatedPPI = new RelatedPPI();
                                        relatedPPI.PPI = ppiNumber;
                                        relatedPPI.OriginSide = originSide;
                                        relatedPPI.OwnerCompanyCode = ownerCode;
                                        relatedPPI.OwnerUserCode = node.AuthorLoginName;
                                        relatedPPI.ProcedureProfileInstanceRelatedPPIsId = ppi.Id;
                                        relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                        relatedPPI.Order = GetRelatedPPIArrivalOrder(ppi);
                                        relatedPPI.LastAttachedMessage = node.AttachedMessage;
                                        relatedPPI.PreviousState = relatedPPI.State;
                                        relatedPPI.State = newState;
                                        relatedPPI.OwnerMarketplaceCode = ownerMarketCode;
                                        relatedPPI.DossierUniqueIdentifier = dossierUniqueIdentifier;
                                        relatedPPI.LastUpdateEffectiveDate = node.EffectiveDate;
                                        // A new row always gets a first-viewer date: the event's
                                        // own date, or the current UTC time when the event is
                                        // undated.
                                        relatedPPI.FirstViewerDate = node.EffectiveDate ?? DateTime.UtcNow;
                                        relatedPPI.FirstViewerUserCode = firstViewerUserCode;

                                        relatedPPI.Persist();
                                    }
                                }
                            }
                        }
                        break;

                    // Moves every related row owned by the previous buyer company to the new one
                    // within the procedure. The copy is always kept.
                    case "OPPORTUNITY_REPLYINGAUTHORITY_CHANGED":
                        {
                            // Two positional fields: previous buyer company code, then new company
                            // code. They are parsed before the procedure lookup, so a malformed
                            // ExtraInfo fails the item even when no procedure matches.
                            var ppiDetails = node.ExtraInfo.Split(";".ToCharArray());
                            var previousBuyerCompanyCode = ppiDetails[0].Split("=".ToCharArray())[1];
                            var newBuyerCompanyCode = ppiDetails[1].Split("=".ToCharArray())[1];

                            var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(currentBox.Address);
                            var ppi = ProcedureProfileInstance.Repository.GetProcedureProfileInstanceByUniqueIdentifier(procedureIdentifier);

                            // No procedure means no reassignment. Only rows returned for the
                            // previous owner code are changed.
                            if (ppi != null)
                            {
                                lock (relatedPPILock)
                                {
                                    // check if exists
                                    var relatedPPIs = RelatedPPI.Repository.GetRelatedPPIByOwnePPIWithNolock(procedureIdentifier, null, previousBuyerCompanyCode);

                                    // The lookup passes null for the PPI number. Each returned row
                                    // has only its owner code replaced, and is persisted on its
                                    // own.
                                    if (relatedPPIs != null && relatedPPIs.Count > 0)
                                    {
                                        foreach (var relatedPPI in relatedPPIs)
                                        {
                                            relatedPPI.OwnerCompanyCode = newBuyerCompanyCode;
                                            relatedPPI.Persist();
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Records a reply's buyer state as a TotalFeedbackInfo row, recalculates the
                    // reply's overall buyer state through a business transaction, and attaches the
                    // record to the kept copy. This runs once per event box, so each box produces
                    // its own record.
                    case "REPLY_STATE_CHANGE":
                        {
                            if (string.IsNullOrEmpty(node.SourceIdentifier))
                            {
                                // A missing SourceIdentifier throws before anything is stored for
                                // this box. The exception leaves ProcessItem, so no event copy of
                                // this item is saved.
                                throw new ArgumentNullException("SourceIdentifier");
                            }

                            // Three positional fields: buyer state, lot and envelope. Only the
                            // value after '=' is used.
                            var extraInfo = node.ExtraInfo.Split(";".ToCharArray());
                            var state = extraInfo[0].Split("=".ToCharArray());
                            var lote = extraInfo[1].Split("=".ToCharArray());
                            var envelope = extraInfo[2].Split("=".ToCharArray());

                            var buyerStateRec = new TotalFeedbackInfo();
                            buyerStateRec.ReplyIdentifier = node.SourceIdentifier;
                            // An undated event falls back to local DateTime.Now here, whereas the
                            // related-PPI paths use DateTime.UtcNow.
                            buyerStateRec.EffectiveDate = node.EffectiveDate ?? DateTime.Now;
                            buyerStateRec.BuyerState = (BuyerStateEnum)Enum.Parse(typeof(BuyerStateEnum), state[1]);
                            // A blank lot value, for example "lot=", is stored as null rather than
                            // as an empty string. The envelope field below gets the same
                            // treatment.
                            if (String.IsNullOrWhiteSpace(lote[1]))
                            {
                                buyerStateRec.LotIdentifier = null;
                            }
                            else
                            {
                                buyerStateRec.LotIdentifier = lote[1];
                            }

                            if (string.IsNullOrWhiteSpace(envelope[1]))
                            {
                                buyerStateRec.EnvelopeName = null;
                            }
                            else
                            {
                                buyerStateRec.EnvelopeName = envelope[1];
                            }

                            // States that GetTotalFeedbackInfoStateWeight does not rank return -1,
                            // and in that case the record keeps its default weight.
                            var buyerStateWeight = GetTotalFeedbackInfoStateWeight(buyerStateRec.BuyerState);

                            if (buyerStateWeight != -1)
                            {
                                buyerStateRec.BuyerStateWeight = buyerStateWeight;
                            }

                            // The record is persisted before the transaction runs, so the
                            // recalculation can read it by reply identifier.
                            buyerStateRec.Persist();

                            // Calculate highest buyer state for procedure reply layer
                            var applicationInfo = new Fenlalio.CommonLibrary.BusinessTransactions.ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            };

                            // The transaction runs as the configured system user on behalf of the
                            // inbox item's company. The using block disposes it once its output
                            // has been read.
                            using (var bt = new CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransaction(
                                applicationInfo,
                                new Fenlalio.CommonLibrary.BusinessTransactions.SessionInfo()
                                {
                                    ResponsibleUser = CommonSettings.SystemUserCode,
                                    LoggedCompanyCode = item.CompanyCode
                                },
                                new Fenlalio.CommonLibrary.BusinessTransactions.ProcessInfo()))
                            {
                                // The only input is the reply identifier, which equals the event's
                                // SourceIdentifier.
                                bt.Input = new CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionInput();
                                bt.Input.ProcedureReplyUID = buyerStateRec.ReplyIdentifier;
                                bt.Execute();

                                // The transaction can only reveal the copy: a hidden copy becomes
                                // visible when the output says not hidden, but a visible copy is
                                // never hidden by it. A null output leaves the flag unchanged.
                                if (bt.Output != null &&
                                    !bt.Output.HideFromWall &&
                                    node.HideFromWall == true)
                                {
                                    node.HideFromWall = bt.Output.HideFromWall;
                                }
                            }

                            // The persisted feedback record travels with the event copy into the
                            // batch save.
                            node.TotalFeedbackInfo.Add(buyerStateRec);
                        }
                        break;

                    // Any other event type needs no preparation before saving, and the copy is
                    // kept.
                    default:
                        // just let it save
                        break;
                }

                // Kept copies on procedure boxes must come from the same marketplace as the box.
                // Copies on other boxes skip that check.
                if (keepEvent)
                {
                    // Defensive code - so everybody can access their procedure event box
                    if (EventBoxHelper.IsProcedureEventBoxAddress(node.BusinessEventBoxEvents.Address))
                    {
                        // The box side of the comparison is the marketplace code taken from the
                        // procedure box address.
                        string marketCodeFromCurrentBox = EventBoxHelper.GetMarketPlacesCodeFromProcedureAddress(node.BusinessEventBoxEvents.Address);
                        // The source side is the text before the first '.' of SourceIdentifier.
                        // For example, "M1.P42" gives "M1". A null SourceIdentifier throws here.
                        string marketCodeFromSourceIdentifier = node.SourceIdentifier.Split(".".ToCharArray())[0];

                        // A mismatch throws for the whole item, naming the event by
                        // LabelTranslatorKey when one is set and by Label otherwise. Copies
                        // gathered for earlier boxes are then not saved either, because the save
                        // happens after the loop.
                        if (marketCodeFromSourceIdentifier != marketCodeFromCurrentBox)
                        {
                            throw new Exception("Trying to raise event named " + (node.LabelTranslatorKey != null ? node.LabelTranslatorKey : node.Label) + ", SourceIdentifier '" + node.SourceIdentifier + "' to event box '" + node.BusinessEventBoxEvents.Address + "'! Events and event boxes should belong to the same marketplace!");
                        }
                    }

                    events.Add(node);
                }
            }

            // Register new events
            if (events.Count > 0)
            {
                // All kept copies for this item are saved in one call.
                lock (businessEventLock)
                {
                    BusinessEvent.Repository.Save(events);
                }
            }

            // Alerts run only for the copies just saved. Dropped copies and rows touched only
            // through the related-PPI paths raise no alerts.
            ProcessAlerts(events, eventBoxes);

            // Guess all went well!
            return AddSuccessToProcessReportList(targetRecipients);
        }
        
        /// <summary>
        /// Ranks a buyer state on a scale from 1 to 9, from pre-registration up to unreplied, with
        /// several synonym states sharing a rank. For example, ReplyConfirmed and Canceled both
        /// give 6. Any state not listed returns -1, which the caller treats as "leave the weight
        /// unset".
        /// </summary>
        private int GetTotalFeedbackInfoStateWeight(BuyerStateEnum buyerstate)
        {
            // -1 is the "no rank" value returned when no case matches.
            var weight = -1;

            switch (buyerstate)
            {
                case BuyerStateEnum.PreRegistered:
                case BuyerStateEnum.Preinvited:
                    {
                        weight = 1;
                    }
                    break;

                case BuyerStateEnum.AssistedRegister:
                    {
                        weight = 2;
                    }
                    break;

                case BuyerStateEnum.None:
                    {
                        weight = 3;
                    }
                    break;

                case BuyerStateEnum.ReplyInitiated:
                case BuyerStateEnum.Starting:
                    {
                        weight = 4;
                    }
                    break;

                case BuyerStateEnum.ReplyCommenced:
                case BuyerStateEnum.Started:
                    {
                        weight = 5;
                    }
                    break;

                case BuyerStateEnum.ReplyConfirmed:
                case BuyerStateEnum.ReplyCanceled:
                case BuyerStateEnum.Confirmed:
                case BuyerStateEnum.Canceled:
                case BuyerStateEnum.ErrorCancel:
                    {
                        weight = 6;
                    }
                    break;

                case BuyerStateEnum.ValidationInvalid:
                    {
                        weight = 7;
                    }
                    break;

                case BuyerStateEnum.ValidationValid:
                case BuyerStateEnum.ValidationAccepted:
                    {
                        weight = 8;
                    }
                    break;

                case BuyerStateEnum.Unreplied:
                    {
                        weight = 9;
                    }
                    break;
            }

            return weight;
        }

        /// <summary>
        /// For each saved copy on a procedure box, finds the alert subscriptions for its procedure,
        /// event type and source class, and drops those whose restrictions do not match. It
        /// collects the recipients of the remaining subscriptions and queues one mail and one SMS
        /// outbox batch per copy. Copies on other boxes raise no alerts.
        /// </summary>
        private void ProcessAlerts(List<BusinessEvent> events, List<BusinessEventBox> eventBoxes)
        {
            foreach (var node in events)
            {
                // get event box
                var box = eventBoxes.Find(o => o.Id == node.BusinessEventBoxEventsId.Value);

                // The box is found by the id written on the copy before it was cloned, so it is
                // present in the list. Only procedure boxes carry alert subscriptions here.
                if (EventBoxHelper.IsProcedureEventBoxAddress(box.Address))
                {
                    // The procedure identifier from the box address is the PPI key of the
                    // subscription query.
                    var procedureIdentifier = EventBoxHelper.GetProcedureIdentifierFromEventBoxAddress(box.Address);

                    // filter event subscriptions for the given event, by procedure
                    var filter = new NextWay.Entities.Marketplace.ProcedureProfile.GetAlertEventSubscriptionByPPIQueryParameters();
                    // The query narrows by procedure, event type name and source class name. The
                    // restrictions below narrow further in memory.
                    filter.PPI = procedureIdentifier;
                    filter.EventTypeName = node.EventTypeName;
                    filter.EventSourceType = node.SourceClassName;

                    // Count is read directly, so the repository must return a non-null list.
                    var subscriptions = NextWay.Entities.Marketplace.ProcedureProfile.ProcedureProfileInstance.Repository.GetAlertEventSubscriptionByPPI(filter);

                    // No matching subscription means no recipient query and no outbox rows for
                    // this copy.
                    if (subscriptions.Count > 0)
                    {
                        // Process possible restrictions on each resulting subscription
                        var filteredSubscriptions = new PagedList<NextWay.Entities.Marketplace.ProcedureProfile.GetAlertEventSubscriptionByPPIQueryResultSet>();
                        foreach (var subscription in subscriptions)
                        {
                            // Every restriction that is set must match, so the checks combine with
                            // AND, while an empty restriction matches anything. For example, a
                            // subscription restricted to author company C1 passes for an event
                            // from C1 with any author or source.
                            var addSubscription = true;

                            // Each restriction is a plain string equality against the event or box
                            // value, and comparison is case-sensitive.
                            if (!string.IsNullOrEmpty(subscription.RestrictedByEventSourceClassName))
                            {
                                if (node.SourceClassName != subscription.RestrictedByEventSourceClassName)
                                {
                                    addSubscription = false;
                                }
                            }

                            if (!string.IsNullOrEmpty(subscription.RestrictedByEventSourceIdentifier))
                            {
                                if (node.SourceIdentifier != subscription.RestrictedByEventSourceIdentifier)
                                {
                                    addSubscription = false;
                                }
                            }

                            if (!string.IsNullOrEmpty(subscription.RestrictedByEventBoxAddress))
                            {
                                if (box.Address != subscription.RestrictedByEventBoxAddress)
                                {
                                    addSubscription = false;
                                }
                            }

                            if (!string.IsNullOrEmpty(subscription.RestrictedByEventAuthorCode))
                            {
                                if (node.AuthorLoginName != subscription.RestrictedByEventAuthorCode)
                                {
                                    addSubscription = false;
                                }
                            }

                            if (!string.IsNullOrEmpty(subscription.RestrictedByEventAuthorCompanyCode))
                            {
                                if (node.AuthorCompanyCode != subscription.RestrictedByEventAuthorCompanyCode)
                                {
                                    addSubscription = false;
                                }
                            }

                            // Subscriptions that fail any restriction are left out of the list
                            // whose ids select recipients.
                            if (addSubscription)
                            {
                                filteredSubscriptions.Add(subscription);
                            }
                        }

                        // The ids of the surviving subscriptions are passed to the recipient query
                        // as one list. It can be empty when every subscription was filtered out.
                        var ids = filteredSubscriptions.ConvertAll(o => o.Id);

                        // process recipients
                        var recipients = NextWay.Entities.Marketplace.ProcedureProfile.ProcedureProfileInstance.Repository.GetPPIAlertRecipientsBySubscription(new EntityIdListDataRecord(ids));

                        // Six buckets, split by channel (mail or SMS) and by kind (business unit,
                        // user, ad hoc address). Each one maps a code or address to a display
                        // name, so a repeated key is kept only once.
                        var mailsBu = new Dictionary<string, string>();
                        var mailsUsers = new Dictionary<string, string>();
                        var mailsAdhoc = new Dictionary<string, string>();
                        var smsBu = new Dictionary<string, string>();
                        var smsUsers = new Dictionary<string, string>();
                        var smsAdhoc = new Dictionary<string, string>();

                        // The buckets are filled in place. Each recipient row lands in at most one
                        // bucket.
                        FillRecipientsLists(recipients, mailsBu, mailsUsers, mailsAdhoc, smsBu, smsUsers, smsAdhoc);


						// The event label is used as both subject and body of the mail. Empty
						// buckets still lead to a save call, with no outbox rows.
						SendMail(mailsBu, mailsUsers, mailsAdhoc, node.Label, node.Label);
						SendSms(smsBu, smsUsers, smsAdhoc, node.Label);

					}
                }
            }
        }

		/// <summary>
		/// Thin wrapper that tags the rows with the MAIL channel and passes the subject through.
		/// </summary>
		private void SendMail(Dictionary<string, string> buList, Dictionary<string, string> userList, Dictionary<string, string> adhocList, string content, string subject)
        {
            SaveOutboxItems(AlertTypeMail, subject, content, buList, userList, adhocList);
        }
		/// <summary>
		/// SMS has no subject, so null is stored in that field.
		/// </summary>
		private void SendSms(Dictionary<string, string> buList, Dictionary<string, string> userList, Dictionary<string, string> adhocList, string content)
        {
            SaveOutboxItems(AlertTypeSMS, null, content, buList, userList, adhocList);
        }

        // One outbox item a recipient (code or address, and name) for the engine to deliver on the channel
        private static void SaveOutboxItems(string channel, string subject, string content, params Dictionary<string, string>[] recipientLists)
        {
            // Rows for all three buckets are gathered so that one save call covers the whole
            // channel.
            var outboxItems = new EntityList<OutboxItem>();

            // Buckets are flattened in the order they are passed: business units, then users, then
            // ad hoc. A key present in two buckets yields two outbox rows.
            foreach (var recipient in recipientLists.SelectMany(list => list))
            {
                var outboxItem = new OutboxItem();
                outboxItem.Channel = channel;
                // The key is a user code, a business-unit code, an email address or a phone
                // number, depending on the bucket it came from. The dictionary value becomes the
                // display name.
                outboxItem.Recipient = recipient.Key;
                outboxItem.RecipientName = recipient.Value;
                outboxItem.Subject = subject;
                outboxItem.Content = content;
                outboxItems.Add(outboxItem);
            }

            // Saved even when the list is empty.
            OutboxItem.Repository.Save(outboxItems);
        }

		//Fill Recipients Lists
		private static void FillRecipientsLists(
			PagedList<NextWay.Entities.Marketplace.ProcedureProfile.GetPPIAlertRecipientsBySubscriptionQueryResultSet> recipients, 
			Dictionary<string, string> mailsBu, 
			Dictionary<string, string> mailsUsers, 
			Dictionary<string, string> mailsAdhoc, 
			Dictionary<string, string> smsBu, 
			Dictionary<string, string> smsUsers, 
			Dictionary<string, string> smsAdhoc)
        {
            // Each row is classified by the first rule that fits, in this order: target user code,
            // key of type 0, target business unit code, key of type 1, then an email or SMS
            // address. For example, a row with both a user code and a business unit code goes only
            // to the user bucket. Within a bucket the first name seen for a key wins.
            foreach (var item in recipients)
            {
                #region Users
                // A user row with an AlertType other than SMS or MAIL is dropped, and it does not
                // fall through to the other rules.
                if (!string.IsNullOrEmpty(item.TargetUserCode))
                {
                    if (item.AlertType == AlertTypeSMS)
                    {
                        if (!smsUsers.ContainsKey(item.TargetUserCode))
                        {
                            smsUsers.Add(item.TargetUserCode, item.Name);
                        }
                    }
                    else if (item.AlertType == AlertTypeMail)
                    {
                        if (!mailsUsers.ContainsKey(item.TargetUserCode))
                        {
                            mailsUsers.Add(item.TargetUserCode, item.Name);
                        }
                    }
                }
                else if (item.KeyType == 0 && !string.IsNullOrEmpty(item.Key))
                {
                    // A key of type 0 is treated like a user code and goes into the user buckets.
                    // It is checked only when no target user code is set.
                    if (item.AlertType == AlertTypeSMS)
                    {
                        if (!smsUsers.ContainsKey(item.Key))
                        {
                            smsUsers.Add(item.Key, item.Name);
                        }
                    }
                    else if (item.AlertType == AlertTypeMail)
                    {
                        if (!mailsUsers.ContainsKey(item.Key))
                        {
                            mailsUsers.Add(item.Key, item.Name);
                        }
                    }
                }
                #endregion
                else if (!string.IsNullOrEmpty(item.TargetBusinessUnitCode))
                //Business Units
                {
                    // Business unit codes go to the business-unit buckets, and only when neither
                    // user rule applied.
                    if (item.AlertType == AlertTypeSMS)
                    {
                        if (!smsBu.ContainsKey(item.TargetBusinessUnitCode))
                        {
                            smsBu.Add(item.TargetBusinessUnitCode, item.Name);
                        }
                    }
                    else if (item.AlertType == AlertTypeMail)
                    {
                        if (!mailsBu.ContainsKey(item.TargetBusinessUnitCode))
                        {
                            mailsBu.Add(item.TargetBusinessUnitCode, item.Name);
                        }
                    }
                }
                else if (item.KeyType == 1  && !string.IsNullOrEmpty(item.Key)) // KeyType 1 = BuyerShop
                {
                        // A key of type 1 shares the business-unit buckets, so the same code
                        // arriving by either route is stored once.
                        if (item.AlertType == AlertTypeSMS)
                        {
                            if (!smsBu.ContainsKey(item.Key))
                            {
                                smsBu.Add(item.Key, item.Name);
                            }
                        }
                        else if (item.AlertType == AlertTypeMail)
                        {
                            if (!mailsBu.ContainsKey(item.Key))
                            {
                                mailsBu.Add(item.Key, item.Name);
                            }
                        }
                 }
                else if (!string.IsNullOrEmpty(item.EmailAddress) || !string.IsNullOrEmpty(item.SecuritySMSNumber))
                //Adhoc Communication
                {
                    // Ad hoc rows must carry the address for their own channel. For example, an
                    // SMS row that has only an email address is skipped.
                    if (item.AlertType == AlertTypeSMS)
                    {
                        // The phone number itself is the key, so two rows with the same number
                        // produce one SMS.
                        if (!string.IsNullOrEmpty(item.SecuritySMSNumber) && !smsAdhoc.ContainsKey(item.SecuritySMSNumber))
                        {
                            smsAdhoc.Add(item.SecuritySMSNumber, item.Name);
                        }
                    }
                    else if (item.AlertType == AlertTypeMail)
                    {
                        if (!string.IsNullOrEmpty(item.EmailAddress) && !mailsAdhoc.ContainsKey(item.EmailAddress))
                        {
                            mailsAdhoc.Add(item.EmailAddress, item.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives the next arrival position among the procedure's related PPIs, based on the
        /// RelatedPPIs list loaded with the procedure.
        /// </summary>
        private int GetRelatedPPIArrivalOrder(NextWay.Entities.Marketplace.ProcedureProfile.ProcedureProfileInstance ppi)
        {
            // A procedure loaded without related rows starts the numbering at 1.
            if (ppi.RelatedPPIs == null)
            {
                return 1;
            }
            else
            {
                // Max over a nullable selector ignores null Orders, and returns null for an empty
                // list or for a list where every Order is null.
                var currentMax = ppi.RelatedPPIs.Max(item => item.Order);

                // With no usable Order, numbering starts at 1.
                if (currentMax == null)
                {
                    return 1;
                }
                else
                {
                    // One past the highest existing Order. For example, Orders 1, 3 and null give
                    // 4, so gaps are kept and never filled.
                    return currentMax.Value + 1;
                }

            }
        }
    }
}
