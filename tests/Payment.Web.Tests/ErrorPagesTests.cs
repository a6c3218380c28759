using System;
using System.Net;
using Xunit;

namespace Payment.Web.Tests
{
    /// <summary>Jobs 5, 19, 20 and 21: the error pages, client error logging and the log flush.</summary>
    public class ErrorPagesTests
    {
        private readonly SiteClient _site = new SiteClient();

        [Fact]
        public void NotFoundAnswers404WithTheErrorPage_AndAnUnknownPathIsSentThere()
        {
            Assert.Equal(HttpStatusCode.NotFound, _site.Get("/error/notfound"));
            Assert.Contains("<title>Page Not Found</title>", _site.Body);
            Assert.Contains("Page not found.", _site.Body);

            Assert.Equal(HttpStatusCode.Found, _site.Get("/no/such/page"));
            Assert.StartsWith("/error/notfound", _site.Location);
        }

        [Fact]
        public void UnauthorizedAnswers403WithTheErrorPage()
        {
            Assert.Equal(HttpStatusCode.Forbidden, _site.Get("/error/unauthorized"));
            Assert.Contains("<title>Unauthorized</title>", _site.Body);
        }

        [Fact]
        public void ErrorRendersTheErrorView()
        {
            Assert.Equal(HttpStatusCode.OK, _site.Get("/Error"));
            Assert.Contains("Unknown error", _site.Body);
            Assert.Equal(HttpStatusCode.OK, _site.Get("/Error/Error"));
            Assert.Contains("Unknown error", _site.Body);
        }

        [Fact]
        public void LogErrorWithoutAUserInSessionLogsNothing()
        {
            string marker = "NoUserMarker" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, _site.Post("/error/logerror", ("Message", marker)));
            Assert.Equal("", _site.Body);
            _site.Get("/purchase/flush");
            Assert.DoesNotContain(marker, SiteClient.ReadLog());
        }

        [Fact]
        public void LogErrorWithAUserInSessionLogsTheMessageWithItsCharactersFiltered()
        {
            Checkout.GuestPaymentPage(_site);
            string marker = "UserMarker" + Guid.NewGuid().ToString("N");

            Assert.Equal(HttpStatusCode.OK, _site.Post("/error/logerror", ("Message", marker + " \"undefined\" (line 12); {x}")));
            Assert.Contains("[" + Guid.Empty + "] Client Side Error: " + marker + " undefined line 12 x.", SiteClient.ReadLog());
        }

        [Fact]
        public void CspReportIsLoggedAndAnswered204_EvenWhenItIsNotJson()
        {
            string marker = "http://127.0.0.1:8080/payment/cspmarker" + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.NoContent, _site.PostRaw("/error/logCSPViolationError", "{\"csp-report\":{\"document-uri\":\"" + marker + "\",\"referrer\":\"\",\"blocked-uri\":\"inline\"}}", "application/csp-report"));
            Assert.Contains("Page: " + marker, SiteClient.ReadLog());

            Assert.Equal(HttpStatusCode.NoContent, _site.PostRaw("/error/logCSPViolationError", "not json", "application/csp-report"));
            Assert.Contains("Content Security Policy Logging Error", SiteClient.ReadLog());
        }

        [Fact]
        public void FlushWritesTheBufferedEntriesToTheLogFile()
        {
            // A cancel with an unknown token is logged at Info level, which the buffer holds.
            string token = "flushmarker" + Guid.NewGuid().ToString("N");
            _site.Get("/purchase/cancel/" + token);
            Assert.DoesNotContain(token, SiteClient.ReadLog());

            Assert.Equal(HttpStatusCode.OK, _site.Get("/purchase/flush"));
            Assert.Contains(token, SiteClient.ReadLog());
        }
    }
}
