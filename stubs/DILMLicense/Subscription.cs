// Stand-in for the maker's DILMLicense licence, subscription and registration services: a licence server
// that always refuses. No API credential is ever found, the WooCommerce subscription lookup answers that
// there is no paid subscription, and product registration never succeeds. No key, file, setting or date
// turns it on.
using System;
using System.Threading.Tasks;

namespace DILMLicense
{
    public static class DILMLicenseConfig
    {
        /// <summary>Sets the product and encryption salt of the licence library; nothing is unlocked by it.</summary>
        public static void Initialize(string productName, string encryptionSalt)
        {
        }
    }

    /// <summary>The credentials of the maker's REST API. The stand-in never creates one.</summary>
    public sealed class ApiCredential
    {
        public string SiteUrl { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
    }

    public static class AppCredentialStore
    {
        /// <summary>Reads the encrypted API credential file: none is ever found, whatever the file holds.</summary>
        public static ApiCredential LoadFromFile(string path)
        {
            return null;
        }
    }

    /// <summary>An error answered by the subscription service.</summary>
    public class WooCommerceApiException : Exception
    {
        public WooCommerceApiException(string message)
            : base(message)
        {
        }
    }

    public sealed class WooBilling
    {
        public string Email { get; set; }
    }

    /// <summary>A subscription as the subscription service describes it. The stand-in never finds one.</summary>
    public sealed class WooSubscription
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Status { get; set; }
        public DateTime? ScheduleStart { get; set; }
        public DateTime? ScheduleNextPayment { get; set; }
        public int? BillingInterval { get; set; }
        public string BillingPeriod { get; set; }
        public string NextPaymentDate { get; set; }
        public WooBilling Billing { get; set; }
    }

    public sealed class SubscriptionLookupResult
    {
        /// <summary>The paid subscription found, or null when there is none.</summary>
        public WooSubscription Subscription { get; set; }
    }

    public class WooCommerceSubscriptionManager
    {
        public WooCommerceSubscriptionManager(string siteUrl, string consumerKey, string consumerSecret)
        {
        }

        /// <summary>Looks up the subscription of an order: there is never a paid subscription.</summary>
        public Task<SubscriptionLookupResult> GetSubscriptionByParentOrderAndEmailAsync(int parentOrderId, string email, string productName)
        {
            return Task.FromResult(new SubscriptionLookupResult { Subscription = null });
        }
    }

    public enum RegistrationStatus
    {
        Registered,
        PlatformLimitReached,
        DatabaseError
    }

    public sealed class RegistrationResult
    {
        public bool Success { get; set; }
        public bool NeedsManagement { get; set; }
        public string Message { get; set; }
        public RegistrationStatus Status { get; set; }
        public Guid? ProductRegistrationGuid { get; set; }
    }

    public static class ProductRegistrationTracker
    {
        /// <summary>Registers this machine for the subscription: the registration database is never reachable.</summary>
        public static Task<RegistrationResult> CheckAndRegister(WooSubscription subscription, string productName)
        {
            return Task.FromResult(new RegistrationResult
            {
                Success = false,
                NeedsManagement = false,
                Message = "The registration database is not available.",
                Status = RegistrationStatus.DatabaseError,
                ProductRegistrationGuid = null
            });
        }
    }
}
