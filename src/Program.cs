/*
 * Hosts the service class ServicePhoneSearch at a base URL, which is the first command-line
 * argument or a localhost default. Main starts the host and then blocks its thread, and Starte
 * returns the opened host so tests can run it in-process.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading;

namespace mellaNex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string myBaseUrl = args.Length > 0 ? args[0] : "http://localhost:8080/";
            Starte(myBaseUrl);
            Console.WriteLine("Phonesearch listening on " + myBaseUrl);
            // The host serves on its own threads, so without this block Main would return and the
            // process would end.
            Thread.Sleep(Timeout.Infinite);
        }

        public static WebServiceHost Starte(string myBaseUrl)
        {
            WebServiceHost myHost = new WebServiceHost(typeof(ServicePhoneSearch), new Uri(myBaseUrl));
            WebHttpBinding myBinding = new WebHttpBinding();
            myBinding.ContentTypeMapper = new RawContentTypeMapper();      // GetDataPost liest den Body als Stream
            // An empty relative address puts the endpoint at the base URL itself.
            myHost.AddServiceEndpoint(typeof(IServicePhoneSearch), myBinding, "");
            // Endpoints must be added before Open, because an opened host no longer accepts new
            // ones.
            myHost.Open();
            return myHost;
        }

        private class RawContentTypeMapper : WebContentTypeMapper
        {
            /// <summary>
            /// Mapping every content type, including application/json, to Raw keeps WCF from
            /// deserializing the body itself.
            /// </summary>
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }
    }
}
