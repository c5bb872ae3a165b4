/*
 * Reads and writes outbound SMS rows. A message counts as pending when its status is 0, 3 or 5, it
 * has been retried at most five times, and it has no send date. Status and date changes go through
 * the database helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariVan.EF;

namespace QuariVan
{
    public class OutboundMessageRepository : IOutboundMessageRepository
    {

        public OutboundSMS getFirst(string imei)
        {
            return DbHelper.getFirstOutboundSMS(imei);
        }

        public OutboundSMS getPending(int msgId)
        {
            using (CoreContext ctx = new CoreContext())
            {
                // A null RetryNo counts as not yet retried. Returns null when the message is
                // missing or no longer pending.
                return ctx.OutboundSMS
                            .Where(o => o.Msg_ID == msgId &&
                                        (o.Status == 0 || o.Status == 3 || o.Status == 5) &&
                                        (o.RetryNo == null || o.RetryNo.Value <= 5) &&
                                        o.DateSent == null
                            )
                            .FirstOrDefault();
            }
        }

        public void add(OutboundSMS sms)
        {
            using (CoreContext ctx = new CoreContext())
            {
                ctx.Add(sms);

                ctx.SaveChanges();
            }
        }

        public List<OutboundSMS> getPendingMessagesAfter(DateTime dt, int page, int perPage)
        {
            List<OutboundSMS> list = new List<OutboundSMS>();

            using (CoreContext ctx = new CoreContext())
            {
                // Highest priority first, then oldest first. Page is 1-based, so page 3 with 20
                // per page skips 40 rows and returns up to 20. Only rows created strictly after dt
                // are included.
                list = ctx.OutboundSMS
                            .Where(o => (o.Status == 0 || o.Status == 3 || o.Status == 5) &&
                                        (o.RetryNo == null || o.RetryNo.Value <= 5) &&
                                        o.DateSent == null &&
                                        o.DateCreated > dt
                            )
                            .OrderByDescending(o => o.Priority)
                            .ThenBy(o => o.DateCreated)
                            .Skip((page - 1) * perPage)
                            .Take(perPage)
                            .ToList();
            }

            return list;
        }

        public void update(int msgId, int status, DateTime dt)
        {
            DbHelper.updateOutboundSMS(msgId, status, dt);
        }
    }
}
