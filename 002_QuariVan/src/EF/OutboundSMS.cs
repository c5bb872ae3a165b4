using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// A command waiting for, or sent to, a device. Status 0, 3 and 5 are pending; 4 is sent.
    /// </summary>
    [Table("OutboundSMS")]
    public class OutboundSMS
    {
        [Key]
        public int Msg_ID { get; set; }
        public string Sender { get; set; }
        public string Destination { get; set; }
        public string MessageText { get; set; }
        public string Title { get; set; }
        public Nullable<int> Priority { get; set; }
        public Nullable<int> Status { get; set; }
        public Nullable<int> RetryNo { get; set; }
        public Nullable<System.DateTime> DateCreated { get; set; }
        public Nullable<System.DateTime> DateSent { get; set; }
    }
}
