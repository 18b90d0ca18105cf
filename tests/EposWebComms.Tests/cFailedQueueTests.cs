/*
 * Tests the queue of failed HTTP requests. SaveFailedRequest writes a failed POST to a text file
 * under the app path, and ResendFailedRequest replays that file. On success the file is deleted,
 * and on failure the try count in the file goes up. Once the count is high, the file is moved to a
 * CantSend folder instead. Each test gets a fresh temp folder from NewAppPath, and a captured flag
 * lets one server fail first and then succeed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EposWebComms.Tests
{
    public class cFailedQueueTests
    {
        // The code names the queue's files with Windows paths; under Mono the backslash is part of the name.
        private static string[] QueuedFiles(string szAppPath)
        {
            return Directory.GetFiles(szAppPath, "FailedHttp\\*.txt");
        }

        /// <summary>
        /// The trailing slash matters because the tests build paths by plain concatenation, as in
        /// szAppPath + "FailedHttp\\CantSend".
        /// </summary>
        public static string NewAppPath()
        {
            string szAppPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(szAppPath);
            return szAppPath;
        }

        [Fact]
        public void AFailedPostIsSavedAndResentToALiveServer()
        {
            bool bUp = false;

            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer(bUp ? "200 OK" : "503 Service Unavailable", "done"))) {
                string szAppPath = NewAppPath();
                cWebRequest objWeb = new cWebRequest(szAppPath, "1.0");
                cWebRequest.cHeaderInfo objHeaders = new cWebRequest.cHeaderInfo();
                objHeaders.AddHeader("X-Api-Key", "k1");

                cWebRequest.cWebRequestResult objRet = objWeb.DoPostRequest(objServer.Url + "sale", objHeaders, "{\"total\":5}", "application/json", "text/plain");
                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                objWeb.SaveFailedRequest(objRet, string.Empty, 0);

                string szFile = Assert.Single(QueuedFiles(szAppPath));
                Assert.Equal(new[] { "URL\u0003" + objServer.Url + "sale", "HEADER\u0003X-Api-Key\u0003k1", "TRYS\u00030",
                    "CONTENTTYPE\u0003application/json", "METHOD\u0003POST", "ACCEPT\u0003text/plain", "{\"total\":5}" }, File.ReadAllLines(szFile));

                bUp = true;
                objRet = objWeb.ResendFailedRequest(szFile);

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                Assert.False(File.Exists(szFile));
                // Index 1 is used because the server's first request was the original POST that
                // got the 503 answer.
                cTestServer.cRequest objSeen = objServer.m_arrRequests[1];
                Assert.Equal("POST", objSeen.m_szMethod);
                Assert.Equal("{\"total\":5}", objSeen.m_szBody);
                Assert.Equal("k1", objSeen.m_objHeaders["X-Api-Key"]);
                Assert.Equal("application/json", objSeen.m_objHeaders["Content-Type"]);
            }
        }

        [Fact]
        public void ResendToADeadServerCountsTheTriesThenGivesUp()
        {
            string szAppPath = NewAppPath();
            cWebRequest objWeb = new cWebRequest(szAppPath, "1.0");
            objWeb.SaveFailedRequest(objWeb.DoPostRequest(cRequestTests.DeadUrl(), null, "x", "text/plain", string.Empty), string.Empty, 0);
            string szFile = QueuedFiles(szAppPath)[0];

            Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objWeb.ResendFailedRequest(szFile).m_eErrorCode);
            Assert.Contains("TRYS\u00031", File.ReadAllLines(szFile));

            // With the try count set to 120, the next failing resend moves the file to CantSend
            // instead of writing it back with a higher count.
            File.WriteAllLines(szFile, File.ReadAllLines(szFile).Select(l => l.StartsWith("TRYS") ? "TRYS\u0003120" : l));
            objWeb.ResendFailedRequest(szFile);

            Assert.False(File.Exists(szFile));
            Assert.True(File.Exists(Path.Combine(szAppPath + "FailedHttp\\CantSend", Path.GetFileName(szFile))));
        }
    }
}
