// Stand-in for the marketplace library: procedure profile instances, their related PPIs, the alert
// subscription and recipient queries, and the business transaction that works out a reply's
// highest buyer state from its feedback records.
using System;
using System.Linq;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using NextWay.CommonBusiness.Entities.Events;

namespace NextWay.Entities.Marketplace.ProcedureProfile
{
    public enum ProcedureOriginSideEnum
    {
        Buyer,
        Seller
    }

    public enum RelatedPPIStateEnum
    {
        Invited,
        DirectBidder,
        NotInterested
    }

    public class ProcedureProfileInstance : BaseEntity<ProcedureProfileInstance>
    {
        public static ProcedureProfileInstanceRepository Repository { get; } = new ProcedureProfileInstanceRepository();

        public string UniqueIdentifier { get; set; }

        /// <summary>
        /// The stored related PPIs of this instance, filled by the look-up.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public EntityList<RelatedPPI> RelatedPPIs { get; set; }
    }

    public class ProcedureProfileInstanceRepository : EntityRepository<ProcedureProfileInstance>
    {
        public ProcedureProfileInstance GetProcedureProfileInstanceByUniqueIdentifier(string uniqueIdentifier)
        {
            return GetProcedureProfileInstanceByUniqueIdentifier(uniqueIdentifier, true, true);
        }

        // The in-memory database always loads the related PPIs and takes no locks, so neither flag changes the result
        public ProcedureProfileInstance GetProcedureProfileInstanceByUniqueIdentifier(string uniqueIdentifier, bool withRelatedPPIs, bool withNolock)
        {
            var ppi = Database.Current.Query<ProcedureProfileInstance>(o => o.UniqueIdentifier == uniqueIdentifier).FirstOrDefault();
            if (ppi != null)
            {
                ppi.RelatedPPIs = new EntityList<RelatedPPI>(Database.Current.Query<RelatedPPI>(o => o.ProcedureProfileInstanceRelatedPPIsId == ppi.Id));
            }

            return ppi;
        }

        public PagedList<GetAlertEventSubscriptionByPPIQueryResultSet> GetAlertEventSubscriptionByPPI(GetAlertEventSubscriptionByPPIQueryParameters parameters)
        {
            return new PagedList<GetAlertEventSubscriptionByPPIQueryResultSet>(Database.Current.Query<GetAlertEventSubscriptionByPPIQueryResultSet>(o => o.PPI == parameters.PPI
                && o.EventTypeName == parameters.EventTypeName
                && o.EventSourceType == parameters.EventSourceType));
        }

        public PagedList<GetPPIAlertRecipientsBySubscriptionQueryResultSet> GetPPIAlertRecipientsBySubscription(EntityIdListDataRecord subscriptionIds)
        {
            return new PagedList<GetPPIAlertRecipientsBySubscriptionQueryResultSet>(Database.Current.Query<GetPPIAlertRecipientsBySubscriptionQueryResultSet>(o => subscriptionIds.Ids.Contains(o.SubscriptionId)));
        }
    }

    public class RelatedPPI : BaseEntity<RelatedPPI>
    {
        public static RelatedPPIRepository Repository { get; } = new RelatedPPIRepository();

        public long ProcedureProfileInstanceRelatedPPIsId { get; set; }
        public string PPI { get; set; }
        public ProcedureOriginSideEnum OriginSide { get; set; }
        public string OwnerCompanyCode { get; set; }
        public string OwnerMarketplaceCode { get; set; }
        public string OwnerUserCode { get; set; }
        public string DossierUniqueIdentifier { get; set; }
        public int? Order { get; set; }
        public RelatedPPIStateEnum? State { get; set; }
        public RelatedPPIStateEnum? PreviousState { get; set; }
        public string LastAttachedMessage { get; set; }
        public DateTime? LastUpdateEffectiveDate { get; set; }
        public string FirstViewerUserCode { get; set; }
        public DateTime? FirstViewerDate { get; set; }
        public string LastViewerUserCode { get; set; }
        public DateTime? LastViewerDate { get; set; }
        public DateTime? InterestInReplyingDate { get; set; }
        public bool ConfirmedInterestInReplying { get; set; }
        public DateTime? InterestedRegistryDate { get; set; }
    }

    public class RelatedPPIRepository : EntityRepository<RelatedPPI>
    {
        /// <summary>
        /// The related PPIs of the procedure with that PPI and owner; a null argument matches any.
        /// </summary>
        public EntityList<RelatedPPI> GetRelatedPPIByOwnePPIWithNolock(string procedureIdentifier, string ppi, string ownerCompanyCode)
        {
            var procedureIds = Database.Current.Query<ProcedureProfileInstance>(o => procedureIdentifier == null || o.UniqueIdentifier == procedureIdentifier).Select(o => o.Id).ToList();

            return new EntityList<RelatedPPI>(Database.Current.Query<RelatedPPI>(o => procedureIds.Contains(o.ProcedureProfileInstanceRelatedPPIsId)
                && (ppi == null || o.PPI == ppi)
                && (ownerCompanyCode == null || o.OwnerCompanyCode == ownerCompanyCode)));
        }
    }

    public class GetAlertEventSubscriptionByPPIQueryParameters
    {
        public string PPI { get; set; }
        public string EventTypeName { get; set; }
        public string EventSourceType { get; set; }
    }

    public class GetAlertEventSubscriptionByPPIQueryResultSet
    {
        public long Id { get; set; }
        public string PPI { get; set; }
        public string EventTypeName { get; set; }
        public string EventSourceType { get; set; }
        public string RestrictedByEventSourceClassName { get; set; }
        public string RestrictedByEventSourceIdentifier { get; set; }
        public string RestrictedByEventBoxAddress { get; set; }
        public string RestrictedByEventAuthorCode { get; set; }
        public string RestrictedByEventAuthorCompanyCode { get; set; }
    }

    public class GetPPIAlertRecipientsBySubscriptionQueryResultSet
    {
        public long SubscriptionId { get; set; }
        public string AlertType { get; set; }
        public string Name { get; set; }
        public string TargetUserCode { get; set; }
        public string TargetBusinessUnitCode { get; set; }
        public int KeyType { get; set; }
        public string Key { get; set; }
        public string EmailAddress { get; set; }
        public string SecuritySMSNumber { get; set; }
    }
}

namespace NextWay.Entities.Marketplace.Tendering.BusinessTransactions
{
    public class CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionInput
    {
        public string ProcedureReplyUID { get; set; }
    }

    public class CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionOutput
    {
        public bool HideFromWall { get; set; }
    }

    public class CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransaction : IDisposable
    {
        public CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
        }

        public CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionInput Input { get; set; }
        public CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionOutput Output { get; private set; }

        /// <summary>
        /// Finds the reply's highest buyer state weight among its stored feedback records. The event
        /// is shown when the newest record holds it, and hidden when an older record outranks it.
        /// </summary>
        public void Execute()
        {
            var records = Database.Current.Query<TotalFeedbackInfo>(o => o.ReplyIdentifier == Input.ProcedureReplyUID);
            if (records.Count > 0)
            {
                var newest = records.OrderBy(o => o.EffectiveDate).ThenBy(o => o.Id).Last();
                Output = new CalculateProcedureReplyBuyerStateWithTotalFeedbackInfoBusinessTransactionOutput();
                Output.HideFromWall = newest.BuyerStateWeight < records.Max(o => o.BuyerStateWeight);
            }
        }

        public void Dispose()
        {
        }
    }
}
