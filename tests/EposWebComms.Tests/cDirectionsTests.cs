/*
 * Tests cWebRequest.GetDirections from end to end. A local cTestServer is set as the default web
 * proxy, so the request for the directions URL reaches it and gets a canned XML reply. The test
 * then checks the parsed step and the route totals. After that, the proxy points at a dead address
 * to check the error result. The process-wide default proxy is saved first and always restored in
 * the finally block, because it is shared state that other tests also use.
 */
using System;
using System.Net;
using Xunit;

namespace EposWebComms.Tests
{
    public class cDirectionsTests
    {
        /// <summary>
        /// The step's 1609 metres are expected as 1.0 mile and its 120 seconds as 2 minutes, and
        /// the leg's 8047 metres and 300 seconds give the 5.0 totals. The instructions are escaped
        /// HTML, so the test expects the tags stripped and the div's text split off as a second
        /// line.
        /// </summary>
        private const string DIRECTIONS = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><DirectionsResponse><status>OK</status><route><leg>"
            + "<step><travel_mode>DRIVING</travel_mode><duration><value>120</value><text>2 mins</text></duration>"
            + "<html_instructions>Head &lt;b&gt;north&lt;/b&gt; on &lt;b&gt;High St&lt;/b&gt;&lt;div style=\"font-size:0.9em\"&gt;Toll road&lt;/div&gt;</html_instructions>"
            + "<distance><value>1609</value><text>1.0 mi</text></distance><maneuver>turn-left</maneuver></step>"
            + "<duration><value>300</value></duration><distance><value>8047</value></distance></leg></route></DirectionsResponse>";

        [Fact]
        public void GetDirectionsReadsTheStepsThroughTheProxy()
        {
            IWebProxy objOldProxy = WebRequest.DefaultWebProxy;

            try {
                using (cTestServer objProxy = new cTestServer(r => cTestServer.Answer("200 OK", DIRECTIONS, "Content-Type: application/xml; charset=UTF-8"))) {
                    // Only the proxy makes a request to an outside host land on this local server,
                    // which is why the path it records is the full absolute URL checked below.
                    WebRequest.DefaultWebProxy = new WebProxy(objProxy.Url);

                    cWebRequest.cGetDirectionsResult objRet = new cWebRequest(string.Empty, "1.0").GetDirections("Leeds", "York");

                    Assert.StartsWith("http://maps.googleapis.com/maps/api/directions/xml?origin=Leeds&destination=York", objProxy.m_arrRequests[0].m_szPath);
                    Assert.Equal(cWebRequest.cGetDirectionsResult.eNumErrorCodes.eNoError, objRet.m_eErrorCode);
                    Assert.Equal("OK", objRet.Status);
                    cWebRequest.cGetDirectionsResult.cDirectionResult objStep = Assert.Single(objRet.m_arrDirections);
                    Assert.Equal(1.0, objStep.Miles);
                    Assert.Equal(2.0, objStep.Mins);
                    Assert.Equal("DRIVING", objStep.m_szTravelMode);
                    Assert.Equal("turn-left", objStep.m_szManeuver);
                    Assert.Equal(new[] { "Head north on High St", "Toll road" }, objStep.m_szInstructions);
                    Assert.Equal(5.0, objRet.TotalMiles);
                    Assert.Equal(5.0, objRet.TotalMins);
                }

                WebRequest.DefaultWebProxy = new WebProxy(cRequestTests.DeadUrl());
                cWebRequest.cGetDirectionsResult objDead = new cWebRequest(string.Empty, "1.0").GetDirections("Leeds", "York");

                Assert.Equal(cWebRequest.cGetDirectionsResult.eNumErrorCodes.eError, objDead.m_eErrorCode);
                Assert.NotEmpty(objDead.ErrorMessage);

            } finally {
                WebRequest.DefaultWebProxy = objOldProxy;
            }
        }
    }
}
