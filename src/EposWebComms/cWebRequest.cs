/*
 * Performs synchronous HTTP calls through HttpWebRequest and returns cWebRequestResult.
 * Directions, listings, downloads, images and SOAP helpers build on this. Each DoXRequest follows
 * one path: InitWebRequest builds the request into the shared m_objWebRequest field,
 * SendDataStream writes any body, and HandleResponse gets the response or turns a failure into
 * error text and flags. HandleResponseStream and HandleResponseHeaders then read body and headers,
 * the response is closed, DecodeXMLError trims HTML error pages and CloseWebRequest drops the
 * request. That field holds one request, so an instance runs one call at a time; cMultiWebRequest
 * gives each parallel call its own instance and thread. Failed calls can be saved to text files
 * and replayed.
 */
using System;
using System.Xml;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Drawing;

namespace EposWebComms
{	 
	public class cWebRequest
	{
		/// <summary>
		/// Raised only by StreamToFile, with the download percentage, when the content length is
		/// known.
		/// </summary>
		public delegate void OnProgressEventHandler(int pos);
		public event OnProgressEventHandler OnProgress;

		/// <summary>
		/// Lets UpdateProgressBar re-invoke itself on the control's own thread.
		/// </summary>
		private delegate void DelegateUpdateProgressBar(System.Windows.Forms.ProgressBar objControl, int iVal);

		private System.Windows.Forms.ProgressBar m_objProgressBar;
		/// <summary>
		/// Keyed by the caller's key, each value a cMultiWebRequest. Created lazily, so it is null
		/// until AddThreadRequest or ClearThradRequests runs.
		/// </summary>
		private Hashtable m_arrThreadRequests;
		/// <summary>
		/// AddThreadRequest reads this raw, not through TimeOutSeconds, when it starts a request at
		/// once; 0 there lets the worker keep its own default.
		/// </summary>
		private int m_iTimeoutSeconds;
		private string m_szUserAgent;
		private string m_szLocation;
		private string m_szCompanyCode;
		private int m_iTerminal;
		/// <summary>
		/// Floor for TimeOutSeconds; stored values below it read back as this value.
		/// </summary>
		private int m_iMinTimeOut = 10;
		private bool m_bDisableRedirect;
		/// <summary>
		/// The request currently being built or sent. InitWebRequest sets it, CloseWebRequest nulls
		/// it, and AbortRequests reads it from another thread.
		/// </summary>
		private HttpWebRequest m_objWebRequest;
		/// <summary>
		/// Prefix for the failed-request folders, joined with no separator added, so it needs its
		/// own trailing backslash.
		/// </summary>
		private string m_szAppPath = string.Empty;
		private string m_szVersionString = string.Empty;

		/// <summary>
		/// Both values are handed on to every cMultiWebRequest started through this instance, and
		/// the version string feeds the default UserAgent.
		/// </summary>
		public cWebRequest(string szAppPath, string szVersionString)
		{
			this.m_szAppPath = szAppPath;
			this.m_szVersionString = szVersionString;
		}

		/// <summary>
		/// True turns off automatic redirects on each new request; false leaves the HttpWebRequest
		/// default in place.
		/// </summary>
		public bool DisableRedirect
		{
			get { return m_bDisableRedirect; }
			set { m_bDisableRedirect = value; }
		}

		public System.Windows.Forms.ProgressBar ProgressBar
		{
			get { return m_objProgressBar; }
			set { m_objProgressBar = value; }
		}

		/// <summary>
		/// Taken by ref so the caller's variable ends up null; Close and Dispose failures are
		/// ignored.
		/// </summary>
		private static void CloseMemoryStream(ref MemoryStream ms)
		{
			if (ms != null) {
				try {
					ms.Close();
					
				} catch (Exception) {}

				try {
					ms.Dispose();
					
				} catch (Exception) {}

				ms = null;
			}
		}

		/// <summary>
		/// Calls the directions service and turns its XML reply into cGetDirectionsResult. The tree
		/// is walked by depth, not by path: second-level nodes named status give Status. Nodes four
		/// levels down named step, duration or distance add a direction or set the route totals. A
		/// transport failure sets eError with the message; a reply that is not XML returns an empty
		/// result still marked eNoError.
		/// </summary>
		public cGetDirectionsResult GetDirections(string szStart, string szEnd)
		{
			cGetDirectionsResult.cDirectionResult objDirection;
			cWebRequestResult objResult;
			cGetDirectionsResult objRet = new cGetDirectionsResult();

			// Both ends are escaped with Uri.EscapeDataString, so spaces and ampersands in an
			// address stay inside their own parameter.
			string szURL = "http://maps.googleapis.com/maps/api/directions/xml?origin=" + Uri.EscapeDataString(szStart) + "&destination=" + Uri.EscapeDataString(szEnd) + "&sensor=false&units=imperial";


			objResult = DoGETRequest(szURL, null, string.Empty, string.Empty);

			if (objResult.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError) {

				XmlDocument objDoc = new XmlDocument();
				bool bOK = false;
				MemoryStream ms = new MemoryStream(objResult.m_arrBytes);

				try {
					objDoc.Load(ms);
					bOK = true;

				} catch(Exception) {
					bOK = false;
				}

				CloseMemoryStream(ref ms);

				if (bOK == true) {

                    foreach (XmlNode objInspectNodeDirections in objDoc.ChildNodes)
                    {
						foreach (XmlNode objInspectNodeParent in objInspectNodeDirections.ChildNodes)
                        {
							string szNodeName = objInspectNodeParent.Name.ToLower();
							
							if (szNodeName == "status") {
                                // status has no value child, so GetNodeVal falls back to the
                                // node's own first text, for example "OK" from
                                // <status>OK</status>.
                                objRet.Status = GetNodeVal(objInspectNodeParent, "value");
							}
							
							foreach (XmlNode objInspectNodeChild in objInspectNodeParent.ChildNodes) {
								foreach (XmlNode objInspectNodeStep in objInspectNodeChild.ChildNodes) {
								
									switch (objInspectNodeStep.Name.ToLower()) {
									
										case "step":
											objDirection = new cGetDirectionsResult.cDirectionResult();
											objDirection.m_szTravelMode = GetNodeVal(objInspectNodeStep, "travel_mode");
											objDirection.m_dDurationSeconds = Conversions.ToDouble(GetNodeVal(objInspectNodeStep, "duration"));
											objDirection.m_szHTMLInstructions = GetNodeVal(objInspectNodeStep, "html_instructions");
											objDirection.m_dMeters = Conversions.ToDouble(GetNodeVal(objInspectNodeStep, "distance"));
											objDirection.m_szManeuver = GetNodeVal(objInspectNodeStep, "maneuver");
									
											objRet.AddDirection(objDirection);
											break;
									
										case "duration":
											objRet.m_dTotalSeconds = Conversions.ToDouble(GetNodeVal(objInspectNodeStep, "value"));
											break;
									
										case "distance":
											objRet.m_dTotalMeters = Conversions.ToDouble(GetNodeVal(objInspectNodeStep, "value"));
											break;
									
									}
								}
							}
						}
					}
				}

			} else {
				objRet.m_eErrorCode = cGetDirectionsResult.eNumErrorCodes.eError;
				objRet.ErrorMessage = objResult.m_szError;
			}

			return objRet;
		}


		/// <summary>
		/// Aborts every queued request and then empties the table; a null table is simply created.
		/// Abort failures are swallowed, so the table is always cleared.
		/// </summary>
		public void ClearThradRequests()
		{
			if (m_arrThreadRequests != null) {
				try {
					if (m_arrThreadRequests.Count > 0) {
                        foreach (DictionaryEntry objItem in m_arrThreadRequests) {
                            cMultiWebRequest objRequest = (cMultiWebRequest)objItem.Value;
							objRequest.Abort();
						}
					}

				} catch(Exception) {
				}

				m_arrThreadRequests.Clear();

			} else {
				m_arrThreadRequests = new Hashtable();
			}
		}

		/// <summary>
		/// Queues a GET under szKey without starting it; DoThreadWork starts it later. An existing
		/// key is reused and its fields overwritten, but its type stays what it was created as, and
		/// a finished entry is not reset.
		/// </summary>
		public void AddThreadRequest(string sURL, cHeaderInfo objHeaderInfo, string szContent, string szAccept, string szKey)
		{
			if (m_arrThreadRequests == null) {
				m_arrThreadRequests = new Hashtable();
			}

			cMultiWebRequest objRequest;

			if (m_arrThreadRequests.ContainsKey(szKey) == true) {
				objRequest = (cMultiWebRequest)m_arrThreadRequests[szKey];

			} else {
				objRequest = new cMultiWebRequest();
				objRequest.m_szType = "GET";
				m_arrThreadRequests.Add(szKey, objRequest);
			}

			objRequest.m_szKey = szKey;
			objRequest.m_szURL = sURL;
			objRequest.m_objHeaderInfo = objHeaderInfo;
			objRequest.m_szContent = szContent;
			objRequest.m_szAccept = szAccept;
		}

		/// <summary>
		/// The POST overload, with the same reuse rules. With bInstantStart it starts the worker
		/// now unless it has finished or already has a thread, passing m_iTimeoutSeconds without
		/// the MinTimeout clamp.
		/// </summary>
		public void AddThreadRequest(string sURL, cHeaderInfo objHeaderInfo, string szContent, string szAccept, string szKey, string szPostData, bool bInstantStart)
		{
			if (m_arrThreadRequests == null) {
				m_arrThreadRequests = new Hashtable();
			}

			cMultiWebRequest objRequest;

			if (m_arrThreadRequests.ContainsKey(szKey) == true) {
				objRequest = (cMultiWebRequest)m_arrThreadRequests[szKey];

			} else {
				objRequest = new cMultiWebRequest();
				objRequest.m_szType = "POST";
				m_arrThreadRequests.Add(szKey, objRequest);
			}

			objRequest.m_szPostData = szPostData;
			objRequest.m_szKey = szKey;
			objRequest.m_szURL = sURL;
			objRequest.m_objHeaderInfo = objHeaderInfo;
			objRequest.m_szContent = szContent;
			objRequest.m_szAccept = szAccept;

			if (bInstantStart == true) {
				if (objRequest.m_bComplete == false) {
					if (objRequest.ThreadStarted == false) {
						objRequest.Start(m_iTimeoutSeconds, m_szAppPath, m_szVersionString);
					}
				}
			}
		}

		/// <summary>
		/// Returns the queued entry, or null for an unknown key or a missing table.
		/// </summary>
		public cMultiWebRequest GetThreadResult(string szKey)
		{
			cMultiWebRequest objRet = null;

			if (m_arrThreadRequests != null) {
				if (m_arrThreadRequests.ContainsKey(szKey) == true) {
					objRet = (cMultiWebRequest)m_arrThreadRequests[szKey];
				}
			}

			return objRet;
		}

		/// <summary>
		/// Returns null for an unknown key, while the worker is still running, and after a worker
		/// exception, because m_objResult is assigned only when the call returns.
		/// </summary>
		public cWebRequestResult GetWebRequestThreadResult(string szKey)
		{
			cMultiWebRequest objReq;

            if (m_arrThreadRequests != null)
            {
                if (m_arrThreadRequests.ContainsKey(szKey) == true)
                {
                    objReq = (cMultiWebRequest)m_arrThreadRequests[szKey];

                    if (objReq != null) return objReq.m_objResult;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts every queued request that has neither finished nor started, using iWebCallTimeout
        /// and the passed path and version. It then polls every 200 ms until all are complete or
        /// iTimeOutSeconds pass; 5 seconds allows about 25 checks. The whole table is returned
        /// either way, so callers must check m_bComplete, and unfinished workers keep running.
        /// </summary>
        public Hashtable DoThreadWork(int iTimeOutSeconds, int iWebCallTimeout, string szAppPath, string szVersionString)
        {
            cMultiWebRequest objRequest;
            int iComplete;

            if ((m_arrThreadRequests != null && m_arrThreadRequests.Count > 0))
            {
                foreach (DictionaryEntry objItem in m_arrThreadRequests)
                {
                    objRequest = (cMultiWebRequest)objItem.Value;

                    if (objRequest.m_bComplete == false)
                    {
                        if (objRequest.ThreadStarted == false)
                        {
                            objRequest.Start(iWebCallTimeout, szAppPath, szVersionString);
                        }
                    }
                }

                DateTime dtEnd = DateTime.Now.AddSeconds(iTimeOutSeconds);
                iComplete = 0;

                while (DateTime.Now < dtEnd)
                {
                    iComplete = 0;

                    // The scan stops at the first unfinished entry, so iComplete is only ever 0 or
                    // 1 and serves as a flag.
                    foreach (DictionaryEntry objItem in m_arrThreadRequests)
                    {
                        objRequest = (cMultiWebRequest)objItem.Value;

                        if (objRequest.m_bComplete == false)
                        {
                            iComplete += 1;
                            break;
                        }

                    }

                    if (iComplete == 0)
                    {
                        break;
                    }

                    Thread.Sleep(200);
                }
            }

            return m_arrThreadRequests;
        }

        /// <summary>
        /// Returns the text under child element szfield, going at most two levels down. With field
        /// "duration" on a node holding
        /// &lt;duration&gt;&lt;value&gt;125&lt;/value&gt;&lt;/duration&gt;, it takes the first
        /// child &lt;value&gt; and returns its first text, "125". With
        /// &lt;travel_mode&gt;X&lt;/travel_mode&gt; the first child is the text node itself. An
        /// element with no children returns its OuterXml, because an XmlElement's Value is always
        /// null. When no such child exists, the same steps run on the node itself; a childless
        /// element as first child yields null.
        /// </summary>
        private static string GetNodeVal(XmlNode objInspectNode, string szfield)
        {
            XmlElement objElem; 
            XmlNode objNode;

            objElem = objInspectNode[szfield];

            if (objElem != null) {
                if (objElem.HasChildNodes == true) {
                    objNode = objElem.ChildNodes[0];

                    if (objNode != null) {
                        if (objNode.HasChildNodes == true) {
                            objNode  = objNode.ChildNodes[0];
                            
                            if (objNode != null) {
                                return objNode.Value;
                            }

                        } else {
                            return objNode.Value;
                        }
                    }
                } else {
                    if (objElem.Value != null) {
                        return objElem.Value;
                    } 
                    
                    if (objElem.OuterXml != null) {
                        return objElem.OuterXml;
                    }
                }


            } else {
                if (objInspectNode.HasChildNodes == true) {
                    objNode = objInspectNode.ChildNodes[0];

                    if (objNode != null) {
                        if (objNode.HasChildNodes == true) {
                            objNode = objNode.ChildNodes[0];

                            if (objNode != null) {
                                return objNode.Value;
                            }

                        } else {
                            return objNode.Value;
                        }
                    }
                } else {

                    if (objInspectNode.Value != null) {
                        return objInspectNode.Value;
                    } 
                    
                    if (objInspectNode.OuterXml != null) {
                        return objInspectNode.OuterXml;
                    }
                }
            }

            return string.Empty;
        }

        public int Terminal
        {
            get { return m_iTerminal; }
            set {m_iTerminal = value;}
        }

        /// <summary>
        /// Null reads back as empty, so SetTimeOut can test Length without a null check; Location
        /// below works the same way.
        /// </summary>
        public string CompanyCode
        {
            get {
                if (m_szCompanyCode == null) {
                    return string.Empty;
                }

                return m_szCompanyCode;
            }
            set {m_szCompanyCode = value;}
        }

        public string Location
        {
            get {
                if (m_szLocation == null) {
                    return string.Empty;
                }

                return m_szLocation;
            }
            set {m_szLocation = value;}
        }

        /// <summary>
        /// Taken by ref so the caller's variable ends up null; Close and Dispose errors are
        /// ignored.
        /// </summary>
        private void CloseDataStream(ref Stream dataStream)
        {
            if (dataStream != null) {
                try {
                    dataStream.Close();

                } catch (Exception) {}

                try {
                    dataStream.Dispose();
                    
                } catch (Exception) {}

                dataStream = null;
            }
        }


        /// <summary>
        /// Closing the response releases its connection; failures are ignored and the caller's
        /// variable is nulled.
        /// </summary>
        private void CloseChannels(ref HttpWebResponse resp)
        {
            if (resp != null) {
                try {
                    resp.Close();

                } catch (Exception) {}

                resp = null;
            }
        }

        /// <summary>
        /// Only drops the reference; nothing is aborted or closed here.
        /// </summary>
        private void CloseWebRequest()
        {
            if (m_objWebRequest != null) {
                m_objWebRequest = null;
            }
        }

        /// <summary>
        /// Builds m_objWebRequest for one call. On any failure it records eError and the message in
        /// objRet and leaves m_objWebRequest null, which every caller tests before going on. It
        /// never resets objRet's error code, so a result that already holds an error stays in
        /// error.
        /// </summary>
        private void InitWebRequest(string szURL, string szAccept, string szContentType, cHeaderInfo objHeader, byte[] byteArray, string szMethod, ref cWebRequestResult objRet)
        {

            try {
                m_objWebRequest = (HttpWebRequest)HttpWebRequest.Create(szURL);

            } catch (Exception e) {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = e.Message;
                CloseWebRequest();
            }

            
            if (m_objWebRequest != null) {
                // Only a true value changes anything; the request's own default applies otherwise.
                if (DisableRedirect == true) {
                    m_objWebRequest.AllowAutoRedirect = false;
                }

                try {
                    m_objWebRequest.Headers.Set("Pragma", "no-cache");

                    if (szAccept != null && szAccept.Length > 0) {
                        m_objWebRequest.Accept = szAccept;
                    }

                    if (szContentType != null && szContentType.Length > 0) {
                        m_objWebRequest.ContentType = szContentType;
                    }
                    
                    // Timeouts, user agent and the details header are applied before the caller's
                    // headers are added.
                    SetTimeOut(ref m_objWebRequest);
                    
                    m_objWebRequest.Headers.Set("Cache-Control", "no-store,no-cache");

                    if (objHeader != null) {
						// m_bHeadersOK becomes false when the header collection refuses any custom
						// header, but the request still goes out with the rest.
						objRet.m_bHeadersOK = objHeader.InitHeaders(ref m_objWebRequest);
						
					} else {
						objRet.m_bHeadersOK = true;
					}

					if (byteArray != null) {
						// ContentLength is set only when there is a body; GET and DELETE pass null
						// and send none.
						m_objWebRequest.ContentLength = byteArray.Length;
					}

                    m_objWebRequest.Method = szMethod;

                    //for debug purposes
                    if (m_objWebRequest.Headers != null) {
                        foreach (var szKey in m_objWebRequest.Headers.AllKeys) {
                            var szVal = m_objWebRequest.Headers[szKey];
                        }
                    }

                } catch(Exception e) {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = e.Message;
                    CloseWebRequest();
                }
            }
        }

        /// <summary>
        /// Downloads an HTML directory listing and turns each &lt;br&gt;-separated row into a
        /// cFileInfo. Rows are located by their first colon, taken as the one in the time. The 9
        /// characters starting 3 before it are the time, for example " 12:30 PM". Everything before
        /// that is the date, and from 6 characters after the colon up to the next "&lt;" is the
        /// size. Rows whose size is not a positive number are skipped, and text after the last
        /// &lt;br&gt; is never parsed.
        /// </summary>
        public cGetFilesResult GetFiles(string szURL)
        {
            cGetFilesResult objRet = new cGetFilesResult();
            cFileInfo objFile;
            cWebRequestResult objResult;

            objResult = DoGETRequest(szURL, null, "", "");

            if (objResult.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError) {
                if (objResult.m_szData.Length > 0) {
                    string szAll;
	
					// Line breaks are removed first so that rows are separated only by <br>.
					szAll = objResult.m_szData.Replace("\n", "");
					szAll = szAll.Replace("\r", "");

	                int iPos = 0;

	                do {
	                    iPos = szAll.IndexOf("<br>");

	                    if (iPos > -1) {
                            // Strings.Mid is 1-based, so Mid(s, 1, iPos) is everything before the
                            // <br>.
                            string szFirst = Strings.Mid(szAll, 1, iPos);

	                        if (szFirst.Length > 0) {
	                            string szDate = string.Empty;
	                            string szTime = string.Empty;
	                            string szSize = string.Empty;
	                            string szFile = string.Empty;
	                            int iSpace = szFirst.IndexOf(":");

	                            if (iSpace > -1) { 
	                            
	                                szTime = Strings.Mid(szFirst, iSpace - 2, 9);
	                                szDate = Strings.Mid(szFirst, 1, iSpace - 3);
	                                // Start iSpace+7 (1-based) is 0-based iSpace+6, the first
	                                // character after the "AM" or "PM" of an "hh:mm PM" time.
	                                szSize = Strings.Mid(szFirst, iSpace + 7);
									
									iSpace = szSize.IndexOf("<");

									if (iSpace > - 1) {
										// Takes iSpace-1 characters, dropping the character just
										// before "<" as well; Trim then removes surrounding
										// spaces.
										szSize = Strings.Mid(szSize, 1, iSpace - 1);
									}
									
	                                szTime = Strings.Trim(szTime);
	                                szDate = Strings.Trim(szDate);
	                                szSize = Strings.Trim(szSize);

	                                int iPos1;

	                                iPos1 = szFirst.IndexOf("<A HREF=");

	                                if (iPos1 > -1) {
	                                    // Start iPos1+10 (1-based) is 0-based iPos1+9, just past
	                                    // the 9 characters of <A HREF=" so the quoted path begins
	                                    // here; the cut at "> keeps only that path.
	                                    szFile = Strings.Mid(szFirst, iPos1 + 10);

										iPos1 = szFile.IndexOf("\">");

										if (iPos1  > -1) {
											 szFile = Strings.Mid(szFile, 1, iPos1);
										}
										
	                                }

	                                if (szTime.Length > 0 && szAll.Length > 0) {
	                                    long lSize = StringToLong(szSize);

	                                    if (lSize > 0) {
                                            objFile = new cFileInfo();
                                            DateTime dtDate = StringToDate_USFormatString(szDate);

                                            objFile.m_dtDateTime = StringToTime(dtDate, szTime);

                                            objFile.m_lSize = lSize;
                                            // Only the last segment of the href path is kept; an
                                            // invalid path gives an empty name.
                                            objFile.m_szFileName = GetFileName(szFile);

                                            int iIndex;

                                            if (objRet.m_arrFiles == null) {
												iIndex = 0;

											} else {
												iIndex = objRet.m_arrFiles.Length;
											}

											// The array grows by one per accepted row, so it stays
											// null when no row qualifies.
											Array.Resize(ref objRet.m_arrFiles, (iIndex + 1));
		                                    objRet.m_arrFiles[iIndex] = objFile;
	                                    }
	                                }
                                }
	                        }

	                        // Start iPos+5 (1-based) is 0-based iPos+4, just past the 4-character
	                        // <br>.
	                        szAll = Strings.Mid(szAll, iPos + 5);
	                    }

	                } while (iPos >= 0);
				}

			} else {
				objRet.m_bError = true;
				objRet.m_szError = objResult.m_szError;
			}

            return objRet;
        }

		private string GetFileName(string szFileName)
        {
            string szFileOnly = string.Empty;

            try {
                szFileOnly = Path.GetFileName(szFileName);

            } catch(Exception) {
                szFileOnly = string.Empty;
            }
            return szFileOnly;
        }

		/// <summary>
		/// Returns 0 for null, empty or unconvertible text.
		/// </summary>
		private int StringToInt(string szTemp)
        {
            int iRet = 0;

            if (szTemp != null && szTemp.Length > 0) {
                try {
                    iRet = Conversions.ToInteger(szTemp);

                } catch(Exception) {
                    iRet = 0;
                }
            }
            return iRet;
        }

        /// <summary>
        /// Combines the date of dtDate with a time string. "h:mm AM" or "h:mm PM" is read as
        /// 12-hour: 12 AM becomes hour 0, 12 PM hour 12 and 3 PM hour 15. Without AM/PM, only
        /// "H:M:S" with three parts is accepted. Any other shape, or values DateTime rejects,
        /// return default(DateTime).
        /// </summary>
        private DateTime StringToTime(DateTime dtDate, string szTime) 
        {
            string szH;
            string szM;
            string szSec;
            DateTime dtResult;
            string[] arrTime = szTime.Split(':');

            dtResult = new DateTime();

            string szIndicator = string.Empty;

            if (szTime.ToUpper().EndsWith("AM") == true) {
                szIndicator = "AM";
                // Mid(s, 1, Length-2) drops the two-letter suffix before the hour and minute are
                // split out.
                szTime = Strings.Mid(szTime, 1, szTime.Length - 2);
            }

            if (szTime.ToUpper().EndsWith("PM") == true) {
                szIndicator = "PM";
                szTime = Strings.Mid(szTime, 1, szTime.Length - 2);
            }

            if (szIndicator.Length > 0) {
                arrTime = szTime.Split(':');

                if (arrTime.Length == 2) {
                    szH = arrTime[0];
                    szM = arrTime[1];
                    int iH = StringToInt(szH);
                    int iM = StringToInt(szM);

                    if (iH == 12) {
                        iH = 0;
                    }

                    if (szIndicator == "PM") {
                        iH += 12;
                    }

                    try {
                        dtResult = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, iH, iM, 0);

                    } catch(Exception) {
                    }
                }
            
            } else if (arrTime.Length == 3) {
                szH = arrTime[0];
                szM = arrTime[1];
                szSec = arrTime[2];

                try {
                    dtResult = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, Conversions.ToInteger(szH), Conversions.ToInteger(szM), Conversions.ToInteger(szSec));

                } catch(Exception) {
                }
            }

            return dtResult;
        }

        /// <summary>
        /// Splits on "/" or, failing that, "-", and reads the three parts as month, day and year in
        /// that order. Any other count of parts, or values DateTime rejects, give
        /// default(DateTime).
        /// </summary>
        private static DateTime StringToDate_USFormatString(string szDate)
        {
            string szD;
            string szM;
            string szYear;
            DateTime dtResult;
            string[] arrDate = szDate.Split('/');

            dtResult = new DateTime();

            if (arrDate.Length == 3) {
                szM = arrDate[0];
                szD = arrDate[1];
                szYear = arrDate[2];

                try {
                    dtResult = new DateTime(Conversions.ToInteger(szYear), Conversions.ToInteger(szM), Conversions.ToInteger(szD), 0, 0, 0);

                } catch(Exception) {
                }

            } else {
                arrDate = szDate.Split('-');

                if (arrDate.Length == 3) {
                    szM = arrDate[0];
                    szD = arrDate[1];
                    szYear = arrDate[2];

                    try {
                        dtResult = new DateTime(Conversions.ToInteger(szYear), Conversions.ToInteger(szM),  Conversions.ToInteger(szD), 0, 0, 0);

                    } catch(Exception) {
                    }
                }
            }
            return dtResult;
        }

        /// <summary>
        /// Returns 0 on null, empty or unconvertible text; GetFiles relies on this to skip rows
        /// whose size is not numeric.
        /// </summary>
        private static long StringToLong(string szTemp)
        {
            long lRet = 0;

            if (szTemp != null && szTemp.Length > 0) {
                try {
                    lRet = Conversions.ToLong(szTemp);

                } catch(Exception) {
                    lRet = 0;
                }
            }
            return lRet;
        }

        private bool DirectoryExists(string szDir)
        {
            bool bRet = false;

            try {
                bRet = System.IO.Directory.Exists(szDir);

            } catch(Exception) {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// True when the folder already existed or was created; false when the check or the
        /// creation threw.
        /// </summary>
        private bool CreateFolder(string szFolder)
        {
            bool bErr;
            bool b = false;

            bErr = false;

            try {
                b = System.IO.Directory.Exists(szFolder);

            } catch(Exception) {
                bErr = true;
            }

            if (b == false) {
                try {
                    Directory.CreateDirectory(szFolder);

                } catch(Exception) {
                    bErr = true;
                }
            }

            return (bErr == false);
        }

		/// <summary>
		/// Makes up to five tries 300 ms apart. Each try deletes the target and opens it for
		/// overwriting; on success the name used is passed back through szFileName. Returns null
		/// after five failures.
		/// </summary>
		private StreamWriter OpenStreamWriter(ref string szFileName, Encoding objEncoding)
        {
            StreamWriter objRet = null;
            int iX;
            int iPosDot;
            string szTryFileName = string.Empty;

			for (iX = 1; iX <= 5; iX++) {
				if (iX == 1) {
					szTryFileName = szFileName;

				} else {
					iPosDot = -1;

					if (iPosDot != -1) {
						szTryFileName = Strings.Mid(szFileName, 1, iPosDot);
						szTryFileName = szTryFileName + "(" + iX.ToString() + ")" + Path.GetExtension(szFileName);

					} else {
						szTryFileName = szFileName;
					}
				}

				DeleteFile(szTryFileName);

				try {
					objRet = new StreamWriter(szTryFileName, false, objEncoding);

				} catch(Exception) {
					objRet = null;
				}

				if (objRet != null) {
					szFileName = szTryFileName;

					break;
				}

				Thread.Sleep(300);
			}

			return objRet;
		}

		/// <summary>
		/// True when the name is null, the file is absent, or a delete succeeds within five tries
		/// 300 ms apart.
		/// </summary>
		private bool DeleteFile(string szFileName)
        {
            bool b;
            int iX;

            b = false;

            if (szFileName != null) {
                if (FileExists(szFileName) == true) {
                    for (iX = 1; iX <= 5; iX++) {
                        try {
                            File.Delete(szFileName);
                            b = true;

                        } catch(Exception) {
                            b = false;
                        }

                        if (b == true) {
                            break;
                        }

                        Thread.Sleep(300);
                    }

                } else {
					b = true;
				}

            } else {
                b = true;
            }

            return b;
        }
        
        /// <summary>
        /// Writes a replay file for a request result. Field lines are a key and value separated by
        /// character 3, headers one per line. Without a given name, the file goes directly under
        /// FailedHttp, named from the current year, two-digit month, two-digit day and a new Guid,
        /// with .txt. A file of the same name is replaced, and nothing is written if the file
        /// cannot be opened.
        /// </summary>
        public void SaveFailedRequest(cWebRequestResult objResult, string szFileName, int iTrys)
		{			
			string szDir = m_szAppPath + "FailedHttp";

			// CantSend is created here as well, so ResendFailedRequest can move abandoned files
			// into it.
			if (DirectoryExists(szDir) == false) {
				CreateFolder(szDir);
			}
			
			szDir = szDir + "\\CantSend";			
			
			if (DirectoryExists(szDir) == false) {
				CreateFolder(szDir);			
			}
			
			if (szFileName.Length == 0) {
			    szFileName = m_szAppPath + "FailedHttp\\" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + Guid.NewGuid().ToString() + ".txt";
			}
			
			StreamWriter fs = OpenStreamWriter(ref szFileName, Encoding.UTF8);

			if (fs != null) {

				fs.WriteLine("URL\u0003" + objResult.m_szURLUsed);

				if (objResult.m_objHeaders != null) {
					foreach (cHeaderInfo.cHeaderInfoRec objHeader in objResult.m_objHeaders.m_arrHeaders) {
						fs.WriteLine("HEADER\u0003" + objHeader.HeaderName + "\u0003" + objHeader.HeaderValue);
					}
				}

				fs.WriteLine("TRYS\u0003" + iTrys.ToString());
				fs.WriteLine("CONTENTTYPE\u0003" + objResult.m_szContentTypeUsed);
				fs.WriteLine("METHOD\u0003" + objResult.m_szMethodUsed);
				fs.WriteLine("ACCEPT\u0003" + objResult.m_szAccecptUsed);
				// The body goes last and unkeyed, because ResendFailedRequest treats every line
				// without a known key as body text.
				fs.WriteLine(objResult.m_szDataToPostUsed);

				CloseStreamWriter(ref fs);
			}
		}

		/// <summary>
		/// Returns false when Close throws, since Close is where buffered text is flushed; Dispose
		/// errors are ignored.
		/// </summary>
		private bool CloseStreamWriter(ref StreamWriter fs)
		{
			bool bRet = true;

			if (fs != null) {
				try {
					fs.Close();
				} catch(Exception) {
					bRet = false;
				}

				try {
					fs.Dispose();
				} catch(Exception) {				
				}

				fs = null;
			}
			return bRet;
		}

		private bool FileExists(string szFile)
        {   
            bool b = false;

            try {
                b = File.Exists(szFile);

            } catch(Exception) {
                b = false;
            }

            return b;
        }

		/// <summary>
		/// Returns null when the file is missing or cannot be opened within five tries 300 ms
		/// apart; a null encoding uses the reader's default.
		/// </summary>
		private StreamReader OpenFileStreamReader(string szFileName, Encoding objEncoding)
		{
			StreamReader objRet = null;
			int iX;

            if (FileExists(szFileName) == true) {
                for (iX = 1; iX <= 5; iX++) {
                    
					try {
                        if (objEncoding == null) {
                            objRet = new StreamReader(szFileName);
                        } else {
							objRet = new StreamReader(szFileName, objEncoding);
						}

                    } catch(Exception) {
                        objRet = null;
                    }

                    if (objRet != null) {
                        break;
					}

                    Thread.Sleep(300);
                }
            }

			return objRet;
		}

		/// <summary>
		/// Rebuilds a saved request from a replay file and resends it. Only POST is resent; for any
		/// other method the result stays null and counts as a failed try. Success deletes the file;
		/// otherwise the try count rises and the file is rewritten. Past 120 tries the file is
		/// moved to CantSend, so a file saved with TRYS 120 that fails again reaches 121 and is
		/// moved. Returns null when the file cannot be opened or nothing was sent.
		/// </summary>
		public cWebRequestResult ResendFailedRequest(string szFileName)
        {
			cWebRequestResult objWebRequestResult = null;
			StreamReader fs = OpenFileStreamReader(szFileName, Encoding.UTF8);
			
			if (fs != null) {	
				string szLine = "";
				cWebRequestResult objOutInfo = new cWebRequestResult();
				int iTrys = 0;

				objOutInfo.m_szDataToPostUsed = "";
				objOutInfo.m_szMethodUsed = "";
				
				while (szLine != null) {
					szLine = fs.ReadLine();

					if (szLine != null) {
						// Blank lines are skipped until the body has started, so leading blank
						// lines are dropped while blank lines inside the body are kept.
						if (szLine.Length > 0 || objOutInfo.m_szDataToPostUsed.Length > 0) {

							string[] szSplit = szLine.Split('\u0003');

                            // A line with too few fields, such as a HEADER without a value, throws
                            // on the index and is dropped by the catch.
                            try
                            {
                                switch (szSplit[0])
                                {
									case "TRYS":
										iTrys = StringToInt(szSplit[1]);

										break;
									case "URL":
										objOutInfo.m_szURLUsed = szSplit[1];

										break;
									case "HEADER":
										if (objOutInfo.m_objHeaders == null) {
											objOutInfo.m_objHeaders = new cHeaderInfo();
										}

										objOutInfo.m_objHeaders.AddHeader(szSplit[1], szSplit[2]);

										break;
									case "CONTENTTYPE":
										objOutInfo.m_szContentTypeUsed = szSplit[1];

										break;
									case "METHOD":
										objOutInfo.m_szMethodUsed = szSplit[1];

										break;
									case "ACCEPT":
										objOutInfo.m_szAccecptUsed = szSplit[1];

										break;
									default:
										// Body lines are joined with Environment.NewLine,
										// rebuilding the text that WriteLine split.
										objOutInfo.m_szDataToPostUsed = objOutInfo.m_szDataToPostUsed + (objOutInfo.m_szDataToPostUsed.Length > 0 ? Environment.NewLine : "") + szLine;

										break;
								}

							} catch(Exception) {
							}
						}
					}
				}

				CloseStreamReader(ref fs);

                if (objOutInfo.m_szMethodUsed == "POST")
                {
					objWebRequestResult = DoPostRequest(objOutInfo.m_szURLUsed, objOutInfo.m_objHeaders, objOutInfo.m_szDataToPostUsed, objOutInfo.m_szContentTypeUsed, objOutInfo.m_szAccecptUsed);

				}

				// Raised before the success test; a successful resend then resets it to 0, so the
				// move to CantSend never happens on success.
				iTrys += 1;

                bool bResent = false;

                //did not error then delete this log
                if (objWebRequestResult != null && objWebRequestResult.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError) {
                    DeleteFile(szFileName);
                    iTrys = 0;
                    bResent = true;    

                } 
                
                //it is probably never going to send this message
                if (iTrys > 120) {
					MoveFileEx(szFileName, Path.Combine(m_szAppPath + "FailedHttp\\CantSend", Path.GetFileName(szFileName)));
					
				} else if (bResent == false) {
					SaveFailedRequest(objOutInfo, szFileName, iTrys);
				}
			}

			return objWebRequestResult;
		}

		/// <summary>
		/// Replaces DestFileName. Each of up to five tries 300 ms apart deletes the destination and
		/// then moves the source. Returns false when the source does not exist or every try fails.
		/// </summary>
		private bool MoveFileEx(string SourceFileName, string DestFileName)
		{   
			bool bErr;
			int iX;
			string szErr = string.Empty;
		
			bErr = false;

			if (FileExists(SourceFileName) == false) {
				bErr = true;
				szErr = "File: " + SourceFileName + " Does Not Exist For MoveFileEx";

			} else {
				for (iX = 1; iX <=5; iX++) {
					bErr = !DeleteFile(DestFileName);

					if (bErr == false) {
						try {
							File.Move(SourceFileName, DestFileName);
						} catch(Exception e) {
							bErr = true;
							szErr = e.Message;
						}
					}

					if (bErr == false) {
						break;
					}

					Thread.Sleep(300);
				}
			}			
			return (bErr == false);
		}

		/// <summary>
		/// Taken by ref so the caller's reader ends up null; Close and Dispose errors are ignored.
		/// </summary>
		private static void CloseStreamReader(ref StreamReader fs)
		{
			if (fs != null) {
				try {
					fs.Close();
				} catch(Exception) {
				}

				try {
					fs.Dispose();
				} catch(Exception) {				
				}

				fs = null;
			}
		}

        /// <summary>
        /// Sends szDataToPost as UTF-8 and fills a result that also records the URL, headers, body,
        /// content type and accept used, so SaveFailedRequest can write it out. A null body sets no
        /// content length and writes nothing to the request stream. A 301 with a Location header
        /// re-posts the same body there, and that call's result replaces this one; a 301 without
        /// Location becomes an error.
        /// </summary>
        public cWebRequestResult DoPostRequest(string sURL, cHeaderInfo objHeaderInfo, string szDataToPost, string szContentType, string szAccept)
        {
            HttpWebResponse resp = null;
            DateTime dtStart = DateTime.Now;
            cWebRequestResult objRet = new cWebRequestResult();

            byte[] byteArray = null;

            objRet.m_szError = string.Empty;
            objRet.m_szData = string.Empty;
            objRet.m_objHeaders = objHeaderInfo;
            objRet.m_szMethodUsed = "POST";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;
            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            if (szDataToPost != null) {
                byteArray = Encoding.UTF8.GetBytes(szDataToPost);
            }

            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "POST", ref objRet);

            if (m_objWebRequest != null) {
				SendDataStream(byteArray, ref objRet);
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }

            CloseChannels(ref resp);
            DecodeXMLError(ref objRet);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_iStatusCode == HttpStatusCode.MovedPermanently) {
                if (objRet.m_objResponseHeaders != null) {
                    cHeaderInfo.cHeaderInfoRec objHeader = objRet.m_objResponseHeaders.GetHeader("Location");

                    if (objHeader != null) {
                        objRet = DoPostRequest(objHeader.HeaderValue, objHeaderInfo, szDataToPost, szContentType, szAccept);

                    } else {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "URL Moved But No Location";
                    }
                }
            }

            // After a followed redirect, the inner call has already dropped its own request; this
            // clears whatever is left.
            CloseWebRequest();
            return objRet;
        }

        /// <summary>
        /// Shortens an HTML error page held in m_szError to its readable text. Line breaks are
        /// removed, then the text between &lt;body&gt; and &lt;/body&gt; is kept, searched without
        /// regard to case; "&lt;html&gt;&lt;body&gt;Bad request&lt;/body&gt;&lt;/html&gt;" becomes
        /// "Bad request". Without a complete body, the text between &lt;p xmlns=""&gt; and
        /// &lt;/p&gt; is used. If neither is found, the message is left unchanged.
        /// </summary>
        private void DecodeXMLError(ref cWebRequestResult objRet)
        {
			if (objRet.m_szError != null && objRet.m_szError.Length > 0) {

				string szTest = objRet.m_szError;
                string szStart = "<body>";
				string szEnd = "</body>";

				szTest = szTest.Replace("\n", "");
				szTest = szTest.Replace("\r", "");

				// ToLower keeps the length of ASCII text, so positions found in the lowered copy
				// apply to the original.
				int iPos = szTest.ToLower().IndexOf(szStart);

				if (iPos > -1) {
					// Start iPos plus tag length plus 1 (1-based) lands on the first character
					// after the tag.
					string szNew = Strings.Mid(szTest, iPos + szStart.Length + 1);
					
					iPos = szNew.ToLower().IndexOf(szEnd);

					if (iPos > -1) {
						szTest = Strings.Mid(szNew, 1, iPos);
					}
				}

				if (iPos == -1) {

                    string szHTML = szTest;
                    string szStartP = "<p xmlns=\"\">";
                    string szEndP = "</p>";

                    iPos = szHTML.ToLower().IndexOf(szStartP);

					if (iPos > -1) {
                        string szNew = Strings.Mid(szHTML, iPos + szStartP.Length + 1);

                        iPos = szNew.ToLower().IndexOf(szEndP);

						if (iPos > -1) {
							objRet.m_szError = Strings.Mid(szNew, 1, iPos);
						}

                    }
                }
                else
                {
                    objRet.m_szError = szTest;
                }
            }
          }

        /// <summary>
        /// ASCIIEncoding turns every byte above 127 into '?'; a null array gives an empty string.
        /// </summary>
        public string ConvertByteArrayToString(Array arrBytes)
        {
            string szTemp = string.Empty;
            ASCIIEncoding encoding = new ASCIIEncoding();

            if (arrBytes != null) {
                szTemp = encoding.GetString((byte[])arrBytes, 0, arrBytes.Length);
            }
            return szTemp;
        }

        /// <summary>
        /// UTF-8 variant used when the response declares charset=utf-8; a null array gives an empty
        /// string.
        /// </summary>
        public string ConvertByteArrayToString_UTF8(Array arrBytes)
        {
            string szTemp = string.Empty;
            UTF8Encoding encoding = new UTF8Encoding();

            if (arrBytes != null) {
                szTemp = encoding.GetString((byte[])arrBytes, 0, arrBytes.Length);
            }
            return szTemp;
        }

        /// <summary>
        /// Same path as DoPostRequest with method PUT, but szDataToPost must not be null:
        /// Encoding.UTF8.GetBytes throws on null and nothing here catches it. A 301 with Location
        /// repeats the PUT at the new address.
        /// </summary>
        public cWebRequestResult DoPUTRequest(string sURL, cHeaderInfo objHeaderInfo, string szDataToPost, string szContentType, string szAccept)
        {
            HttpWebResponse resp = null;
            byte[] byteArray;
            cWebRequestResult objRet = new cWebRequestResult();

            byteArray = Encoding.UTF8.GetBytes(szDataToPost);
            DateTime dtStart = DateTime.Now;
            objRet.m_szData = string.Empty;
            objRet.m_szError = string.Empty;
            objRet.m_objHeaders = objHeaderInfo;
            objRet.m_szMethodUsed = "PUT";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;
            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "PUT", ref objRet);

            if (m_objWebRequest != null) {
				SendDataStream(byteArray, ref objRet);
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }

            CloseChannels(ref resp);
            DecodeXMLError(ref objRet);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_iStatusCode == HttpStatusCode.MovedPermanently) {
                if (objRet.m_objResponseHeaders != null) {
                    cHeaderInfo.cHeaderInfoRec objHeader = objRet.m_objResponseHeaders.GetHeader("Location");

                    if (objHeader != null) {
                        objRet = DoPUTRequest(objHeader.HeaderValue, objHeaderInfo, szDataToPost, szContentType, szAccept);

                    } else {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "URL Moved But No Location";
                    }
                }
            }

            CloseWebRequest();
            return objRet;
        }

        /// <summary>
        /// PATCH counterpart of DoPUTRequest, with the same non-null body rule and 301 handling.
        /// </summary>
        public cWebRequestResult DoPATCHRequest(string sURL, cHeaderInfo objHeaderInfo, string szDataToPost, string szContentType, string szAccept)
        {
            HttpWebResponse resp = null;
            byte[] byteArray;
            cWebRequestResult objRet = new cWebRequestResult();

            byteArray = Encoding.UTF8.GetBytes(szDataToPost);
            DateTime dtStart = DateTime.Now;
            objRet.m_szData = string.Empty;
            objRet.m_szError = string.Empty;
            objRet.m_objHeaders = objHeaderInfo;
            objRet.m_szMethodUsed = "PATCH";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = szDataToPost;
            objRet.m_szContentTypeUsed = szContentType;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContentType, objHeaderInfo, byteArray, "PATCH", ref objRet);

            if (m_objWebRequest != null) {
                SendDataStream(byteArray, ref objRet);
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }

            CloseChannels(ref resp);
            DecodeXMLError(ref objRet);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_iStatusCode == HttpStatusCode.MovedPermanently) {
                if (objRet.m_objResponseHeaders != null) {
                    cHeaderInfo.cHeaderInfoRec objHeader = objRet.m_objResponseHeaders.GetHeader("Location");

                    if (objHeader != null) {
                        objRet = DoPATCHRequest(objHeader.HeaderValue, objHeaderInfo, szDataToPost, szContentType, szAccept);
                    }
                    else
                    {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "URL Moved But No Location";
                    }
                }
            }

            CloseWebRequest();
            return objRet;
        }

		public int MinTimeout
		{
		    get { return m_iMinTimeOut; }
			set { m_iMinTimeOut = value; }
		}

		/// <summary>
		/// Reads never go below MinTimeout: with the default 10, a stored 0 or 3 reads as 10 and a
		/// stored 30 reads as 30.
		/// </summary>
		public int TimeOutSeconds
		{
		    get {
                if (m_iTimeoutSeconds < MinTimeout) {
                    return MinTimeout;
                }
                return m_iTimeoutSeconds;
			}
		    set {m_iTimeoutSeconds = value;}
		}

		/// <summary>
		/// An explicit value wins. Otherwise it is a fixed prefix followed by the version string,
		/// or empty when there is no version.
		/// </summary>
		public string UserAgent
		{
			get
			{
				if (m_szUserAgent == null)
				{
					if (m_szVersionString != null && m_szVersionString.Length > 0)
					{
						return "PosLink " + m_szVersionString;
					}
					
					return string.Empty;
				}

				return m_szUserAgent;
			}
		    set {m_szUserAgent = value;}
		}

		/// <summary>
		/// Applies per-request settings other than the caller's headers. TimeOutSeconds becomes
		/// both Timeout and ReadWriteTimeout in milliseconds, so 30 gives 30000. The details header
		/// joins CompanyCode, Location and Terminal with ":", leaving out empty parts and terminals
		/// not above 0; company "AB", no location and terminal 4 give "AB:4". No header is sent
		/// when all three are empty, and each setter's errors are ignored separately.
		/// </summary>
		private void SetTimeOut(ref HttpWebRequest objReq)
		{
            if (objReq != null) {
                if (TimeOutSeconds > 0) {
                    try {
                        objReq.Timeout = TimeOutSeconds * 1000;

                    } catch(Exception) {
                    }

                    try {
                        objReq.ReadWriteTimeout = TimeOutSeconds * 1000;

                    } catch(Exception) {
                    }
                }

                if (UserAgent.Length > 0) {
                    try {
                        objReq.UserAgent = UserAgent;

                    } catch(Exception) {
                    }
                }


                string szValue = string.Empty;

                if (CompanyCode.Length > 0) {
                    if (szValue.Length > 0) {
                        szValue = szValue + ":";
                    }

                    szValue = szValue + CompanyCode;
                }

                if (Location.Length > 0) {
                    if (szValue.Length > 0) {
                        szValue = szValue + ":";
                    }

                    szValue = szValue + Location;

                }

                if (Terminal > 0) {
                    if (szValue.Length > 0) {
                        szValue = szValue + ":";
                    }

                    szValue = szValue + Terminal.ToString();
                }

                if (szValue.Length > 0) {
                    try {
                        objReq.Headers.Add("X-Pos-Details", szValue);

                    } catch(Exception) {
                    }
                }
            }
        }

		/// <summary>
		/// Copies the response body into szFileName in 4096-byte blocks. With a positive iNeedBytes
		/// it raises OnProgress with the integer percent (4096 of 10000 bytes gives 40). It stops
		/// once that many bytes are written and marks an error if the final count differs. Without
		/// a known length (0, -1 or null) there is no progress and no size check. A read error ends
		/// the loop with the error recorded; a write error just ends it.
		/// </summary>
		private void StreamToFile(Stream respStream, long? iNeedBytes, string szFileName, ref cWebRequestResult objRet)
        {
            if (respStream != null) {
                FileStream objOut;
                byte[] arrBytes;
                int iNumRead;
                int iBytesWritten;

                iBytesWritten = 0;

                try {
                    objOut = new FileStream(szFileName, FileMode.Create);
                } catch(Exception e) {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                    objRet.m_szError = e.Message;
                    objOut = null;
                }

                if (objOut != null) {
                    arrBytes = new byte[4096];
                    iNumRead = 1;

                    while (iNumRead > 0) {
                        try {
                            iNumRead = respStream.Read(arrBytes, 0, arrBytes.Length);

                        } catch(Exception e) {
                            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                            objRet.m_szError = e.Message;
                            iNumRead = -1;
                        }

                        if (iNumRead > 0) {
                            //if this fails we break out
                            try {
                                objOut.Write(arrBytes, 0, iNumRead);

                                iBytesWritten = iBytesWritten + iNumRead;

                            } catch(Exception) {
                                break;
                            }
                        }

                        // A null nullable long compares false against 0, so an unknown length
                        // never enters this block.
                        if (iNeedBytes > 0) {
                            if (iBytesWritten >= iNeedBytes) {
                                if (OnProgress != null) {
                                    OnProgress(100);
                                }

                                break;
                            }
                            
                            if (OnProgress != null) {
                                OnProgress((int)((iBytesWritten * 100L) / iNeedBytes));
                            }
                        }
                    }
                    
                    objOut.Close();
                }

                // This also catches a file that could not be created, since then nothing was
                // written.
                if (iNeedBytes > 0 && iBytesWritten != iNeedBytes) {
                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;

                    if (objRet.m_szError.Length == 0) {
                        objRet.m_szError = "Failed To Download File";
                    }
                }

                if (objOut != null) {
                    objOut.Dispose();
                    objOut = null;
                }

                // Error text from a failed read goes through the same HTML trimming as the request
                // methods.
                DecodeXMLError(ref objRet);
            }
        }

		/// <summary>
		/// Downloads szURL + szFileOnServer into szLocalPath, named szToLocalFile or, when that is
		/// empty, the server's name. A trailing backslash and slash are added when missing, so
		/// szLocalPath must not be empty, since Strings.Mid throws on start 0. The local file is
		/// deleted first, and the call fails at once if it cannot be. Up to five attempts are made
		/// to get a response, and any final error removes the partial file.
		/// </summary>
		public cWebRequestResult GetFile(string szURL, string szFileOnServer, string szLocalPath, System.Windows.Forms.Label lblText, string szToLocalFile)
        {
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = string.Empty;
            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;

			if (string.IsNullOrEmpty(szToLocalFile)) {
                szToLocalFile = szFileOnServer;
            }

            if (Strings.Mid(szLocalPath, szLocalPath.Length, 1) != "\\") {
                szLocalPath = szLocalPath + "\\";
            }

            if (DeleteFile(szLocalPath + szToLocalFile) == false) {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = "Cannot Delete File: " + szLocalPath + szToLocalFile;
                return objRet;
            }
            
            Stream dataStream = null;
            int iX;
            long? iContentLength = 0;
            HttpWebResponse resp = null;
            WebProxy objProxy = null;

            if (szURL.EndsWith("/") == false) {
                szURL = szURL + "/";
            }

            for (iX = 1; iX <= 5; iX++) {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;

                // The error code is reset before each attempt, so only the last attempt's failure
                // is reported.
                InitWebRequest((szURL + szFileOnServer), string.Empty, string.Empty, null, null, "GET", ref objRet);

                if (m_objWebRequest != null) {
                    if (objProxy != null) {
                        m_objWebRequest.Proxy = objProxy;
                    }

                    HandleResponse(ref resp, ref objRet);

                    if (resp != null) {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;
                        objRet.m_szError = string.Empty;
                        break;
                    }

                    // With the 500 ms wait inside HandleResponse, failed attempts are spaced about
                    // a second apart. When InitWebRequest itself fails, the next attempt follows
                    // at once.
                    Thread.Sleep(500);
                }
            }

            if (resp != null) {
                try {
                    dataStream = resp.GetResponseStream();

                } catch(Exception) {
                    dataStream = null;
                }

                try {
                    // HttpWebResponse reports -1 when the server sends no length, which
                    // StreamToFile treats as unknown.
                    iContentLength = resp.ContentLength;

                } catch(Exception) {
                    iContentLength = 0;
                }

                if (dataStream != null) {
					StreamToFile(dataStream, iContentLength, szLocalPath + szToLocalFile, ref objRet);
                    CloseDataStream(ref dataStream);
                    CloseChannels(ref resp);
                }
            }

            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError) {
                DeleteFile(szLocalPath + szToLocalFile);
            }

            CloseWebRequest();
            return objRet;
        }

		/// <summary>
		/// Runs on the control's thread: called from another thread, it re-invokes itself through
		/// Invoke and ignores failures. A null control does nothing. A value of 0 also resets the
		/// range to 0–100 and shows the bar, so each download starts from an empty bar.
		/// </summary>
		private void UpdateProgressBar(System.Windows.Forms.ProgressBar objControl, int iVal)
		{
            if (objControl != null) {
                if (objControl.InvokeRequired == true) {

                    DelegateUpdateProgressBar objDelegate = new DelegateUpdateProgressBar(UpdateProgressBar);

                    try {
                        objControl.Invoke(objDelegate, new object[] {objControl, iVal});

                    } catch(Exception) {
                    }

                } else {
                    if (iVal == 0) {
                        objControl.Maximum =100;
                        objControl.Minimum = 0;
                        objControl.Visible = true;
                    }

                    objControl.Value = iVal;
                    objControl.Update();
                }
            }
        }

		/// <summary>
		/// Reads the body only when no error has been recorded. It stores the status code, appends
		/// 6144-byte blocks to m_arrBytes and updates the progress bar when the length is known;
		/// with 12288 bytes the first block gives 50. It decodes as UTF-8 when Content-Type
		/// contains charset=utf-8, otherwise as ASCII. A read failure after the first block
		/// discards every byte collected.
		/// </summary>
		private void HandleResponseStream(ref HttpWebResponse resp, ref cWebRequestResult objRet)
        {
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError) {
                if (resp != null) {
                    objRet.m_iStatusCode = resp.StatusCode;

                    Stream dataStream = null;
                    long iCont;
                    byte[] output;
                    int iRead;
                    long iTotalRead;
                    bool bUtf8;

					UpdateProgressBar(ProgressBar, 0);

                    try {
                        dataStream = resp.GetResponseStream();

                    } catch(Exception e) {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = e.Message;
                        dataStream = null;
                    }
                    
                    if (dataStream != null) {
                        iCont = resp.ContentLength;
                        output = new byte[6144];
                        iRead = 0;
                        iTotalRead = 0;
                        bUtf8 = false;

                        // The charset test is done on a lower-cased copy, so "UTF-8" in any case
                        // matches.
                        if (resp.ContentType != null && resp.ContentType.ToLower().IndexOf("charset=utf-8") > -1) {
                            bUtf8 = true;
                        }

                        try {
                            iRead = dataStream.Read(output, 0, output.Length);
                            
                        } catch(Exception e) {
                            iRead = 0;
                            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                            objRet.m_szError = e.Message;
                        }

                        while (iRead > 0) {
                            iTotalRead = iTotalRead + iRead;

                            //no length (chunked) gives no progress
                            if (iCont > 0) {
								UpdateProgressBar(ProgressBar, (int)Math.Round((double)iTotalRead / iCont * 100));
                            }
  
							AddToArray(output, ref objRet.m_arrBytes, iRead);

                            try {
                                iRead = dataStream.Read(output, 0, output.Length);

                            } catch(Exception e) {
                                iRead = 0;
                                objRet.m_arrBytes = null;
                                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                                objRet.m_szError = e.Message;
                            }
                        }

						if (bUtf8 == true) {
                            objRet.m_szData = ConvertByteArrayToString_UTF8(objRet.m_arrBytes);

                        } else {
                            objRet.m_szData = ConvertByteArrayToString(objRet.m_arrBytes);
                        }
                    }

                    CloseDataStream(ref dataStream);
                }
            }
        }

		/// <summary>
		/// Writes the body to the request stream and closes it; m_bWebException marks either
		/// failure. Failing to open the stream also runs SetErrorVars, so TLS and certificate
		/// handling can be switched on for later calls. HandleResponse then sees the recorded error
		/// and does not fetch a response.
		/// </summary>
		private void SendDataStream(byte[] byteArray, ref cWebRequestResult objRet)
		{
			Stream objStream = null;

			if (m_objWebRequest != null) {
				try {
					objStream = m_objWebRequest.GetRequestStream();

				} catch(Exception e) {
					objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
					objRet.m_bWebException = true;
					objRet.m_szError = e.Message;
					SetErrorVars(ref objRet);
					objStream = null;
				}
			}

			if (objStream != null) {
				try {
					if (byteArray != null) {
					objStream.Write(byteArray, 0, byteArray.Length);
				}
				} catch(Exception e) {
					objRet.m_bWebException = true;
					objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
					objRet.m_szError = e.Message;
				}

				CloseDataStream(ref objStream);
			}
		}

		/// <summary>
		/// Gets the response unless an error is already recorded, always waiting 500 ms first. On a
		/// WebException carrying an HTTP response, the status code is kept and the server's body
		/// becomes m_szError, later trimmed by DecodeXMLError. Without one, for instance when the
		/// server cannot be reached, the exception and inner messages are used. An empty result
		/// falls back to the exception message, and SetErrorVars runs on every path.
		/// </summary>
		private void HandleResponse(ref HttpWebResponse resp, ref cWebRequestResult objRet)
		{
			if (m_objWebRequest != null) {
				if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eNoError) {
					Thread.Sleep(500);

					try {
						resp = (HttpWebResponse)m_objWebRequest.GetResponse();

					} catch(WebException e) {
						objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
						
						// e.Response can be null; both the using block and the cast accept null,
						// which leads to the message-only branch.
						using (WebResponse response = e.Response) {
							HttpWebResponse httpResponse = null;

                            try
                            {
                                httpResponse = (HttpWebResponse)response;

							} catch(Exception) {
                                httpResponse = null;
							}

							if (httpResponse != null) {
								objRet.m_iStatusCode = httpResponse.StatusCode;
                                
                                Stream data;

                                try {
									data = response.GetResponseStream();

                                } catch(Exception) {
                                    data = null;
                                }

                                if (data != null) {
									StreamReader reader;

                                    try {
										reader = new StreamReader(data);

                                    } catch(Exception) {
                                        reader = null;
                                    }

                                    if (reader != null) {
                                        try {
                                            objRet.m_szError = reader.ReadToEnd();

                                        } catch(Exception) {
                                            objRet.m_szError = string.Empty;
                                        }

                                        CloseStreamReader(ref reader);
                                    }

                                    try {
                                        data.Close();
										data.Dispose();

                                    } catch(Exception) {
                                    }

                                    data = null;
                                }

                            } else {
								objRet.m_szError = e.Message;

                                if (e.InnerException != null) {
                                    if (e.InnerException.Message != null) {
                                        objRet.m_szError = objRet.m_szError + " " + e.InnerException.Message;
                                    }
                                }
							}
						}

						if (objRet.m_szError == null) {
							objRet.m_szError = e.Message;  
                        } else if (objRet.m_szError.Length == 0) {
                            objRet.m_szError = e.Message;
                        }

                    } catch(Exception e) {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = e.Message;
                    }
                }
            }

            SetErrorVars(ref objRet);
        }

        /// <summary>
        /// Sets diagnostic flags by matching the literal error text, so a differently worded
        /// message sets none. Connection messages set m_bConnectError. Several send and receive
        /// failures set m_bTLSError and call cHttpsCerts.HandleTLS; a trust failure sets
        /// m_bSSLError and calls cHttpsCerts.HandleCert. Timeout, dropped keep-alive and
        /// unsupported media type wording set their own flags. Those two calls change process-wide
        /// settings, so they only help later requests. The longer send messages contain the first
        /// send text, so one error can call HandleTLS twice.
        /// </summary>
        private void SetErrorVars(ref cWebRequestResult objRet)
        {
            if (objRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError) {
                if (objRet.m_szError.IndexOf("Unable to connect to the remote server") > -1) {
                    objRet.m_bConnectError = true;
                }

                if (objRet.m_szError.ToLower().IndexOf("the remote name could not be resolved") > -1) {
                    objRet.m_bConnectError = true;
                }

                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send") > -1) {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                } 

                if (objRet.m_szError.ToLower().IndexOf("a connection that was expected to be kept alive was closed by the server") > -1) {
                    objRet.m_bServerBreakConnection = true;
                }
                           
                //(#4) The underlying connection was closed: An unexpected error occurred on a send;Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.
                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send. Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host") > -1) {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }
                
                //(#4) The underlying connection was closed: An unexpected error occurred on a send. Authentication failed because the remote party has closed the transport stream.
                if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a send. Authentication failed because the remote party has closed the transport stream") > -1) {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                } 

				if (objRet.m_szError.IndexOf("The underlying connection was closed: An unexpected error occurred on a receive. The client and server cannot communicate, because they do not possess a common algorithm") > -1) {
                    objRet.m_bTLSError = true;
                    cHttpsCerts.HandleTLS();
                }
               
                if (objRet.m_szError.IndexOf("The operation has timed out") > -1) {
                    objRet.m_bTimeOut = true;
                }

                if (objRet.m_szError.IndexOf("Could not establish trust relationship for the SSL/TLS secure channel") > -1) {
                    objRet.m_bSSLError = true;
                    cHttpsCerts.HandleCert();
                }
                
                if (objRet.m_szError.IndexOf("Unsupported Media Type") > -1) {
                    objRet.m_bUnsupportedContentType = true; // upsupported content type
                }
            }
        }

        /// <summary>
        /// Copies every response header into m_objResponseHeaders, which is created on the first
        /// header and so stays null when there are none. It clears m_szResponseContent and fills it
        /// from the charset in Content-Type: "text/html; charset=utf-8" splits on ";" to
        /// "charset=utf-8", then on "=" to "utf-8". Location also goes into RedirectUrl, and names
        /// match case-sensitively. Failed responses never reach here, so their headers are not
        /// kept.
        /// </summary>
        private void HandleResponseHeaders(HttpWebResponse resp, ref cWebRequestResult objRet)
        {
            string szVal;
            string[] szLoop;
            string[] arrSplit;

            objRet.m_szResponseContent = string.Empty;

            if (resp != null) {
                if (resp.Headers != null) {
                    foreach (string szKey in resp.Headers.Keys) {
                        if (objRet.m_objResponseHeaders == null) {
                            objRet.m_objResponseHeaders = new cHeaderInfo();
                        }

                        szVal = resp.Headers[szKey];

                        objRet.m_objResponseHeaders.AddHeader(szKey, szVal);

                        if (szKey == "Content-Type") {

                            szLoop = szVal.Split(';');

                            if (szLoop != null) {
                                foreach (string szTemp in szLoop) {
                                    arrSplit = Strings.Trim(szTemp).Split('=');

                                    if (arrSplit != null && arrSplit.Length == 2) {
                                        if (arrSplit[0] == "charset") {
                                            objRet.m_szResponseContent = arrSplit[1];
                                        }
                                    }
                                }
                            }
                        }

                        if (szKey == "Location") {
                            objRet.RedirectUrl = szVal;
                        }
                    }
                }
            }
        }

		/// <summary>
		/// GET counterpart of the request methods; szContent is sent as the request's content type.
		/// Besides following a 301, after dropping the request it follows a 302 Found to
		/// RedirectUrl with the same headers and returns that call's result.
		/// </summary>
		public cWebRequestResult DoGETRequest(string sURL, cHeaderInfo objHeaderInfo, string szContent, string szAccept)
        {
            HttpWebResponse resp = null;
            DateTime dtStart = DateTime.Now;
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = string.Empty;
            objRet.m_szData = string.Empty;
            objRet.m_objHeaders = objHeaderInfo;
			objRet.RedirectUrl = "";
            objRet.m_szMethodUsed = "GET";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = string.Empty;
            objRet.m_szContentTypeUsed = szContent;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContent, objHeaderInfo, null, "GET", ref objRet);

            if (m_objWebRequest != null) {
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }

			CloseChannels(ref resp);
            DecodeXMLError(ref objRet);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_iStatusCode == HttpStatusCode.MovedPermanently) {
                if (objRet.m_objResponseHeaders != null) {
                    cHeaderInfo.cHeaderInfoRec objHeader = objRet.m_objResponseHeaders.GetHeader("Location");

                    if (objHeader != null) {
                        objRet = DoGETRequest(objHeader.HeaderValue, objHeaderInfo, szContent, szAccept);
                    } else {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "URL Moved But No Location";
                    }
                }
            }

            CloseWebRequest();

            // RedirectUrl is empty unless the response carried a Location header.
            if (objRet.m_iStatusCode == HttpStatusCode.Found && objRet.RedirectUrl.Length > 0) {
                objRet = DoGETRequest(objRet.RedirectUrl, objHeaderInfo, szContent, szAccept);
            }

            return objRet;
        }

        /// <summary>
        /// DELETE counterpart of DoGETRequest; only a 301 is followed.
        /// </summary>
        public cWebRequestResult DoDELETERequest(string sURL, cHeaderInfo objHeaderInfo, string szContent, string szAccept)
        {
            HttpWebResponse resp = null;
            DateTime dtStart = DateTime.Now;
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = string.Empty;
            objRet.m_szData = string.Empty;
            objRet.m_objHeaders = objHeaderInfo;
            objRet.m_szMethodUsed = "DELETE";
            objRet.m_szURLUsed = sURL;
            objRet.m_szDataToPostUsed = string.Empty;
            objRet.m_szContentTypeUsed = szContent;
            objRet.m_szAccecptUsed = szAccept;

            InitWebRequest(sURL, szAccept, szContent, objHeaderInfo, null, "DELETE", ref objRet);

            if (m_objWebRequest != null) {
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }

			CloseChannels(ref resp);
            DecodeXMLError(ref objRet);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_iStatusCode == HttpStatusCode.MovedPermanently) {
                if (objRet.m_objResponseHeaders != null) {
                    cHeaderInfo.cHeaderInfoRec objHeader = objRet.m_objResponseHeaders.GetHeader("Location");

                    if (objHeader != null) {
                        objRet = DoDELETERequest(objHeader.HeaderValue, objHeaderInfo, szContent, szAccept);
                    } else {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "URL Moved But No Location";
                    }
                }
            }
            
            CloseWebRequest();

            return objRet; 
        }

        /// <summary>
        /// Elapsed seconds rounded to two decimals, so 1.23456 gives 1.23.
        /// </summary>
        private double GetDuration(DateTime dtStartTime)
		{
			return System.Math.Round((DateTime.Now - dtStartTime).TotalSeconds, 2);
		}

        /// <summary>
        /// Fetches sURL and decodes the bytes as a Bitmap. Transport errors copy the message and
        /// timeout flag. An empty body gives "No Data", and bytes that are not an image give the
        /// decoder's message.
        /// </summary>
        public cGetImageResult GetImage(string sURL)
        {
            cWebRequestResult objRequest;
            cGetImageResult objRet = new cGetImageResult();

            objRequest = DoGETRequest(sURL, null, string.Empty, string.Empty);

            if (objRequest.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError) {
                objRet.m_bError = true;
                objRet.m_bTimeOut = objRequest.m_bTimeOut;
                objRet.m_szError = objRequest.m_szError;

            } else if (objRequest.m_arrBytes != null) {
                MemoryStream objStream = null;

                try {
                    objStream = new MemoryStream();
                    objStream.Write(objRequest.m_arrBytes, 0, objRequest.m_arrBytes.Length);
                    objStream.Position = 0;

                } catch(Exception) {
                    objStream = null;
                }

                if (objStream != null) { 
                    try {
                        objRet.m_objImage = new Bitmap(objStream);

                    } catch(Exception e) {
                        objRet.m_objImage = null;
                        objRet.m_bError = true;
                        objRet.m_szError = e.Message;
                    }
                } else {
                    objRet.m_objImage = null;
                }

                //the bitmap reads its stream for as long as it lives
                if (objRet.m_objImage == null) {
                    // The stream is closed only when no bitmap was made; otherwise it is left open
                    // for the bitmap.
                    CloseMemoryStream(ref objStream);
                }

            } else {
                objRet.m_bError = true;
                objRet.m_szError = "No Data";
            }

            return objRet;
        }

        /// <summary>
        /// Called from another thread to cut short a blocked call. It reaches the request only
        /// between InitWebRequest and CloseWebRequest, and failures are ignored.
        /// </summary>
        public void AbortRequests()
        {
            if (m_objWebRequest != null) {
                try {
                    m_objWebRequest.Abort();

                } catch(Exception) {
                }
            }
        }

        /// <summary>
        /// Posts postData as form-encoded UTF-8 and loads the reply stream as XML into m_objXML. It
        /// writes the body itself rather than through SendDataStream, so a failure opening the
        /// stream lands in the (#2) catch without SetErrorVars. The (#2), (#4) and (#5) prefixes
        /// show which stage failed, and m_szData is never filled here.
        /// </summary>
        public cWebRequestResult SendSOAPAction(string szURL, string postData)
		{
            cWebRequestResult objRet = new cWebRequestResult();

            objRet.m_szError = string.Empty;
            objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eNoError;

			byte[] data = Encoding.UTF8.GetBytes(postData);
			
            InitWebRequest(szURL, string.Empty, "application/x-www-form-urlencoded", null, data, "POST", ref objRet);
			
			Stream objOutStream = null;
			WebResponse objResp = null;

			try {
                if (m_objWebRequest != null)
                {
					try {
						HttpWebResponse resp;

						using (Stream stream = m_objWebRequest.GetRequestStream()) {
							stream.Write(data, 0, data.Length);
						}

						// objResp is still null here, so resp starts null and HandleResponse is
						// what fills it.
						resp = (HttpWebResponse)objResp;
						HandleResponse(ref resp, ref objRet);
						objResp = resp;
						
						if (objResp != null) {
							try {
								objOutStream = objResp.GetResponseStream();

                            } catch(Exception e) {
                                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                                objRet.m_szError = "(#4) " + e.Message;
                                objOutStream = null;
							}
							
							if (objOutStream != null) {
                                // A failed load leaves the document object in m_objXML, so the
                                // console write below still runs for it.
                                objRet.m_objXML = new XmlDocument();

								try {
                                    objRet.m_objXML.Load(objOutStream);

                                } catch(Exception e) {
                                    objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                                    objRet.m_szError = "(#5) XML Load Error - " + e.Message;
								}
								
								CloseDataStream(ref objOutStream);
							}

							objResp.Close();
							objResp = null;
						}

                    } catch(Exception e) {
                        objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                        objRet.m_szError = "(#2) " + e.Message;
					}
				}

            } catch(Exception e) {
                objRet.m_eErrorCode = cWebRequestResult.eNumErrorCodes.eError;
                objRet.m_szError = e.Message;
			}
			
			if (objRet.m_objXML != null) {
                Console.WriteLine(objRet.m_objXML.InnerXml);
			}

            CloseWebRequest();
            return objRet;
		}

		
		/// <summary>
		/// Returns the InnerText of the last element with that tag, since each match overwrites
		/// szVal; two &lt;Id&gt; elements give the second one's text. Empty when there is no match.
		/// </summary>
		public string GetXMLValue(XmlDocument objDoc, string szNode)
		{
			string szVal = string.Empty;
			XmlNodeList objList = objDoc.GetElementsByTagName(szNode);

			if (objList != null) {
				int iX;

				for(iX = 0; iX < objList.Count; iX++) {
					szVal = objList.Item(iX).InnerText;
				}
			}
			
			return szVal;
		}

		/// <summary>
		/// Posts szDataToPost as text/xml in UTF-8, adding a SOAPAction header when one is given;
		/// SOAPAction must not be null, since its Length is read. Unlike the other methods it skips
		/// DecodeXMLError and cuts the error text between upper-case &lt;BODY&gt; and &lt;/BODY&gt;
		/// only, matched case-sensitively. Start iPos+7 (1-based) lands just past the 6-character
		/// tag. When only the opening tag is found, the flattened text is kept whole.
		/// </summary>
		public cWebRequestResult GetSoapData(string sURL, string SOAPAction, string szDataToPost)
        {
            HttpWebResponse resp = null;
            byte[] byteArray;
            cWebRequestResult objRet = new cWebRequestResult();
			
            byteArray = Encoding.UTF8.GetBytes(szDataToPost);
            DateTime dtStart = DateTime.Now;
            objRet.m_szData = string.Empty;
            objRet.m_szError = string.Empty;
            cHeaderInfo objHeader = null;

            if (SOAPAction.Length > 0) {
                objHeader = new cHeaderInfo();
                objHeader.AddHeader("SOAPAction", SOAPAction);
            }
			
			InitWebRequest(sURL, string.Empty, "text/xml; charset=utf-8", objHeader, byteArray, "POST", ref objRet);
			
			if (m_objWebRequest != null) {
				SendDataStream(byteArray, ref objRet);	
                HandleResponse(ref resp, ref objRet);
                HandleResponseStream(ref resp, ref objRet);
                HandleResponseHeaders(resp, ref objRet);
            }
			CloseChannels(ref resp);
            objRet.m_dSeconds = GetDuration(dtStart);

            if (objRet.m_szError != null && objRet.m_szError.Length > 0) {
               string szFlat = objRet.m_szError.Replace("\n", "").Replace("\r", "");
               int iPos = szFlat.IndexOf("<BODY>");

				if (iPos > -1) {
					objRet.m_szError = szFlat;
                    string szBody = Strings.Mid(objRet.m_szError, iPos + 7);
                        
                    iPos = szBody.IndexOf("</BODY>");

					if (iPos > -1) {
						objRet.m_szError = Strings.Mid(szBody, 1, iPos);
					}
				} 
            }

            CloseWebRequest();
            return objRet;
        }

        /// <summary>
        /// Appends the first lBytesToAdd bytes of arrToAdd to arrMain, creating it when null; 0
        /// means the whole buffer. For example, a 6144-byte arrMain plus 1000 bytes is resized to
        /// 7144, and the copy starts at index 6144.
        /// </summary>
        private void AddToArray(byte[] arrToAdd, ref byte[] arrMain, long lBytesToAdd)
		{
		    long lPos = 0;

			if (arrToAdd != null) {
				if (lBytesToAdd == 0) {
					lBytesToAdd = arrToAdd.Length;
				}


				if (lBytesToAdd > 0) {
					if (arrMain != null) {
						lPos = arrMain.Length;
					
					    Array.Resize(ref arrMain, (int)(lPos + lBytesToAdd));
					} else {
						arrMain = new  byte[(int)lBytesToAdd];
					}
					Array.Copy(arrToAdd, 0, arrMain, lPos, lBytesToAdd);
				}
			}
		}

        /// <summary>
        /// Builds a SOAP call from lines and runs it through its own cWebRequest. Lines are kept
        /// between calls, so each DoSoapRequest sends everything added so far.
        /// </summary>
        public class cSoapRequest
        {
            private int m_iTimeoutSeconds;
            private string m_szURL;
            private string m_szAppPath;
            private string m_szSOAPAction;
            private cWebRequest m_objRequest;
            private System.Collections.ArrayList m_arrSoapXMLLines = new System.Collections.ArrayList();
            private string m_szVersionString = string.Empty;

            public cSoapRequest(string szAppPath, int iTimeOutSeconds, string szURL, string szSOAPAction, string szVersionString)
            {
                this.m_iTimeoutSeconds = iTimeOutSeconds;
                this.m_szURL = szURL;
                this.m_szAppPath = szAppPath;
                this.m_szSOAPAction = szSOAPAction;
                m_szVersionString = szVersionString;

                m_objRequest = new cWebRequest(m_szAppPath, m_szVersionString);
            }

            public void AddSoapXMLLine(string szLine)
            {
                m_arrSoapXMLLines.Add(szLine);
            }

            /// <summary>
            /// Joins the lines with no separator, applies the timeout (read back no lower than
            /// MinTimeout), posts, and parses m_szData as XML. A request error passes its message
            /// on, unparseable text gives "Failed To Load XML" and an empty body gives "No Data".
            /// </summary>
            public cSoapResult DoSoapRequest()
            {
                cSoapResult objRet = new  cSoapResult();
                cWebRequestResult objRequestRet;
                string szFileContent = string.Empty;
                
                m_objRequest.TimeOutSeconds = m_iTimeoutSeconds;

                foreach (string szLine in m_arrSoapXMLLines) {
                    szFileContent = szFileContent + szLine;
                }

                objRequestRet = m_objRequest.GetSoapData(m_szURL, m_szSOAPAction, szFileContent);

				if (objRequestRet.m_eErrorCode == cWebRequestResult.eNumErrorCodes.eError) {
                    objRet.m_bError = true;
					objRet.m_szError = objRequestRet.m_szError;
					
				} else if (objRequestRet.m_szData != null) {
                    if (objRequestRet.m_szData.Length > 0) {
                        try {
                            objRet.m_XMLDoc = new XmlDocument();
                            objRet.m_XMLDoc.LoadXml(objRequestRet.m_szData);

                        } catch(Exception) {
                            objRet.m_bError = true;
                            objRet.m_szError = "Failed To Load XML";
                        }

                    } else {
                        objRet.m_bError = true;
                        objRet.m_szError = "No Data";
                    }

                } else {
                    objRet.m_bError = true;
                    objRet.m_szError = "No Data";
                }

                return objRet;
            }

            public class cSoapResult
            {
                public bool m_bError;
                public string m_szError;
                public XmlDocument m_XMLDoc;

                public cSoapResult()
                {
                }
            }
        }

        /// <summary>
        /// One background request. AddThreadRequest fills the public fields, Start runs DoWork on a
        /// new thread, and the owning cWebRequest polls m_bComplete; m_objResult is set when the
        /// call returns.
        /// </summary>
        public class cMultiWebRequest
        {
			public string m_szURL;
            public string m_szKey;
            public cHeaderInfo m_objHeaderInfo;
            public string m_szContent;
			public string m_szAccept;
            public cWebRequestResult m_objResult;
            public bool m_bComplete;
            public Thread m_objThread;
            private int m_iWebCallTimeout;
            private cWebRequest m_objWebRequest;
            public string m_szPostData = "";
            public string m_szType = "";
            private string m_szAppPath = string.Empty;
            private string m_szVersionString = string.Empty;

            /// <summary>
            /// Aborts the running HTTP call first, then the thread, ignoring errors. Clearing
            /// m_objThread makes ThreadStarted false again.
            /// </summary>
            public void Abort()
            {
                try {
                    if (m_objWebRequest != null) {
                        m_objWebRequest.AbortRequests();
                    }
                } catch(Exception) {
                }

                try {
                    if (m_objThread != null) {
                        m_objThread.Abort();
                    }
                } catch(Exception) {
                }

                m_objThread = null;
            }

            /// <summary>
            /// True once Start has created a thread, even after the thread ends; false again after
            /// Abort.
            /// </summary>
            public bool ThreadStarted
            {
                get {
                    if (m_objThread == null) {
                        return false;
                    } else {
                        return true;
                    }
                }
            }

            /// <summary>
            /// The parameters are stored on every call, but the thread is created only once. A new
            /// Thread is a foreground thread by default, so an unfinished call keeps the process
            /// alive until it ends.
            /// </summary>
            public void Start(int iWebCallTimeout, string szAppPath, string szVersionString)
            {
                this.m_iWebCallTimeout = iWebCallTimeout;
                m_szAppPath = szAppPath;
                m_szVersionString = szVersionString;

                if (m_objThread == null) {
                    m_objThread = new Thread(new ThreadStart(DoWork));
                    m_objThread.Start();
                }
            }

            /// <summary>
            /// Each worker makes its own cWebRequest, because one instance's m_objWebRequest can
            /// hold only one call. Any type other than "POST" runs as GET. m_bComplete is set on
            /// success and on exception; after an exception m_objResult stays null.
            /// </summary>
            private void DoWork()
            {
                try {
                	m_bComplete = false;

                	m_objWebRequest = new cWebRequest(m_szAppPath, m_szVersionString);

					// A timeout of 0 or less keeps the new instance's TimeOutSeconds, which reads
					// as MinTimeout.
					if (m_iWebCallTimeout > 0) {
						m_objWebRequest.TimeOutSeconds = m_iWebCallTimeout;
					}

                	if (this.m_szType == "POST") {
                		m_objResult = m_objWebRequest.DoPostRequest(this.m_szURL, this.m_objHeaderInfo, this.m_szPostData, this.m_szContent, this.m_szAccept);
                	} else {
                		m_objResult = m_objWebRequest.DoGETRequest(this.m_szURL, this.m_objHeaderInfo, this.m_szContent, this.m_szAccept);
                	}

                	m_bComplete = true;
                } catch(Exception) {
                    m_bComplete = true;
                }
            }
        }

        /// <summary>
        /// Result of GetDirections: the steps in order, route totals in meters and seconds, the
        /// service status and any error text.
        /// </summary>
        public class cGetDirectionsResult
        {
            public cDirectionResult[] m_arrDirections;
            public eNumErrorCodes m_eErrorCode;
            private string m_szError;
            public double m_dTotalMeters;
            public double m_dTotalSeconds;
            private string m_szStatus;

            /// <summary>
            /// Appends a step, growing the array by one, and turns its HTML instructions into plain
            /// lines in m_szInstructions. Bold tags and &lt;/div&gt; are removed and &amp;amp; is
            /// decoded. Then the first &lt;div ...&gt; opening tag, and every identical copy of it,
            /// becomes character 3, and the text is split there. "Turn
            /// &lt;b&gt;left&lt;/b&gt;&lt;div class=\"x\"&gt;Then stop&lt;/div&gt;" becomes ["Turn
            /// left", "Then stop"]. m_szHTMLInstructions must not be null.
            /// </summary>
            public void AddDirection(cDirectionResult objDirection)
            {
                int iX;
                string szTemp;
                string szDivTag;
                int iPosStart;
                int iPos;

                if (m_arrDirections == null) {
                    iX = 0;

                } else {
                    iX = m_arrDirections.Length; 
                }
                
                if (iX == 0) {
                    m_arrDirections = new cDirectionResult[(iX +1)];
                } else {
                    Array.Resize(ref m_arrDirections, iX + 1);
                }

                szTemp = objDirection.m_szHTMLInstructions;
                szTemp = szTemp.Replace("<b>", "");
                szTemp = szTemp.Replace("</b>", "");
                szTemp = szTemp.Replace("</div>", "");

                szTemp = szTemp.Replace("&amp;", "&");

                iPosStart = szTemp.IndexOf("<div");

                if (iPosStart > -1) {
                    szDivTag = string.Empty;

                    // Collects the tag text up to and including its first '>'.
                    for(iPos = iPosStart; iPos < szTemp.Length; iPos++) {
                        szDivTag = szDivTag + szTemp[iPos];

                        if (szTemp[iPos] == '>') {
                            break;
                        }
                    }

                    if (szDivTag.Length > 0) {
                        szTemp = szTemp.Replace(szDivTag, "\x3");
                    }
                }

                objDirection.m_szInstructions = szTemp.Split('\x3');

                m_arrDirections[iX] = objDirection;
            }

			public string ErrorMessage
			{
				get
				{
					if (m_szError == null) {
						return string.Empty;
					}
					
					return m_szError;
				}
				
				set
				{
					m_szError = value;
				}
			}

			public string Status
			{
				get
				{
					if (m_szStatus == null) {
						return string.Empty;
					}
					
					return m_szStatus;
				}
				
				set
				{	
					m_szStatus = value;
				}
			}

            public double TotalMiles
            {
                // Meters times 0.000621371, rounded to one decimal: 16093 meters gives 10.0.
                get { return System.Math.Round((m_dTotalMeters * 0.000621371), 1); }
            }

            public double TotalMins
            {
                // Seconds times 0.0166667, about 1/60, rounded to one decimal: 150 seconds gives
                // 2.5.
                get { return System.Math.Round((m_dTotalSeconds * 0.0166667), 1); }
            }

            public enum eNumErrorCodes
            {
                eNoError,
                eError
            }

            public class cDirectionResult
            {
                public string m_szHTMLInstructions;
                public string[] m_szInstructions;
                public double m_dMeters;
                public string m_szTravelMode;
                public double m_dDurationSeconds;
                public string m_szManeuver;

                public double Miles
                {
                    get { return System.Math.Round((m_dMeters * 0.000621371), 1); }
                }

                public double Mins
                {
                    get { return System.Math.Round((m_dDurationSeconds * 0.0166667), 1); }
                }
            }
        }

        /// <summary>
        /// Outcome of one call plus a record of what was sent. m_eErrorCode starts as eNoError, the
        /// first member. The string fields start empty, so the Length and IndexOf checks elsewhere
        /// do not meet null.
        /// </summary>
        public class cWebRequestResult
        {
            public enum eNumErrorCodes
            {
                eNoError,
                eError
            }

            public enum eStatus
            {
                eOK,
                eFileNotFound,
                eFailedToDeleteLocalFile = 3,
                eFailedToDownLoadAllBytes = 4
            }

            public XmlDocument m_objXML;
            public eNumErrorCodes m_eErrorCode;
            public string m_szError = string.Empty;
            public bool m_bWebException;
            public string m_szData = string.Empty;
            public byte[] m_arrBytes;
            public bool m_bHeadersOK;
            public double m_dSeconds;
            /// <summary>
            /// Set from a successful response or from the HTTP response inside a WebException; it
            /// stays 0 when no response arrived.
            /// </summary>
            public HttpStatusCode m_iStatusCode;
            public bool m_bConnectError;
            public bool m_bTimeOut;
            public bool m_bSSLError;
            public bool m_bTLSError;
            public bool m_bServerBreakConnection;
            public bool m_bUnsupportedContentType;
            public string RedirectUrl { get; set; } = string.Empty;

            public cHeaderInfo m_objHeaders;
            public cHeaderInfo m_objResponseHeaders;

            /// <summary>
            /// Charset taken from the response Content-Type, for example "utf-8"; empty when
            /// absent.
            /// </summary>
            public string m_szResponseContent = string.Empty;

            /// <summary>
            /// These fields are the replay record that SaveFailedRequest writes and
            /// ResendFailedRequest reads back.
            /// </summary>
            public string m_szMethodUsed = string.Empty;
            public string m_szURLUsed = string.Empty;
            public string m_szDataToPostUsed = string.Empty;
            public string m_szContentTypeUsed = string.Empty;
            public string m_szAccecptUsed = string.Empty;

            /// <summary>
            /// True when either a TLS failure or a certificate trust failure was detected.
            /// </summary>
            public bool TLSorSSLError
            {
                get {
                    if (m_bTLSError == true) {
                        return true;
                    }

                    if (m_bSSLError == true) {
                        return true;
                    }

                    return false;
                }
            }
        }

        public class cGetImageResult
        {
            public bool m_bError;
            public string m_szError = string.Empty;
            public bool m_bTimeOut;
            public Image m_objImage;
            public double m_dSeconds;
            public HttpStatusCode m_iStatusCode;
        }

        public class cGetOauthAccessTokenResult
        {
            public bool m_bError;
            public string m_szError;
            public string m_szToken;
            public DateTime m_dtExpireDate;
            public string m_szData;
        }

        /// <summary>
        /// One listing row accepted by GetFiles.
        /// </summary>
        public class cFileInfo
        {
            public string m_szFileName;
            public long m_lSize;
            public DateTime m_dtDateTime;
        }

        public class cGetFilesResult
        {
            public bool m_bError;
            public string m_szError = string.Empty;
            public cFileInfo[] m_arrFiles;
        }
        
        /// <summary>
        /// Ordered header list; duplicates are allowed and kept in the order added.
        /// </summary>
        public class cHeaderInfo
		{
            public System.Collections.ArrayList m_arrHeaders = new System.Collections.ArrayList();

            public void ClearHeaders()
			{
				m_arrHeaders.Clear();
			}

			public void AddHeader(string szName, string szVal)
			{
                m_arrHeaders.Add(new cHeaderInfoRec(szName, szVal));
			}

			/// <summary>
			/// Returns the first header whose name matches without regard to case, or null.
			/// </summary>
			public cHeaderInfoRec GetHeader(string szName)
			{
                if (m_arrHeaders != null) {
                    foreach (cHeaderInfoRec objHeader in m_arrHeaders) {
                        if (objHeader.HeaderName.ToLower() == szName.ToLower()) {
							return objHeader;
						}
					}
				}

				return null;
			}

			/// <summary>
			/// Adds each header to the request. A header the collection refuses makes the result
			/// false, but the rest are still added.
			/// </summary>
			public bool InitHeaders(ref HttpWebRequest objReq)
			{
				bool bRet = true;

				if (objReq != null) {
					if (m_arrHeaders.Count > 0) {
						foreach (cHeaderInfoRec objRec in m_arrHeaders) {
							if (objRec != null) {
								try {
									objReq.Headers.Add(objRec.HeaderName, objRec.HeaderValue);
									
								} catch(Exception) {
									bRet = false;
								}
							}
						}
					}
				}
				
				return bRet;
			}

			/// <summary>
			/// Read-only name and value pair; null values read back as empty strings.
			/// </summary>
			public class cHeaderInfoRec
			{
				private string m_szName;
				private string m_szVal;

				public string HeaderValue
				{
				    get {
						if (m_szVal == null) {
							return string.Empty;
						}
					    
						return m_szVal;
					}
				}

				public string HeaderName
				{
				    get {
						if (m_szName == null) {
							return string.Empty;
						}
					    
						return m_szName;
					}
				}

				public cHeaderInfoRec(string szName, string szVal)
				{
					m_szName = szName;
					m_szVal = szVal;
				}
			}
		}
    }
}
