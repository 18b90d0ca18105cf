/*
 * Adjusts process-wide HTTPS settings on ServicePointManager and can undo them. HandleTLS reads
 * the current SecurityProtocol flags and turns them into a 12-character binary string. When the
 * Tls12 bits are clear, it saves the original value and ORs in Tls11 and Tls12; DontHandleTLS
 * writes the saved value back. HandleCert installs a certificate validation callback only when
 * none is set, and DontHandleCerts removes it. All state is static, so every request in the
 * process sees these changes, and each Dont... method acts only after its matching Handle... call
 * has set its flag.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;

namespace EposWebComms
{
    /// <summary>
    /// Static helpers only; the three static fields below are the whole state and are shared by
    /// every caller and thread.
    /// </summary>
    public class cHttpsCerts
    {
        //Detailed Info on Security Protocol
        //Ssl3 48
        //Tls 192
        //Tls11 768
        //Tls12 3072
        //Tls13 12288

        public enum MySecurityProtocolType : int
        {
            /// <summary>
            /// Each value is the matching SecurityProtocolType flag and fills two adjacent bits,
            /// which the two-character slices below rely on. Padded to 12 binary digits, Tls12 3072
            /// is 110000000000, Tls11 768 is 001100000000, Tls 192 is 000011000000 and Ssl3 48 is
            /// 000000110000.
            /// </summary>
            Ssl3 = 48,
            Tls = 192,
            Tls11 = 768,
            Tls12 = 3072,
            Tls13 = 12288
        }

        /// <summary>
        /// Set by HandleCert and cleared by DontHandleCerts, so a second HandleCert does nothing.
        /// </summary>
        private static bool m_bHandlerAdded;
        /// <summary>
        /// Set whenever HandleTLS had to act, even if writing the new flags failed; DontHandleTLS
        /// restores only while it is set.
        /// </summary>
        private static bool m_bTLSHandlerAdded;
        /// <summary>
        /// Protocol flags seen before HandleTLS first changed them; 0 means nothing is captured, so
        /// the next HandleTLS captures afresh.
        /// </summary>
        private static long m_lOriginalProtocols;

        public static void DontHandleTLS()
        {
            if (m_bTLSHandlerAdded)
            {
                try
                {
                    // Both branches write the captured value back, zero included. The capture is
                    // then forgotten and the flag cleared even if the setter throws.
                    if (m_lOriginalProtocols != 0)
                    {
                        System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)m_lOriginalProtocols;
                    }
                    else
                    {
                        System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)0;
                    }
                    m_lOriginalProtocols = 0;
                }
                catch (Exception)
                {
                }
                m_bTLSHandlerAdded = false;
            }
        }

        /// <summary>
        /// Builds the digits most significant first by prepending x mod 2 and halving: 0 gives "0"
        /// and 3072 gives "110000000000". For negative input the first halving truncates toward
        /// zero and ends the loop, so -1 gives "1".
        /// </summary>
        private static string ToBinary(long x)
        {
            string szResult = string.Empty;
            do
            {
                //Bitwise
                if (x % 2 != 0)
                {
                    szResult = "1" + szResult;
                }
                else
                {
                    szResult = "0" + szResult;
                }
                x = x / 2;
            } while (x >= 1);
            return szResult;
        }

        /// <summary>
        /// Returns -1 when reading the setting throws; -1 becomes "1", whose padded form has clear
        /// Tls12 bits.
        /// </summary>
        public static long SecurityProtocol()
        {
            long lProtocols;
            try
            {
                lProtocols = (long)System.Net.ServicePointManager.SecurityProtocol;
            }
            catch (Exception)
            {
                lProtocols = -1;
            }
            return lProtocols;
        }

        public static bool IsTLS12Enabled()
        {
            // Strings.Mid is 1-based, so after left-padding to 12 digits the first two characters
            // are the Tls12 bits. For example, 192 becomes 000011000000 and gives false, while
            // 3264 (Tls plus Tls12) becomes 110011000000 and gives true.
            string szTLSBits = ToBinary(SecurityProtocol());
            if (szTLSBits.Length < 12)
            {
                szTLSBits = szTLSBits.PadLeft(12, '0');
            }

            string szTLS12 = Strings.Mid(szTLSBits, 1, 2);
            if (szTLS12 == "00")
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Report from HandleTLS: which protocol pairs were already on, whether a change was
        /// attempted, any error text and the captured original flags.
        /// </summary>
        public class cTLSResult
        {
            public bool m_bError;
            public string m_szError = string.Empty;
            public bool m_bTLS12;
            public bool m_bTLS11;
            public bool m_bTLS10;
            public bool m_bSSL3;
            public bool m_bAlreadyHandled;
            public bool m_bChanged;
            public string m_szBinString = string.Empty;
            public long m_lProtocols;
        }

        /// <summary>
        /// When Tls12 is already on, it only sets m_bAlreadyHandled. Otherwise it captures the
        /// original flags the first time, reports which of Tls11, Tls and Ssl3 were set, and writes
        /// the original ORed with Tls11 and Tls12. For example, 192 becomes 192|768|3072 = 4032.
        /// m_bChanged is set before the attempt, so it stays true even when the write throws and
        /// m_bError is set.
        /// </summary>
        public static cTLSResult HandleTLS()
        {
            cTLSResult cResult = new cTLSResult();
            cResult.m_szError = string.Empty;
            cResult.m_szBinString = string.Empty;

            if (!IsTLS12Enabled())
            {
                cResult.m_bChanged = true;
                try
                {
                    if (m_lOriginalProtocols == 0)
                    {
                        m_lOriginalProtocols = (long)System.Net.ServicePointManager.SecurityProtocol;
                    }

                    cResult.m_szBinString = ToBinary(m_lOriginalProtocols);
                    if (cResult.m_szBinString.Length < 12)
                    {
                        cResult.m_szBinString = cResult.m_szBinString.PadLeft(12, '0');
                    }

                    // The slices at positions 1, 3, 5 and 7 are the Tls12, Tls11, Tls and Ssl3 bit
                    // pairs of the padded string.
                    string szTLS12 = Strings.Mid(cResult.m_szBinString, 1, 2);
                    string szTLS11 = Strings.Mid(cResult.m_szBinString, 3, 2);
                    string szTLS10 = Strings.Mid(cResult.m_szBinString, 5, 2);
                    string szSSL3 = Strings.Mid(cResult.m_szBinString, 7, 2);
                    if (szTLS11 != "00")
                    {
                        cResult.m_bTLS11 = true;
                    }
                    if (szTLS10 != "00")
                    {
                        cResult.m_bTLS10 = true;
                    }
                    if (szSSL3 != "00")
                    {
                        cResult.m_bSSL3 = true;
                    }

                    //Add TLS12
                    if (szTLS12 == "00")
                    {
                        System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType)(m_lOriginalProtocols |
                                                                          (long)MySecurityProtocolType.Tls11 |
                                                                          (long)MySecurityProtocolType.Tls12);
                    }
                    else
                    {
                        cResult.m_bTLS12 = true;
                    }
                }
                catch (Exception e)
                {
                    cResult.m_bError = true;
                    cResult.m_szError = e.Message;
                }
                m_bTLSHandlerAdded = true;
                // Reports the captured original flags, not the value just written.
                cResult.m_lProtocols = m_lOriginalProtocols;
            }
            else
            {
                cResult.m_bAlreadyHandled = true;
            }
            return cResult;
        }

        /// <summary>
        /// Sets the callback to null only after HandleCert ran, whether or not HandleCert was the
        /// one that installed it.
        /// </summary>
        public static void DontHandleCerts()
        {
            if (m_bHandlerAdded)
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = null;
                m_bHandlerAdded = false;
            }
        }

        /// <summary>
        /// The flag is set even when another callback was already present and kept, so later calls
        /// do not try again.
        /// </summary>
        public static void HandleCert()
        {
            if (!m_bHandlerAdded)
            {
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateCertificate);
                }
                m_bHandlerAdded = true;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors.
        /// </summary>
        private static bool ValidateCertificate(object sender,
                                                X509Certificate certificate,
                                                X509Chain chain,
                                                SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
