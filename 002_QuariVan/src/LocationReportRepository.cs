/*
 * Writes location reports and related records, each call in its own database context. Before a
 * report is saved, its generation time is truncated to one-second steps and copied to every
 * attached sub-report. A save that fails on an invalid byte sequence is cleaned and retried once.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuariVan.EF;

namespace QuariVan
{
    public class LocationReportRepository : ILocationReportRepository
    {
        private NLog.ILogger _logger;

        public LocationReportRepository(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.getLogger(this);
        }

        public void save(LocationReport lr)
        {
            save(lr, true);
        }

        private void save(LocationReport lr, bool retryOnUpdateException)
        {
            if (lr.Generated_Utc != null)
            {
                // The truncated value is then copied to each non-null sub-report so all rows carry
                // the same time; a null time is copied as null.
                lr.Generated_Utc = lr.Generated_Utc.Value.Truncate(TimeSpan.FromSeconds(1));
            }

            if (lr.MainReportCore != null)
            {
                lr.MainReportCore.Generated_Utc = lr.Generated_Utc;
            }

            if (lr.TripReportCore != null)
            {
                lr.TripReportCore.Generated_Utc = lr.Generated_Utc;
            }

            if (lr.InfoReportCore != null)
            {
                lr.InfoReportCore.Generated_Utc = lr.Generated_Utc;
            }

            if (lr.CanbusReportCore != null)
            {
                lr.CanbusReportCore.Generated_Utc = lr.Generated_Utc;
            }

            if (lr.M2M_ReportCompactCore != null)
            {

                lr.M2M_ReportCompactCore.Generated_Utc = lr.Generated_Utc;
            }

            if (lr.ExtendedReportCore != null)
            {
                lr.ExtendedReportCore.Generated_Utc = lr.Generated_Utc;
            }

            try
            {
                using (CoreContext ctx = new CoreContext())
                {
                    ctx.Add(lr);

                    ctx.SaveChanges();
                }
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException e)
            {
                _logger.Error("DbUpdateException: " + e.Message);

                var inner = e.InnerException;

                if (inner != null)
                {
                    _logger.Error("DbUpdateException Inner Exception: " + inner.Message);

                    // Only the first attempt may retry: the helper clears the offending content
                    // and the recursive call passes false, so a second failure is logged and
                    // rethrown.
                    if (inner.Message.Contains("invalid byte sequence") & retryOnUpdateException)
                    {
                        Helper.ClearLrInvalidByteSequence(lr);

                        if (retryOnUpdateException)
                        {
                            save(lr, false);
                            return;
                        }
                    }
                }

                // Any other DbUpdateException, or one without an inner exception, is rethrown
                // after logging; exceptions of other types are not caught.
                throw;
            }
        }

        /// <summary>
        /// Saved as is, without the timestamp handling or retry used for location reports.
        /// </summary>
        public void saveExtendedReport(ExtendedReport er)
        {
            using (CoreContext ctx = new CoreContext())
            {
                ctx.Add(er);

                ctx.SaveChanges();
            }
        }

        public void softDelete(long id)
        {
            DbHelper.softDeleteLocationReport(id);
        }

        /// <summary>
        /// Returns null when no report has the id.
        /// </summary>
        public LocationReport get(long id)
        {
            using (CoreContext ctx = new CoreContext())
            {
                return ctx.LocationReports
                            .Where(l => l.ID == id)
                            .FirstOrDefault();
            }
        }
    }
}
