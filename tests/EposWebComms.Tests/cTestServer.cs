// A small HTTP server on 127.0.0.1 for the tests: it records each request and writes back
// the raw answer that the test's handler gives, then closes the connection.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EposWebComms.Tests
{
    /// <summary>
    /// Each connection is served on its own background thread, so the handler can block, as with a
    /// sleep, without stopping new connections from being accepted.
    /// </summary>
    public class cTestServer : IDisposable
    {
        public class cRequest
        {
            public string m_szMethod;
            public string m_szPath;
            /// <summary>
            /// NameValueCollection looks names up case-insensitively by default, so tests find
            /// headers whatever case the client used.
            /// </summary>
            public NameValueCollection m_objHeaders = new NameValueCollection();
            public string m_szBody;
        }

        private TcpListener m_objListener;
        private Func<cRequest, byte[]> m_fnHandler;
        /// <summary>
        /// Serve threads append to this list under a lock in arrival order. Tests index into it
        /// only after their calls have returned.
        /// </summary>
        public List<cRequest> m_arrRequests = new List<cRequest>();

        public cTestServer(Func<cRequest, byte[]> fnHandler)
        {
            m_fnHandler = fnHandler;
            // Port 0 makes the system choose a free port, which Port and Url then read back from
            // the listener.
            m_objListener = new TcpListener(IPAddress.Loopback, 0);
            m_objListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_objListener.LocalEndpoint).Port; }
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public static byte[] Answer(string szStatus, string szBody, params string[] arrHeaders)
        {
            return Answer(szStatus, Encoding.UTF8.GetBytes(szBody), arrHeaders);
        }

        /// <summary>
        /// Builds the status line, any extra headers, a Content-Length worked out from the body,
        /// and Connection: close. For example, a 10-byte body gives "Content-Length: 10". Tests
        /// that need a chunked or broken reply return raw bytes instead.
        /// </summary>
        public static byte[] Answer(string szStatus, byte[] arrBody, params string[] arrHeaders)
        {
            StringBuilder objHead = new StringBuilder("HTTP/1.1 " + szStatus + "\r\n");

            foreach (string szHeader in arrHeaders) {
                objHead.Append(szHeader + "\r\n");
            }
            objHead.Append("Content-Length: " + arrBody.Length + "\r\nConnection: close\r\n\r\n");

            byte[] arrHead = Encoding.ASCII.GetBytes(objHead.ToString());
            byte[] arrRet = new byte[arrHead.Length + arrBody.Length];
            arrHead.CopyTo(arrRet, 0);
            arrBody.CopyTo(arrRet, arrHead.Length);
            return arrRet;
        }

        private void Listen()
        {
            try {
                // The loop ends when Dispose stops the listener, which makes AcceptTcpClient
                // throw. The catch then lets the thread exit quietly.
                while (true) {
                    TcpClient objClient = m_objListener.AcceptTcpClient();
                    new Thread(() => Serve(objClient)) { IsBackground = true }.Start();
                }
            } catch (Exception) {
            }
        }

        private void Serve(TcpClient objClient)
        {
            try {
                using (objClient) {
                    NetworkStream objStream = objClient.GetStream();
                    cRequest objRequest = new cRequest();
                    // The request line is split on spaces, so the method comes before the first
                    // space and the path before the second.
                    string[] arrFirst = ReadLine(objStream).Split(' ');
                    string szLine;

                    objRequest.m_szMethod = arrFirst[0];
                    objRequest.m_szPath = arrFirst[1];

                    // Headers are read up to the blank line. Each is split at its first colon, so
                    // a value that contains colons, such as a Host with a port, stays whole.
                    while ((szLine = ReadLine(objStream)).Length > 0) {
                        int iPos = szLine.IndexOf(':');
                        objRequest.m_objHeaders.Add(szLine.Substring(0, iPos), szLine.Substring(iPos + 1).Trim());
                    }

                    // With no Content-Length, the body is taken as empty.
                    byte[] arrBody = new byte[int.Parse(objRequest.m_objHeaders["Content-Length"] ?? "0")];
                    int iRead = 0;

                    // Read can return fewer bytes than asked for, so it is repeated until the full
                    // body has arrived.
                    while (iRead < arrBody.Length) {
                        iRead += objStream.Read(arrBody, iRead, arrBody.Length - iRead);
                    }
                    objRequest.m_szBody = Encoding.UTF8.GetString(arrBody);

                    lock (m_arrRequests) {
                        m_arrRequests.Add(objRequest);
                    }

                    // The request is recorded before the handler runs, so it appears in the list
                    // even while the handler sleeps.
                    byte[] arrAnswer = m_fnHandler(objRequest);
                    // After the answer is written, the using block closes the connection. For
                    // chunked or cut-off answers, that close is the only end of the body.
                    objStream.Write(arrAnswer, 0, arrAnswer.Length);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Reads bytes up to LF, drops CR, and stops at end of stream. Each byte becomes one char,
        /// so only ASCII header text comes through intact.
        /// </summary>
        private static string ReadLine(NetworkStream objStream)
        {
            StringBuilder objLine = new StringBuilder();
            int iByte;

            while ((iByte = objStream.ReadByte()) >= 0 && iByte != '\n') {
                if (iByte != '\r') {
                    objLine.Append((char)iByte);
                }
            }
            return objLine.ToString();
        }

        public void Dispose()
        {
            // Stopping the listener ends the Listen loop. Connections already accepted carry on on
            // their own threads.
            m_objListener.Stop();
        }
    }
}
