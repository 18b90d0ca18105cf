/*
 * Checks that cSoapRequest posts its XML lines as text/xml with a SOAPAction header and parses the
 * reply into an XmlDocument. It also checks that SendSOAPAction sends a form-encoded body whose
 * XML reply can be read with GetXMLValue.
 */
using System;
using Xunit;

namespace EposWebComms.Tests
{
    public class cSoapTests
    {
        [Fact]
        public void SoapRequestsPostXmlAndReadTheAnswer()
        {
            // /bad returns an HTML fault with a CRLF before BODY, /cut returns an unclosed BODY,
            // and every other path returns an envelope containing Total.
            using (cTestServer objServer = new cTestServer(r => r.m_szPath == "/bad"
                    ? cTestServer.Answer("500 Internal Server Error", "<HTML>\r\n<BODY>fault</BODY></HTML>")
                    : r.m_szPath == "/cut" ? cTestServer.Answer("500 Internal Server Error", "<BODY>fault")
                    : cTestServer.Answer("200 OK", "<Envelope><Body><Total>12.50</Total></Body></Envelope>", "Content-Type: text/xml; charset=utf-8"))) {
                cWebRequest.cSoapRequest objSoap = new cWebRequest.cSoapRequest(string.Empty, 10, objServer.Url + "soap", "urn:GetTotal", "1.0");
                // The recorded body shows that the lines are joined with nothing between them.
                objSoap.AddSoapXMLLine("<Envelope><Body>");
                objSoap.AddSoapXMLLine("<GetTotal/></Body></Envelope>");

                cWebRequest.cSoapRequest.cSoapResult objRet = objSoap.DoSoapRequest();

                Assert.False(objRet.m_bError);
                Assert.Equal("12.50", objRet.m_XMLDoc.GetElementsByTagName("Total")[0].InnerText);
                cTestServer.cRequest objSeen = objServer.m_arrRequests[0];
                Assert.Equal("POST", objSeen.m_szMethod);
                Assert.Equal("<Envelope><Body><GetTotal/></Body></Envelope>", objSeen.m_szBody);
                Assert.Equal("text/xml; charset=utf-8", objSeen.m_objHeaders["Content-Type"]);
                Assert.Equal("urn:GetTotal", objSeen.m_objHeaders["SOAPAction"]);

                // The fault text is the content of the BODY element.
                Assert.Equal("fault", new cWebRequest.cSoapRequest(string.Empty, 10, objServer.Url + "bad", "urn:GetTotal", "1.0").DoSoapRequest().m_szError);
                // An unclosed BODY in an error reply still marks the result as an error.
                Assert.True(new cWebRequest.cSoapRequest(string.Empty, 10, objServer.Url + "cut", "urn:GetTotal", "1.0").DoSoapRequest().m_bError);

                cWebRequest objWeb = new cWebRequest(string.Empty, "1.0");
                cWebRequest.cWebRequestResult objAction = objWeb.SendSOAPAction(objServer.Url + "action", "table=4&covers=2");

                Assert.Equal("12.50", objWeb.GetXMLValue(objAction.m_objXML, "Total"));
                // Index 3 is this request, because the soap, bad and cut requests were recorded
                // first.
                Assert.Equal("table=4&covers=2", objServer.m_arrRequests[3].m_szBody);
                Assert.Equal("application/x-www-form-urlencoded", objServer.m_arrRequests[3].m_objHeaders["Content-Type"]);
            }
        }
    }
}
