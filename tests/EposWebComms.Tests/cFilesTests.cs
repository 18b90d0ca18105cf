using System;
using Xunit;

namespace EposWebComms.Tests
{
    public class cFilesTests
    {
        [Fact]
        public void GetFilesParsesTheListingWithItsTimes()
        {
            string szListing = "<html><body><pre><A HREF=\"/\">[To Parent Directory]</A><br><br>\r\n"
                + " 3/14/2024  2:05 PM        12345 <A HREF=\"/files/menu.xml\">menu.xml</A><br>"
                + " 3/14/2024  9:00 AM        &lt;dir&gt; <A HREF=\"/files/old/\">old</A><br>"
                + " 6/2/2025 12:15 PM          55 <A HREF=\"/files/noon.txt\">noon.txt</A><br>"
                + " 6/2/2025 12:40 AM           7 <A HREF=\"/files/night.txt\">night.txt</A><br></pre></body></html>";

            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", szListing, "Content-Type: text/html"))) {
                cWebRequest.cGetFilesResult objRet = new cWebRequest(string.Empty, "1.0").GetFiles(objServer.Url + "files/");

                Assert.False(objRet.m_bError);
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
    }
}
