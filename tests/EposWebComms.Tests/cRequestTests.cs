/*
 * Tests of the cWebRequest verbs against cTestServer: the headers sent, redirects, error text
 * taken from error pages, dropped connections, timeouts and abort. The server records every
 * request in arrival order. Each test reads those records by index, so calls within a test must
 * stay in sequence.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Some tests change process-wide state (ServicePointManager, WebRequest.DefaultWebProxy).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EposWebComms.Tests
{
    public class cRequestTests
    {
        [Fact]
        public void GetSendsTheHeadersAndReturnsTheBody()
        {
            // Every path gets the same text/plain reply, so only the recorded request shows what
            // was sent.
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", "hello till", "Content-Type: text/plain; charset=utf-8"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.2.3");
                objWeb.CompanyCode = "ACME";
                objWeb.Location = "Shop1";
                objWeb.Terminal = 4;
                cWebRequest.cHeaderInfo objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Api-Key", "k1");

                // The third argument is sent as Content-Type and the fourth as Accept.
                cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(objServer.Url + "menu", objHeaders, "application/json", "text/plain");

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.OK, objRet.m_iStatusCode);
                Assert.Equal("hello till", objRet.m_szData);
                cTestServer.cRequest objSeen = objServer.m_arrRequests[0];
                Assert.Equal("GET", objSeen.m_szMethod);
                Assert.Equal("/menu", objSeen.m_szPath);
                Assert.Equal("k1", objSeen.m_objHeaders["X-Api-Key"]);
                Assert.Equal("text/plain", objSeen.m_objHeaders["Accept"]);
                Assert.Equal("application/json", objSeen.m_objHeaders["Content-Type"]);
                // User-Agent is "PosLink " followed by the version string given to the
                // constructor.
                Assert.Equal("PosLink 1.2.3", objSeen.m_objHeaders["User-Agent"]);
                // X-Pos-Details joins CompanyCode, Location and Terminal with colons, for example
                // ACME, Shop1 and 4 give "ACME:Shop1:4".
                Assert.Equal("ACME:Shop1:4", objSeen.m_objHeaders["X-Pos-Details"]);
            }
        }

        [Theory]
        [InlineData("301 Moved Permanently")]
        [InlineData("302 Found")]
        public void GetFollowsALocationAfterTheContentType(string szStatus)
        {
            // Every path except /after gets a 301 or 302 whose Location header comes after
            // Content-Type. The Location is built from the Host header the client sent, so it
            // points back at this server.
            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/after"
                    ? cTestServer.Answer("200 OK", "moved here", "Content-Type: text/plain")
                    : cTestServer.Answer(szStatus, "go on", "Content-Type: text/plain", "Location: http://" + r.m_objHeaders["Host"] + "/after"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                // Even with DisableRedirect set, the test expects the body from /after, and a
                // second recorded request shows that cWebRequest went there.
                objWeb.DisableRedirect = true;

                cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(objServer.Url + "before", null, string.Empty, string.Empty);

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.OK, objRet.m_iStatusCode);
                Assert.Equal("moved here", objRet.m_szData);
                Assert.Equal("/after", objServer.m_arrRequests[1].m_szPath);
            }
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port. Stopping the listener at once means
        /// nothing is listening on that port when the URL is returned.
        /// </summary>
        public static string DeadUrl()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return "http://127.0.0.1:" + iPort + "/";
        }

        [Fact]
        public void EachVerbSendsItsMethodBodyAndContentType()
        {
            // The reply echoes the method and body, so each result shows what that verb sent.
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", r.m_szMethod + " " + r.m_szBody, "Content-Type: text/plain"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                cWebRequest.cWebRequestResult[] arrRet = {
                    objWeb.DoPostRequest(objServer.Url + "sale", null, "{\"a\":1}", "application/json", "application/json"),
                    objWeb.DoPUTRequest(objServer.Url + "sale", null, "put body", "text/plain", string.Empty),
                    objWeb.DoPATCHRequest(objServer.Url + "sale", null, "patch body", "text/plain", string.Empty),
                    objWeb.DoDELETERequest(objServer.Url + "sale/7", null, "text/plain", string.Empty)
                };

                // The array initializer runs the calls in order, so the results and the recorded
                // requests line up with POST, PUT, PATCH and DELETE. DELETE sends no body, so its
                // echo ends with a space.
                Assert.Equal(new[] { "POST {\"a\":1}", "PUT put body", "PATCH patch body", "DELETE " }, Array.ConvertAll(arrRet, r => r.m_szData));
                Assert.All(arrRet, r => Assert.Equal(HttpStatusCode.OK, r.m_iStatusCode));
                Assert.Equal("application/json", objServer.m_arrRequests[0].m_objHeaders["Content-Type"]);
                Assert.Equal("text/plain", objServer.m_arrRequests[2].m_objHeaders["Content-Type"]);
                Assert.Equal("/sale/7", objServer.m_arrRequests[3].m_szPath);
            }
        }

        [Fact]
        public void ErrorAnswersAndDeadPortsGiveEError()
        {
            // /gone gets 404 and every other path gets 500. Both pages have a title, so the check
            // shows that the error text comes from the body only.
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer(r.m_szPath == "/gone" ? "404 Not Found" : "500 Internal Server Error",
                    "<html><head><title>x</title></head><body>Till " + r.m_szPath + " failed</body></html>", "Content-Type: text/html"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");

                cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(objServer.Url + "gone", null, string.Empty, string.Empty);
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.NotFound, objRet.m_iStatusCode);
                Assert.Equal("Till /gone failed", objRet.m_szError);

                // A failed POST fills m_szError in the same way as a failed GET.
                objRet = objWeb.DoPostRequest(objServer.Url + "crash", null, "x", "text/plain", string.Empty);
                Assert.Equal(HttpStatusCode.InternalServerError, objRet.m_iStatusCode);
                Assert.Equal("Till /crash failed", objRet.m_szError);
            }

            // Once that server is disposed, a separate dead port checks that failing to connect
            // also gives eError and a message.
            cWebRequest.cWebRequestResult objDead = new cWebRequest(string.Empty, "1.0").DoPUTRequest(DeadUrl(), null, "x", "text/plain", string.Empty);
            Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objDead.m_eErrorCode);
            Assert.NotEmpty(objDead.m_szError);
        }

        [Theory]
        [InlineData("<html><p xmlns=\"\">Till failed</p></html>", "Till failed")]
        [InlineData("<html><body>Till failed", "<html><body>Till failed")]
        [InlineData("<html><p xmlns=\"\">Till failed", "<html><p xmlns=\"\">Till failed")]
        public void ErrorPagesGiveTheirMessageOrTheWholePage(string szPage, string szError)
        {
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("500 Internal Server Error", szPage, "Content-Type: text/html"))) {
                Assert.Equal(szError, new cWebRequest(string.Empty, "1.0").DoGETRequest(objServer.Url, null, string.Empty, string.Empty).m_szError);
            }
        }

        [Fact]
        public void AConnectionDroppedInTheBodyGivesEError()
        {
            // The chunk header announces 0x100 bytes, which is 256, but only 10 arrive before the
            // server closes the connection.
            using (cTestServer objServer = new cTestServer(r => Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n100\r\npart of it"))) {
                cWebRequest.cWebRequestResult objRet = new cWebRequest(string.Empty, "1.0").DoGETRequest(objServer.Url, null, string.Empty, string.Empty);
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.NotEmpty(objRet.m_szError);
            }
        }

        [Fact]
        public void SlowAnswersTimeOutAndAbortEndsARequest()
        {
            // The handler waits 4 seconds before answering, which is longer than either request
            // below should wait.
            using (cTestServer objServer = new cTestServer(r => { Thread.Sleep(4000); return cTestServer.Answer("200 OK", "late"); })) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                objWeb.MinTimeout = 1;
                // With both limits at 1 second, the request fails with m_bTimeOut set long before
                // the 4-second reply.
                objWeb.TimeOutSeconds = 1;

                cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(objServer.Url, null, string.Empty, string.Empty);
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.True(objRet.m_bTimeOut);

                objWeb = new cWebRequest(string.Empty, "1.0");
                // A second thread aborts after 1.5 seconds. A total under 3.5 seconds is shorter
                // than the server's 4-second wait, so the abort is what ended the request.
                new Thread(() => { Thread.Sleep(1500); objWeb.AbortRequests(); }).Start();
                DateTime dtStart = DateTime.Now;
                objRet = objWeb.DoGETRequest(objServer.Url, null, string.Empty, string.Empty);
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.True((DateTime.Now - dtStart).TotalSeconds < 3.5);
            }
        }
    }
}
