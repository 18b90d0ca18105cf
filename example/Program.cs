/*
 * Fetches the URL given as the first command-line argument with a GET request and prints the
 * status code and body. Exit code is 0 on success, 1 on a request error and 2 when no URL is
 * given.
 */
using System;
using EposWebComms;

namespace Example
{
    public class cProgram
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0) {
                Console.WriteLine("usage: mono Example.exe URL");
                return 2;
            }

            cWebRequest objWeb = new cWebRequest(AppDomain.CurrentDomain.BaseDirectory, "1.0");
            cWebRequest.cWebRequestResult objRet = objWeb.DoGETRequest(args[0], null, string.Empty, string.Empty);

            // Only eError counts as failure; any other error code falls through to printing the
            // status and data.
            if (objRet.m_eErrorCode == cWebRequest.cWebRequestResult.eNumErrorCodes.eError) {
                Console.WriteLine("Error " + (int)objRet.m_iStatusCode + ": " + objRet.m_szError);
                return 1;
            }

            Console.WriteLine((int)objRet.m_iStatusCode);
            Console.WriteLine(objRet.m_szData);
            return 0;
        }
    }
}
