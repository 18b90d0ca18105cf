/*
 * Tests that cWebRequest can queue named requests, run them with DoThreadWork or start one at
 * once, return each result by name, and clear them all. The server echoes method, path and body
 * into each reply.
 */
using System;
using System.Threading;
using Xunit;

namespace EposWebComms.Tests
{
    public class cThreadTests
    {
        [Fact]
        public void ThreadRequestsHoldTheirAnswers()
        {
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", r.m_szMethod + r.m_szPath + r.m_szBody))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                // The last argument is the name used to look the result up later.
                objWeb.AddThreadRequest(objServer.Url + "a", null, string.Empty, string.Empty, "get");
                // Passing false leaves the request queued without starting it, which the
                // ThreadStarted check confirms.
                objWeb.AddThreadRequest(objServer.Url + "b", null, "text/plain", string.Empty, "post", "body", false);
                Assert.False(objWeb.GetThreadResult("post").ThreadStarted);

                // When DoThreadWork returns, the queued requests have finished and their results
                // can be read.
                objWeb.DoThreadWork(10, 10, string.Empty, "1.0");

                Assert.Equal("GET/a", objWeb.GetWebRequestThreadResult("get").m_szData);
                Assert.Equal("POST/bbody", objWeb.GetThreadResult("post").m_objResult.m_szData);

                // Passing true starts the thread at once. The test joins it with a 10-second limit
                // before reading the result.
                objWeb.AddThreadRequest(objServer.Url + "c", null, "text/plain", string.Empty, "now", "x", true);
                cWebRequest.cMultiWebRequest objNow = objWeb.GetThreadResult("now");
                Assert.True(objNow.ThreadStarted);
                Assert.True(objNow.m_objThread.Join(10000));
                Assert.Equal("POST/cx", objNow.m_objResult.m_szData);

                // After clearing, a lookup by any earlier name returns null.
                objWeb.ClearThradRequests();
                Assert.Null(objWeb.GetThreadResult("get"));
                Assert.Null(objWeb.GetWebRequestThreadResult("now"));
            }
        }
    }
}
