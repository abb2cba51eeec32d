/*
 * Holds one license's display data: holder, name, quantity, validation message and status. The
 * subscription expiry and the license expiry each come as an optional DateTime plus a summary
 * string.
 */
using System;

namespace Continua.Web.Models
{
    public class LicenseModel
    {
        public Guid Id { get; set; }
        public string Licensee { get; set; }
        public string LicenseName { get; set; }
        public int Quantity { get; set; }
        public DateTime? SubscriptionExpiryClientTime { get; set; }
        public string SubscriptionExpirySummary { get; set; }
        public DateTime? ExpiryClientTime { get; set; }
        public string ExpirySummary { get; set; }
        public string ValidationMessage { get; set; }
        public string Status { get; set; }
    }
}
