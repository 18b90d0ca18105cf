/*
 * Tests for the directory listing, file download and image calls of cWebRequest, each run against
 * a local cTestServer whose handler decides the reply from the request path. Each test builds its
 * own server and cWebRequest, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace EposWebComms.Tests
{
    public class cFilesTests
    {
        [Fact]
        public void GetFilesParsesTheListingWithItsTimes()
        {
            // The parent link and the <dir> row must not appear in the result, so three files are
            // expected, kept in listing order. The rows also cover 12:15 PM, which must stay
            // 12:15, and 12:40 AM, which must become 00:40.
            string szListing = "<html><body><pre><A HREF=\"/\">[To Parent Directory]</A><br><br>\r\n"
                + " 3/14/2024  2:05 PM        12345 <A HREF=\"/files/menu.xml\">menu.xml</A><br>"
                + " 3/14/2024  9:00 AM        &lt;dir&gt; <A HREF=\"/files/old/\">old</A><br>"
                + " 6/2/2025 12:15 PM          55 <A HREF=\"/files/noon.txt\">noon.txt</A><br>"
                + " 6/2/2025 12:40 AM           7 <A HREF=\"/files/night.txt\">night.txt</A><br></pre></body></html>";

            // Every request gets the same listing, whatever its path.
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", szListing, "Content-Type: text/html"))) {
                cWebRequest.cGetFilesResult objRet = new cWebRequest(string.Empty, "1.0").GetFiles(objServer.Url + "files/");

                Assert.False(objRet.m_bError);
                // Four dated rows give three entries, because the directory row is skipped.
                Assert.Equal(3, objRet.m_arrFiles.Length);
                Assert.Equal("menu.xml", objRet.m_arrFiles[0].m_szFileName);
                Assert.Equal(12345, objRet.m_arrFiles[0].m_lSize);
                Assert.Equal(new DateTime(2024, 3, 14, 14, 5, 0), objRet.m_arrFiles[0].m_dtDateTime);
                Assert.Equal("noon.txt", objRet.m_arrFiles[1].m_szFileName);
                Assert.Equal(55, objRet.m_arrFiles[1].m_lSize);
                Assert.Equal(new DateTime(2025, 6, 2, 12, 15, 0), objRet.m_arrFiles[1].m_dtDateTime);
                Assert.Equal(new DateTime(2025, 6, 2, 0, 40, 0), objRet.m_arrFiles[2].m_dtDateTime);
            }
        }

        [Fact]
        public void GetFilesFromADeadServerGivesAnError()
        {
            // The port from DeadUrl had no listener when it was returned, so the connection fails
            // before any HTTP exchange.
            cWebRequest.cGetFilesResult objRet = new cWebRequest(string.Empty, "1.0").GetFiles(cRequestTests.DeadUrl());

            Assert.True(objRet.m_bError);
            Assert.NotEmpty(objRet.m_szError);
        }

        [Fact]
        public void GetFileSavesTheFileWithProgress()
        {
            byte[] arrFile = new byte[20000];
            // The fixed seed gives the same 20000 bytes on every run.
            new Random(1).NextBytes(arrFile);

            int iTries = 0;

            // The first request for /files/menu.bin is answered 404 and only later ones get the
            // file. A result of eNoError with matching bytes therefore shows that GetFile asked
            // the server more than once.
            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/files/menu.bin" && iTries++ > 0
                    ? cTestServer.Answer("200 OK", arrFile) : cTestServer.Answer("404 Not Found", "<body>no file</body>"))) {
                // The returned path is used as the folder that the downloaded file is saved in.
                string szDir = cFailedQueueTests.NewAppPath();
                List<int> arrProgress = new List<int>();
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                objWeb.OnProgress += iPos => arrProgress.Add(iPos);

                cWebRequest.cWebRequestResult objRet = objWeb.GetFile(objServer.Url + "files", "menu.bin", szDir, null, null);

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                // The saved file is named by joining the folder and the file name with a
                // backslash.
                Assert.Equal(arrFile, File.ReadAllBytes(szDir + "\\menu.bin"));
                // Only the last progress report is checked, and it must be 100.
                Assert.Equal(100, arrProgress[arrProgress.Count - 1]);

                // Every request for this name gets 404, so there is no success to reach. The file
                // must not be left behind.
                objRet = objWeb.GetFile(objServer.Url + "files", "nothere.bin", szDir, null, null);

                Assert.Equal(cWebRequest.cWebRequestResult.eNumErrorCodes.eError, objRet.m_eErrorCode);
                Assert.False(File.Exists(szDir + "\\nothere.bin"));
            }
        }

        [Fact]
        public void GetImageMakesABitmap()
        {
            MemoryStream objPng = new MemoryStream();
            // Encodes a 3x2 PNG in memory, so the test needs no image file.
            new Bitmap(3, 2).Save(objPng, ImageFormat.Png);

            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/logo.png"
                    ? cTestServer.Answer("200 OK", objPng.ToArray(), "Content-Type: image/png") : cTestServer.Answer("404 Not Found", "<body>no image</body>"))) {
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");

                cWebRequest.cGetImageResult objRet = objWeb.GetImage(objServer.Url + "logo.png");
                Assert.False(objRet.m_bError);
                Assert.Equal(new Size(3, 2), objRet.m_objImage.Size);

                objRet = objWeb.GetImage(objServer.Url + "none.png");
                Assert.True(objRet.m_bError);
                // The error text is the content of the 404 page's body element.
                Assert.Equal("no image", objRet.m_szError);
            }
        }
    }
}
