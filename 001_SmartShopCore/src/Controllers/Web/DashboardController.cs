/*
 * Builds one dashboard summary for an HTTP GET and returns it as a single response object. Sales
 * count as validated only when a sync log row of entity Document carries the sale's contract
 * reference number. The action loads those sales once and computes totals and week-over-week
 * comparisons in memory. It also runs grouped SQL for daily and monthly series and counts recent
 * sync log rows per entity. Every figure is written onto one dynamic object, which becomes the
 * response body.
 */
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.EF;
using System;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace SmartShop.Core.Controllers.Web {
    public class DashboardController : ApiController {

        [HttpGet]
        [Route("v2/Dashboard")]
        [ResponseType(typeof(string))]
        public HttpResponseMessage V2Get() {
            // Each property assigned below becomes a member of the returned object, so renaming
            // one changes the response shape.
            dynamic result = new ExpandoObject();
            #region Sales validated
            // A correlated subquery that refers to the outer alias c, so every query that embeds
            // it must alias SaleTransaction as c. Rows with a blank EntityID never match.
            const string documentSyncLog = "EXISTS (SELECT 1 FROM UX_SD_SyncLogs l WHERE l.Entity = 'Document' AND l.EntityID <> '' AND l.EntityID = c.ContractReferenceNumber)";
            // Loads every validated sale without a date limit. All the in-memory totals and
            // comparisons below read this one result.
            var validatedSales = (eCommerce.SmartApp.DTO).Query<SaleTransaction>(@"SELECT * FROM SaleTransaction c WHERE " + documentSyncLog);
            // Counts the log rows of the given entity written in the last seven days, skipping rows
            // whose EntityID is blank.
            const string countByEntity = @"SELECT COUNT(*) FROM UX_SD_SyncLogs WHERE Entity = @Entity AND EntityID <> '' AND DtAlt > @Since";
            // One cutoff is computed here and shared, so the four counts use the same seven-day
            // boundary.
            var since = DateTime.Now.AddDays(-7);
            result.ItemsSyncedLast7Days = (eCommerce.SmartApp.DTO).ExecuteScalar<int>(countByEntity, new { Entity = "Item", Since = since });
            result.FamiliesSyncedLast7Days = (eCommerce.SmartApp.DTO).ExecuteScalar<int>(countByEntity, new { Entity = "Family", Since = since });
            result.ExtraDataSyncedLast7Days = (eCommerce.SmartApp.DTO).ExecuteScalar<int>(countByEntity, new { Entity = "ExtraData", Since = since });
            result.DocumentsLast7Days = (eCommerce.SmartApp.DTO).ExecuteScalar<int>(countByEntity, new { Entity = "Document", Since = since });
            // An empty result gives a count of zero, and the sums below also give zero.
            result.SalesTotalNumber = validatedSales.Count();
            result.SalesTotalSumLast7Days = validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-7)).Sum(x => x.TotalNetAmount);
            result.SalesTotalSumLast14Days = validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-14)).Sum(x => x.TotalNetAmount);
            result.SalesTotalSumLast30Days = validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-30)).Sum(x => x.TotalNetAmount);
            result.SalesTotalSum = validatedSales.Sum(x => x.TotalNetAmount);
            // True only when the last seven days have strictly more sales than the seven days
            // before. Both bounds are exclusive, so a sale stamped exactly at a boundary falls in
            // neither bucket.
            result.SalesTotalBetterThanLastWeek = (validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-7)).Count() > validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-14) && x.CreateDate < DateTime.Now.AddDays(-7)).Count());
            // Same week-over-week test, comparing the summed LineItemsCount instead of the number
            // of sales.
            result.SalesDetailsBetterThanLastWeek = (validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-7)).Sum(x => x.LineItemsCount) > validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-14) && x.CreateDate < DateTime.Now.AddDays(-7)).Sum(x => x.LineItemsCount));
            result.SalesSumBetterThanLastWeek = (validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-7)).Sum(x => x.TotalNetAmount) > validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-14) && x.CreateDate < DateTime.Now.AddDays(-7)).Sum(x => x.TotalNetAmount));

            var threshold = DateTime.Now.AddMonths(-1);
            // Groups by month and day without the year, which keeps the days apart only because
            // the window spans one month. Run on 15 March, rows start just after the same time on
            // 15 February, giving keys such as (2,20) and (3,1).
            result.lastmonthSalesByDay = (eCommerce.SmartApp.DTO).Query<dynamic>(@"SELECT MONTH(c.CreateDate) AS [Month], DAY(c.CreateDate) AS [Day], SUM(c.TotalNetAmount) AS [Value]
                                                       FROM SaleTransaction c WHERE c.CreateDate > @Since AND " + documentSyncLog + @"
                                                       GROUP BY MONTH(c.CreateDate), DAY(c.CreateDate)", new { Since = threshold })
                                                 .Select(g => new {
                                                     date = new {
                                                         month = Convert.ToInt32(g.Month),
                                                         day = Convert.ToInt32(g.Day)
                                                     },
                                                     value = Convert.ToDouble(g.Value)
                                                 }).ToList();

            var threshold12 = DateTime.Now.AddMonths(-12);
            // Sums net amounts per calendar year and month over the last twelve months. The first
            // month is partial when the cutoff falls mid-month.
            result.last12monthsSalesByMonth = (eCommerce.SmartApp.DTO).Query<dynamic>(@"SELECT YEAR(c.CreateDate) AS [Year], MONTH(c.CreateDate) AS [Month], SUM(c.TotalNetAmount) AS [Value]
                                                       FROM SaleTransaction c WHERE c.CreateDate > @Since AND " + documentSyncLog + @"
                                                       GROUP BY YEAR(c.CreateDate), MONTH(c.CreateDate)", new { Since = threshold12 })
                                                 .Select(g => new {
                                                     date = new {
                                                         year = Convert.ToInt32(g.Year),
                                                         month = Convert.ToInt32(g.Month)
                                                     },
                                                     value = Convert.ToDouble(g.Value)
                                                 }).ToList();

            var threshold_24_12 = DateTime.Now.AddMonths(-24);
            // Covers the twelve months before the previous window: from 24 months back (inclusive)
            // up to 12 months back (exclusive). The two series therefore meet without overlap.
            result.lastYear12monthsSalesByMonth = (eCommerce.SmartApp.DTO).Query<dynamic>(@"SELECT YEAR(c.CreateDate) AS [Year], MONTH(c.CreateDate) AS [Month], SUM(c.TotalNetAmount) AS [Value]
                                                       FROM SaleTransaction c WHERE c.CreateDate >= @From AND c.CreateDate < @To AND " + documentSyncLog + @"
                                                       GROUP BY YEAR(c.CreateDate), MONTH(c.CreateDate)", new { From = threshold_24_12, To = threshold12 })
                                                 .Select(g => new {
                                                     date = new {
                                                         year = Convert.ToInt32(g.Year),
                                                         month = Convert.ToInt32(g.Month)
                                                     },
                                                     value = Convert.ToDouble(g.Value)
                                                 }).ToList();
            #endregion

            #region Documents statistics
            // Computes the same comparison as SalesSumBetterThanLastWeek: last seven days' net
            // total against the prior seven days.
            result.Documents = (validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-7)).Sum(x => x.TotalNetAmount) > validatedSales.Where(x => x.CreateDate > DateTime.Now.AddDays(-14) && x.CreateDate < DateTime.Now.AddDays(-7)).Sum(x => x.TotalNetAmount));
            #endregion

            // The cast to object is needed because CreateResponse is an extension method, and a
            // dynamic argument would make the call bind at run time, where extension methods are
            // not found.
            return Request.CreateResponse(HttpStatusCode.OK, (object)result);
        }
    }
}
