using System;
using System.Net;
using Xunit;

namespace EposWebComms.Tests
{
    public class cRequestTests
    {
        [Fact]
        public void GetSendsTheHeadersAndReturnsTheBody()
        {
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", "hello till", "Content-Type: text/plain; charset=utf-8"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.2.3");
                objWeb.CompanyCode = "ACME";
                objWeb.Location = "Shop1";
                objWeb.Terminal = 4;
                cWebRequest.cHeaderInfo objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Api-Key", "k1");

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
                Assert.Equal("PosLink 1.2.3", objSeen.m_objHeaders["User-Agent"]);
                Assert.Equal("ACME:Shop1:4", objSeen.m_objHeaders["X-Pos-Details"]);
            }
        }

        [Theory]
        [InlineData("301 Moved Permanently")]
        [InlineData("302 Found")]
        public void GetFollowsALocationAfterTheContentType(string szStatus)
        {
            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/after"
                    ? cTestServer.Answer("200 OK", "moved here", "Content-Type: text/plain")
                    : cTestServer.Answer(szStatus, "go on", "Content-Type: text/plain", "Location: http://" + r.m_objHeaders["Host"] + "/after"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                objWeb.DisableRedirect = true;

                cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(objServer.Url + "before", null, string.Empty, string.Empty);

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.Equal(HttpStatusCode.OK, objRet.m_iStatusCode);
                Assert.Equal("moved here", objRet.m_szData);
                Assert.Equal("/after", objServer.m_arrRequests[1].m_szPath);
            }
        }
    }
}
