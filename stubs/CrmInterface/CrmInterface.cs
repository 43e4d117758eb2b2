// Stand-in for the CRM's XML interface, which can't be had here.
// It answers each request with the TN records of records.xml that meet all of its conditions.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace mellaNex.Stubs
{
    public class CrmInterface
    {
        public static void Main(string[] args)
        {
            string myBaseUrl = args.Length > 0 ? args[0] : "http://localhost:8081/";
            Starte(myBaseUrl);
            Console.WriteLine("CRM interface stand-in listening on " + myBaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Starte(string myBaseUrl)
        {
            HttpListener myListener = new HttpListener();
            myListener.Prefixes.Add(myBaseUrl);
            myListener.Start();
            myListener.BeginGetContext(Beantworte, myListener);
            return myListener;
        }

        private static void Beantworte(IAsyncResult myAsyncResult)
        {
            HttpListener myListener = (HttpListener)myAsyncResult.AsyncState;
            HttpListenerContext myContext = myListener.EndGetContext(myAsyncResult);
            myListener.BeginGetContext(Beantworte, myListener);

            XmlDocument myAnfrage = new XmlDocument();
            using (StreamReader reader = new StreamReader(myContext.Request.InputStream))
            {
                myAnfrage.LoadXml(reader.ReadToEnd());
            }
            XmlDocument myDaten = new XmlDocument();
            myDaten.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "records.xml"));

            StringBuilder myAntwort = new StringBuilder("<response>");
            foreach (XmlNode myRecord in myDaten.DocumentElement.SelectNodes("TN"))
            {
                bool myTreffer = true;
                foreach (XmlNode myCond in myAnfrage.SelectNodes("//cond[@tablename='TN']"))
                {
                    XmlNode myFeld = myRecord.SelectSingleNode(myCond.Attributes["fieldname"].Value);
                    if (myFeld == null || myFeld.InnerText != myCond.Attributes["value"].Value)
                    {
                        myTreffer = false;
                    }
                }
                if (myTreffer)
                {
                    myAntwort.Append(myRecord.OuterXml);
                }
            }
            myAntwort.Append("</response>");

            byte[] content = Encoding.UTF8.GetBytes(myAntwort.ToString());
            myContext.Response.ContentType = "text/xml; charset=utf-8";
            myContext.Response.ContentLength64 = content.Length;
            myContext.Response.OutputStream.Write(content, 0, content.Length);
            myContext.Response.Close();
        }
    }
}
