/*
 * Carries an order's ids, contact phone, fulfillment method and time-slot start and end as plain
 * settable properties.
 */
using System;
using System.Web;

namespace CydaVio.Applications.Payment.Web.Models
{
    public class OrderAdapterResponse
    {
        public long georderId { get; set; }
        public string orderRefId { get; set; }
        public string phone { get; set; }
        public string fulfillmentMethod { get; set; }
        public DateTime timeSlotStart { get; set; }
        public DateTime timeSlotEnd { get; set; }
    }
}
