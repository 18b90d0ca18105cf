/*
 * Checks that a ProgressBar attached to cWebRequest reaches 100 on a 20000-byte reply that has a
 * Content-Length. It also checks that a chunked reply with no length still returns its body.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EposWebComms.Tests
{
    public class cProgressBarTests
    {
        // Makes a Windows Forms control: run under Xvfb (xvfb-run -a).
        [Fact]
        public void GetMovesTheProgressBarTo100()
        {
            // The chunked reply declares chunk size 9 in hex, which covers the 9 bytes of "no
            // length", and then ends with a zero-size chunk.
            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/chunked"
                    ? Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n9\r\nno length\r\n0\r\n\r\n")
                    : cTestServer.Answer("200 OK", new string('x', 20000)))) {
                ProgressBar objBar = new ProgressBar();
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                objWeb.ProgressBar = objBar;

                // The 20000-byte body is sent with a Content-Length, so the bar can be driven to
                // 100.
                Assert.Equal(20000, objWeb.DoGETRequest(objServer.Url, null, string.Empty, string.Empty).m_szData.Length);
                Assert.Equal(100, objBar.Value);
                Assert.Equal("no length", objWeb.DoGETRequest(objServer.Url + "chunked", null, string.Empty, string.Empty).m_szData);
            }
        }
    }
}
