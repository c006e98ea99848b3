// Stand-in for the common business library: event boxes, business events and their feedback
// records, the event box address rules, and the event box creator plugin with its factory.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using NextWay.CommonBusiness.Entities.Events;

namespace NextWay.CommonBusiness.Entities.Events
{
    public class BusinessEventBox : BaseEntity<BusinessEventBox>
    {
        public static EntityRepository<BusinessEventBox> Repository { get; } = new EntityRepository<BusinessEventBox>();

        public string Address { get; set; }
    }

    public class BusinessEvent : BaseEntity<BusinessEvent>
    {
        public static BusinessEventRepository Repository { get; } = new BusinessEventRepository();

        public long? BusinessEventBoxEventsId { get; set; }
        public string EventTypeName { get; set; }
        public string SourceClassName { get; set; }
        public string SourceIdentifier { get; set; }
        public string AuthorCompanyCode { get; set; }
        public string AuthorLoginName { get; set; }
        public string Label { get; set; }
        public string LabelTranslatorKey { get; set; }
        public string ExtraInfo { get; set; }
        public string AttachedMessage { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public bool? HideFromWall { get; set; }
        public EntityList<TotalFeedbackInfo> TotalFeedbackInfo { get; set; } = new EntityList<TotalFeedbackInfo>();

        /// <summary>
        /// The stored box that BusinessEventBoxEventsId points at.
        /// </summary>
        public BusinessEventBox BusinessEventBoxEvents
        {
            get { return Database.Current.Query<BusinessEventBox>(o => o.Id == BusinessEventBoxEventsId).FirstOrDefault(); }
        }
    }

    public class BusinessEventRepository : EntityRepository<BusinessEvent>
    {
        public BusinessEvent FirstViewEventAlreadyAppearsInEventBox(string boxAddress, string sourceIdentifier, string authorCompanyCode, string eventTypeName)
        {
            var boxIds = Database.Current.Query<BusinessEventBox>(o => o.Address == boxAddress).Select(o => (long?)o.Id).ToList();

            return Database.Current.Query<BusinessEvent>(o => boxIds.Contains(o.BusinessEventBoxEventsId)
                && o.SourceIdentifier == sourceIdentifier
                && o.AuthorCompanyCode == authorCompanyCode
                && o.EventTypeName == eventTypeName).FirstOrDefault();
        }
    }

    public class TotalFeedbackInfo : BaseEntity<TotalFeedbackInfo>
    {
        public string ReplyIdentifier { get; set; }
        public DateTime EffectiveDate { get; set; }
        public BuyerStateEnum BuyerState { get; set; }
        public int BuyerStateWeight { get; set; }
        public string LotIdentifier { get; set; }
        public string EnvelopeName { get; set; }
    }

    public enum BuyerStateEnum
    {
        None,
        PreRegistered,
        Preinvited,
        AssistedRegister,
        ReplyInitiated,
        Starting,
        ReplyCommenced,
        Started,
        ReplyConfirmed,
        ReplyCanceled,
        Confirmed,
        Canceled,
        ErrorCancel,
        ValidationInvalid,
        ValidationValid,
        ValidationAccepted,
        Unreplied
    }
}

namespace NextWay.CommonBusiness.Entities.Helpers
{
    public static class EventBoxHelper
    {
        private const string ProcedureAddressPrefix = "PROCEDURE:";

        // The in-memory database takes no locks, so the flag changes nothing here
        public static IEnumerable<BusinessEventBox> GetEventBoxessFromAddresses(IEnumerable<string> addresses, bool withNolock)
        {
            return Database.Current.Query<BusinessEventBox>(o => addresses.Contains(o.Address));
        }

        public static bool IsProcedureEventBoxAddress(string address)
        {
            return address.StartsWith(ProcedureAddressPrefix);
        }

        /// <summary>
        /// "PROCEDURE:MK.123" gives "MK.123"; an address that is not a procedure box gives null.
        /// </summary>
        public static string GetProcedureIdentifierFromEventBoxAddress(string address)
        {
            return IsProcedureEventBoxAddress(address) ? address.Substring(ProcedureAddressPrefix.Length) : null;
        }

        /// <summary>
        /// "PROCEDURE:MK.123" gives "MK".
        /// </summary>
        public static string GetMarketPlacesCodeFromProcedureAddress(string address)
        {
            return GetProcedureIdentifierFromEventBoxAddress(address).Split('.')[0];
        }
    }
}

namespace NextWay.CommonBusiness.Library.IEventBoxCreatorPlugin
{
    public interface IEventBoxCreatorPlugin
    {
        BusinessEventBox CreateEventBox(string address);
    }

    /// <summary>
    /// Makes an unsaved box for the address.
    /// </summary>
    public class EventBoxCreatorPlugin : IEventBoxCreatorPlugin
    {
        public BusinessEventBox CreateEventBox(string address)
        {
            var box = new BusinessEventBox();
            box.Address = address;
            return box;
        }
    }

    public static class EventCreatorFactory
    {
        public static IEventBoxCreatorPlugin GetEventBoxCreatorPlugin(string address)
        {
            return new EventBoxCreatorPlugin();
        }
    }
}
