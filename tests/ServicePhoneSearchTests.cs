/*
 * Runs end-to-end tests against the service hosted in-process on port 8090, with the CRM interface
 * stub on port 8081 answering its lookups. Starte runs once from the static field initializer, so
 * both listeners are open before any test posts and stay open for the whole run. Sende posts a
 * JSON body and returns the HTTP status with the reply's Url property, for error statuses too.
 */
using System.IO;
using System.Net;
using System.Text;
using mellaNex.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace mellaNex.Tests
{
    public class ServicePhoneSearchTests
    {
        /// <summary>
        /// Used only to build expected links, and no listener is started on this port.
        /// </summary>
        const string myCrmUrl = "http://localhost:8082/crm";      // CRMURL in talnodor_phonesearch.xml
        /// <summary>
        /// Initialized before myServiceUrl is first read, so every test finds the services already
        /// running.
        /// </summary>
        static readonly string myServiceUrl = Starte();

        static string Starte()
        {
            CrmInterface.Starte("http://localhost:8081/");          // INTERFACEURL in talnodor_phonesearch.xml
            Program.Starte("http://localhost:8090/");
            return "http://localhost:8090/obravo_phone";
        }

        static (HttpStatusCode, string) Sende(string myBody)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myServiceUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] content = Encoding.UTF8.GetBytes(myBody);
            using (Stream myStream = request.GetRequestStream())
            {
                myStream.Write(content, 0, content.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // GetResponse throws for 4xx and 5xx statuses, but the exception still carries the
                // response, so error replies are read the same way.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // The reply must be a JSON object. A missing Url property comes back as null.
                return (response.StatusCode, (string)JObject.Parse(reader.ReadToEnd())["Url"]);
            }
        }

        /// <summary>
        /// The expected links are percent-encoded, with %3B for ';' and %3A for ':'.
        /// </summary>
        [Theory]
        [InlineData("+49 30 1234567", myCrmUrl + "/tree?treeViewName=FI&uid=KP%3Bx000000010000002A")]
        [InlineData("+49 89 7654321", myCrmUrl + "/tree?uid=FI%3Bx00000002000000FF")]
        [InlineData("+49 40 5555555", myCrmUrl + "/search?searchAndListName=KP&selectionMode=multi&defaultFieldValues=Inactive%3Afalse&_action=ID_NET_PERSON_SEARCH")]
        public void GetDataPost_LiefertLinkZumTreffer(string myPhonenumber, string myErwartet)
        {
            var (myStatus, myUrl) = Sende("{\"app_id\": \"YOUR-APP-ID\", \"phonenumber\": \"" + myPhonenumber + "\"}");
            Assert.Equal(HttpStatusCode.OK, myStatus);
            Assert.Equal(myErwartet, myUrl);
        }

        [Fact]
        public void GetDataPost_WeistFalscheAnfragenAb()
        {
            // Tuple equality checks both the status and the Url text.
            Assert.Equal((HttpStatusCode.Unauthorized, "Authorization failed"), Sende("{\"app_id\": \"falsch\", \"phonenumber\": \"+49 30 1234567\"}"));
            // The request has no app_id, and only the status is compared.
            Assert.Equal(HttpStatusCode.BadRequest, Sende("{\"phonenumber\": \"+49 30 1234567\"}").Item1);
        }

        [Fact]
        public void GetDataPost_MeldetFehlerDerSchnittstelle()
        {
            // Die Person zu +49 69 1111111 hat in records.xml weder KpGrp noch KpNo
            Assert.Equal(HttpStatusCode.BadGateway, Sende("{\"app_id\": \"YOUR-APP-ID\", \"phonenumber\": \"+49 69 1111111\"}").Item1);
        }
    }
}
