/*
 * WCF data contract whose single Url member carries either the resulting link or error text.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;

namespace mellaNex
{
    [DataContract]
    public class myResponse
    {
        [DataMember]
        public string Url { get; set; }
    }
}
