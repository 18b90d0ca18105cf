/*
 * Tests that cHttpsCerts changes the process-wide ServicePointManager settings for TLS versions
 * and certificate validation, and puts them back afterwards.
 */
using System;
using System.Net;
using Xunit;

namespace EposWebComms.Tests
{
    public class cHttpsCertsTests
    {
        [Fact]
        public void HandleTLSAddsTls12AndDontHandleTLSPutsItBack()
        {
            // SecurityProtocol is shared by the whole process, so the old value is saved and
            // restored in finally.
            SecurityProtocolType eOld = ServicePointManager.SecurityProtocol;

            try {
                // Starting from TLS 1.0 alone makes the flags in the result predictable.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                Assert.False(cHttpsCerts.IsTLS12Enabled());

                cHttpsCerts.cTLSResult objRet = cHttpsCerts.HandleTLS();

                Assert.True(objRet.m_bChanged);
                Assert.True(objRet.m_bTLS10);
                Assert.False(objRet.m_bTLS11);
                Assert.True(cHttpsCerts.IsTLS12Enabled());
                // HandleTLS keeps Tls and adds Tls11 and Tls12. m_bTLS10 is true and m_bTLS11
                // false because that was the state before the call.
                Assert.Equal(SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);

                cHttpsCerts.DontHandleTLS();
                // DontHandleTLS restores the exact value that was there before HandleTLS.
                Assert.Equal(SecurityProtocolType.Tls, ServicePointManager.SecurityProtocol);

            } finally {
                ServicePointManager.SecurityProtocol = eOld;
            }
        }

        [Fact]
        public void HandleCertSetsTheCallbackAndDontHandleCertsClearsIt()
        {
            // The callback is cleared first, so the NotNull check can only pass if HandleCert set
            // it.
            ServicePointManager.ServerCertificateValidationCallback = null;

            cHttpsCerts.HandleCert();
            Assert.NotNull(ServicePointManager.ServerCertificateValidationCallback);

            cHttpsCerts.DontHandleCerts();
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }
    }
}
