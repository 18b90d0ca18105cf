using System;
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
            using (cTestServer objServer = new cTestServer(r => cTestServer.Answer("200 OK", new string('x', 20000)))) {
                ProgressBar objBar = new ProgressBar();
                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                objWeb.ProgressBar = objBar;

                Assert.Equal(20000, objWeb.DoGETRequest(objServer.Url, null, string.Empty, string.Empty).m_szData.Length);
                Assert.Equal(100, objBar.Value);
            }
        }
    }
}
