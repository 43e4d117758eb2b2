/*
 * Handles a JSON POST that carries an app id and a phone number, and answers with a link built on
 * the configured base URL for the matching record. GetDataPost first calls LeseXmlDatei, which
 * fills the instance fields with interface credentials, URLs and logging settings from an XML file
 * in the base directory; later steps read those fields, so that call must come first. It then
 * checks the app id, builds an XML query with ErzeugeInterface, and CallInterface posts the query
 * to the interface URL and turns the reply into a link. Failures become an HTTP status plus the
 * error text in the response's Url.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;
using System.Text;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace mellaNex
{
    public class ServicePhoneSearch : IServicePhoneSearch
    {
        /// <summary>
        /// Raw configuration strings as read by LeseXmlDatei; the numeric ones are converted when
        /// GetDataPost applies them to the log.
        /// </summary>
        string myLogging, myLogMaxSize, myLogMaxBackups;
        string myInterfaceUrl;
        string myErrText;
        string myCrmUrl;
        bool boolLogging;
        /// <summary>
        /// Also passed as CallInterface's out argument, so that method's writes to this field and
        /// to its parameter go to the same variable.
        /// </summary>
        int myErrNo;
        string myUser;
        string myPasswort;
        /// <summary>
        /// Count of LinkType elements in the latest interface reply.
        /// </summary>
        int myListcount;

        /// <summary>
        /// Captured when the instance is created; CallInterface sets statuses through this field,
        /// while GetDataPost uses its own local.
        /// </summary>
        WebOperationContext context = WebOperationContext.Current;
        public myResponse GetDataPost(Stream streamdata)
        {
            string myOutputFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"phonesearch_log.txt");
            // Logging starts on, with a 3 MB limit and 3 archives, so that a configuration failure
            // can still be written; the settings from the file replace these once LeseXmlDatei
            // succeeds.
            MeinLogfile myOutputFile = new MeinLogfile(true, myOutputFileName, "3", "3");
            WebOperationContext context = WebOperationContext.Current;
            string tempSoapResult;

            try
            {
                tempSoapResult = LeseXmlDatei();
                // LeseXmlDatei returns an empty string on success and an error text otherwise; a
                // failure ends the request with 500 and that text as Url.
                if (tempSoapResult != "")
                {
                    myErrNo = -1;
                    myErrText = "LeseXmlDatei: " + tempSoapResult;
                    myOutputFile.WriteLine("Phonesearch POST" + myErrText);
                    context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    myResponse errorResult = new myResponse
                    {
                        Url = tempSoapResult
                    };
                    return errorResult;
                }
                // Unlike the constructor, these assignments are not clamped: MAX_SIZE_MB "2" gives
                // 2097152 bytes, and non-numeric text throws into the 400 branch.
                myOutputFile.MaxSize = Convert.ToInt32(myLogMaxSize) * 1048576L;
                myOutputFile.MaxBackups = Convert.ToInt32(myLogMaxBackups);
                myOutputFile.Logging = boolLogging;
                // The body is read whole and logged before parsing; invalid JSON makes
                // JObject.Parse throw, and the request ends in the 400 branch.
                StreamReader reader = new StreamReader(streamdata);
                string myStreamText = reader.ReadToEnd();
                myOutputFile.WriteLine(myStreamText);
                reader.Close();
                reader.Dispose();
                JObject myStreamObject = JObject.Parse(myStreamText);

                myOutputFile.WriteLine("-------------------------------------------------------------------------------");
                myOutputFile.WriteLine("Phonesearch POST");
                myOutputFile.WriteLine(DateTime.Now.ToString("MM/dd/yyyy h:mm tt"));
                myOutputFile.WriteLine("Base Directory : " + AppDomain.CurrentDomain.BaseDirectory);
                myOutputFile.WriteLine("CRM Directory : " + myCrmUrl);
                myOutputFile.WriteLine("Interface Directory : " + myInterfaceUrl);
                myOutputFile.WriteLine("User : " + myUser);
                myOutputFile.WriteLine("Password : ********");
                myOutputFile.WriteLine("-------------------------------------------------------------------------------");
                myOutputFile.WriteLine(myStreamObject.ToString());
                myOutputFile.WriteLine("-------------------------------------------------------------------------------");

                string myToken = string.Empty;
                string myAppId = string.Empty;
                string myPhonenumber = string.Empty;

                // A missing app_id key makes the indexer return null, so ToString throws and the
                // catch answers 400. The single & evaluates both comparisons, and the value is
                // kept only when it is neither empty nor the text "null".
                myToken = myStreamObject["app_id"].ToString();
                if (myToken != "" & myToken != "null")
                {
                    myAppId = myToken;
                }
                // Any app id other than this fixed literal is refused with 401 before the
                // interface is contacted.
                if (myAppId != "YOUR-APP-ID")      // 18.05.2022:  einfache Authentifizierung
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    context.OutgoingResponse.StatusDescription = "Authorization failed";
                    myResponse errorResult = new myResponse
                    {
                        Url = "Authorization failed"
                    };
                    return errorResult;
                }
                // As with app_id, a missing key throws; an empty or "null" value leaves
                // myPhonenumber empty, and the query is still sent with it.
                myToken = myStreamObject["phonenumber"].ToString();
                if (myToken != "" & myToken != "null")
                {
                    myPhonenumber = myToken;
                }

                string myBody = ErzeugeInterface(myPhonenumber);
                myOutputFile.WriteLine("---UPDATE phonesearch-------------------------------------------------------------------");
                // The query embeds the password, so it is masked before the body is logged.
                myOutputFile.WriteLine(string.IsNullOrEmpty(myPasswort) ? myBody : myBody.Replace(myPasswort, "********"));
                myOutputFile.WriteLine("-------------------------------------------------------------------------------");

                string myUrl = string.Empty;
                // CallInterface returns an empty string and sets myUrl on success; on error it
                // returns a message and sets myErrNo to -1, which here answers 502 with the
                // message as Url.
                tempSoapResult = CallInterface(myBody, out myErrNo, out myUrl, myOutputFile);
                myOutputFile.WriteLine("call aurea Interface ---------------------------------------------");
                myOutputFile.WriteLine(tempSoapResult);
                myOutputFile.WriteLine("-------------------------------------------------------------------------------");
                myErrText = "CallInterface: " + tempSoapResult;
                if (myErrNo != 0)
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.BadGateway;
                    myUrl = tempSoapResult;
                }
                myResponse myResult = new myResponse
                {
                    Url = myUrl
                };

                // Serialized only for the log; the service framework serializes the returned
                // object itself, following the contract's JSON format.
                string jsonDatastream = JsonConvert.SerializeObject(myResult);
                myOutputFile.WriteLine("JSON String:");
                myOutputFile.WriteLine(jsonDatastream);
                return myResult;
            }
            catch (Exception ex)
            {
                // Any exception above, including JSON, key and conversion errors, ends here with
                // 400 and the message as both status description and Url.
                myOutputFile.WriteLine("GetDataPost Exception: " + ex.Message);
                myErrText = "GetDataPostPhonesearch Exception: " + ex.Message;
                context.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                context.OutgoingResponse.StatusDescription = ex.Message;
                myResponse myResult = new myResponse
                {
                    Url = ex.Message
                };
                return myResult;
            }
        }

        /// <summary>
        /// Reads the configuration file into the instance fields and returns an empty string. It
        /// returns an error text instead if loading fails or an expected child element is missing,
        /// because SelectSingleNode then returns null. With several matching nodes, the last one
        /// wins.
        /// </summary>
        public string LeseXmlDatei()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talnodor_phonesearch.xml"));
                XmlNodeList nodeList;
                nodeList = doc.DocumentElement.SelectNodes("/root/AUREA_INTERFACE");
                foreach (XmlNode node in nodeList)
                {
                    myUser = node.SelectSingleNode("INTERFACE_USER").InnerText;
                    myPasswort = node.SelectSingleNode("INTERFACE_PASSWORD").InnerText;
                    myInterfaceUrl = node.SelectSingleNode("INTERFACEURL").InnerText;
                    myCrmUrl = node.SelectSingleNode("CRMURL").InnerText;
                }
                nodeList = doc.DocumentElement.SelectNodes("/root/LOGGING");
                foreach (XmlNode node in nodeList)
                {
                    myLogging = node.SelectSingleNode("LOGGING_ON").InnerText;
                    myLogMaxSize = node.SelectSingleNode("MAX_SIZE_MB").InnerText;
                    myLogMaxBackups = node.SelectSingleNode("MAX_BACKUPS").InnerText;
                }
                // Only the exact text "1" turns logging on; a missing LOGGING node leaves
                // myLogging null and logging off.
                boolLogging = false;
                if (myLogging == "1")
                {
                    boolLogging = true;
                }
                return "";
            }
            catch (Exception ex)
            {
                return "LeseXmlDatei: " + ex.Message;
            }
        }
        /// <summary>
        /// Builds the XML query text sent to the interface: the credentials as attributes of the
        /// request element, table TN with KP and FI nested under it, a condition that TN's TelEmail
        /// field equals the phone number, and the field list to return for each table. An exception
        /// is returned as text in place of the body.
        /// </summary>
        public string ErzeugeInterface(string phonenumber)
        {
            try
            {
                StringBuilder myReturnString = new StringBuilder();
                myReturnString.Append("<?xml version=\"1.0\"?>");
                myReturnString.AppendLine();
                myReturnString.Append("<request user='" + myUser + "' pwd='" + myPasswort + "'>");
                myReturnString.AppendLine();
                myReturnString.Append("<query name=\"Get TN from NICE\">");
                myReturnString.AppendLine();
                myReturnString.Append("<tables>");
                myReturnString.AppendLine();
                myReturnString.Append("<table tablename=\"TN\">");
                myReturnString.AppendLine();
                myReturnString.Append("<table tablename=\"KP\"/>");
                myReturnString.AppendLine();
                myReturnString.Append("<table tablename=\"FI\"/>");
                myReturnString.AppendLine();
                myReturnString.Append("</table>");
                myReturnString.AppendLine();
                myReturnString.Append("</tables>");
                myReturnString.AppendLine();
                myReturnString.Append("<condition>");
                myReturnString.AppendLine();
                // SecurityElement.Escape replaces XML special characters, so "1 & 2" goes in as "1
                // &amp; 2" and cannot break the attribute.
                myReturnString.Append("<cond tablename=\"TN\" fieldname=\"TelEmail\" op=\"=\" value=\"" + System.Security.SecurityElement.Escape(phonenumber) + "\"/>");
                myReturnString.AppendLine();
                myReturnString.Append("</condition>");
                myReturnString.AppendLine();
                myReturnString.Append("<fields tablename=\"TN\" fields=\"0,1,2,3,4,9,17,18\" extkey=\"true\"/>");
                myReturnString.AppendLine();
                myReturnString.Append("<fields tablename=\"KP\" fields=\"0,2,3,6,45,46,47,48,141,142\" extkey=\"true\"/>");
                myReturnString.AppendLine();
                // RecNo, Ld, AbNam, Staat, Plz
                myReturnString.Append("<fields tablename=\"FI\" fields=\"0,1,19,2,5\" extkey=\"true\"/>");
                myReturnString.AppendLine();
                myReturnString.Append("</query>");
                myReturnString.AppendLine();
                myReturnString.Append("</request>");
                return myReturnString.ToString();
            }
            catch (Exception ex)
            {
                return "ErzeugeInterfacel: " + ex.Message;
            }
        }

        /// <summary>
        /// Posts the query and maps the reply to a link in myUrl. Returns an empty string once the
        /// reply is handled, whether or not a link was set, and an error text otherwise.
        /// </summary>
        public string CallInterface(string Bodytext, out int MyErrno, out string myUrl, MeinLogfile myOutputFile)
        {
            MyErrno = 0;
            myUrl = string.Empty;

            string myInfobereich = string.Empty;
            string myGroup = string.Empty;
            string myNumber = string.Empty;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myInterfaceUrl);
                // ContentLength must be the UTF-8 byte count, not the string length, because
                // characters like "ü" take two bytes.
                byte[] content = Encoding.UTF8.GetBytes(Bodytext);
                request.ContentType = "text/xml; encoding='utf-8'";
                request.ContentLength = content.Length;
                request.Method = "POST";
                System.IO.Stream PostStream = request.GetRequestStream();
                PostStream.Write(content, 0, content.Length);
                PostStream.Close();
                // HttpWebRequest throws a WebException for error statuses, so those reach the
                // catch; the non-OK branch below only sees other statuses that return normally.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode.ToString() == "OK")
                {
                    System.IO.Stream receiveStream = response.GetResponseStream();
                    string responseString = new System.IO.StreamReader(receiveStream).ReadToEnd();
                    response.Close();
                    myOutputFile.WriteLine("CallInterface: " + responseString);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(responseString);
                    XmlNodeList Nodes;

                    Nodes = doc.GetElementsByTagName("LinkType");           // Infobereich
                    myListcount = Nodes.Count;
                    myOutputFile.WriteLine("telefon count: " + myListcount.ToString());

                    // Zero hits and several hits both lead to a multi-select KP search URL instead
                    // of a direct link, and both are still reported as success.
                    if (myListcount != 1)
                    {
                        myUrl = myCrmUrl + "/search?" +
                            "searchAndListName=KP" +
                            "&selectionMode=multi" +
                            "&defaultFieldValues=Inactive%3Afalse" +
                            "&_action=ID_NET_PERSON_SEARCH" +
                            "";
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        context.OutgoingResponse.StatusDescription = "OK";
                        return "";
                    }
                    // With exactly one hit this loop runs once; the group and number loops below
                    // take the last value in the same way.
                    foreach (XmlNode node2 in Nodes)
                    {
                        myInfobereich = node2.InnerXml;
                        myOutputFile.WriteLine("infobereich: " + myInfobereich);
                    }
                    // A CP hit reads KpGrp and KpNo and links to tree view FI with uid KP;<hexId>,
                    // where %3B is the encoded semicolon. For example, group 5 and number 1234
                    // give uid=KP%3Bx00000005000004D2.
                    if (myInfobereich == "CP")      // Person
                    {
                        XmlNodeList myGroupNode;
                        XmlNodeList myNumberNode;

                        myGroupNode = doc.GetElementsByTagName("KpGrp");            // Staat
                        foreach (XmlNode node2 in myGroupNode)
                        {
                            myGroup = node2.InnerXml;
                            myOutputFile.WriteLine("KpGrp: " + myGroup);
                        }
                        myNumberNode = doc.GetElementsByTagName("KpNo");
                        foreach (XmlNode node2 in myNumberNode)
                        {
                            myNumber = node2.InnerXml;
                            myOutputFile.WriteLine("KPNo: " + myNumber);
                        }
                        // Convert.ToUInt16 throws on an empty or non-numeric group, for example
                        // when the element is absent, and the catch returns that as an error.
                        UpdateId myUid = new UpdateId(Convert.ToUInt16(myGroup), Convert.ToInt32(myNumber));
                        myUrl = myCrmUrl + "/tree?" +
                            "treeViewName=FI" +
                            "&uid=KP%3B" + myUid.hexId +
                            "";
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        context.OutgoingResponse.StatusDescription = "OK";
                        myOutputFile.WriteLine("hexid : " + myUid.hexId);
                        myOutputFile.WriteLine("URL : " + myUrl);
                    }
                    // An FI hit does the same with CoGrp and CoNo and a uid FI;<hexId>, without a
                    // tree view name. Any other value leaves myUrl empty and still returns
                    // success.
                    if (myInfobereich == "FI")      // Firma
                    {
                        XmlNodeList myGroupNode;
                        XmlNodeList myNumberNode;

                        myGroupNode = doc.GetElementsByTagName("CoGrp");            // Staat
                        foreach (XmlNode node2 in myGroupNode)
                        {
                            myGroup = node2.InnerXml;
                        }
                        myNumberNode = doc.GetElementsByTagName("CoNo");
                        foreach (XmlNode node2 in myNumberNode)
                        {
                            myNumber = node2.InnerXml;
                        }
                        UpdateId myUid = new UpdateId(Convert.ToUInt16(myGroup), Convert.ToInt32(myNumber));
                        myUrl = myCrmUrl + "/tree?" +
                            "uid=FI%3B" + myUid.hexId +
                            "";
                        context.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                        context.OutgoingResponse.StatusDescription = "OK";
                        myOutputFile.WriteLine("Infobereich : " + myInfobereich);
                        myOutputFile.WriteLine("CoGrp : " + myGroup);
                        myOutputFile.WriteLine("CoNo : " + myNumber);
                        myOutputFile.WriteLine("hexid : " + myUid.hexId);
                        myOutputFile.WriteLine("URL : " + myUrl);
                    }
                    return "";
                }
                // Reached for a non-OK status that did not throw; the -1 in the shared field makes
                // the caller answer 502.
                string myStatus = response.StatusCode.ToString();
                response.Close();
                myErrNo = -1;
                return "Interface returns code: " + myStatus;
            }
            catch (Exception e)
            {
                myErrNo = -1;
                return "CallInterface: " + e.Message;
            }
        }
    }
}
