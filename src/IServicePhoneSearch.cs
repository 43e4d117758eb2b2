/*
 * WCF contract for one POST operation at obravo_phone that receives the raw JSON body as a stream
 * and returns myResponse serialized as JSON.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace mellaNex
{
    [ServiceContract]
    public interface IServicePhoneSearch
    {
        [OperationContract]
        [WebInvoke(Method = "POST",
        UriTemplate = "obravo_phone",
        BodyStyle = WebMessageBodyStyle.Bare,
        RequestFormat = WebMessageFormat.Json,
        ResponseFormat = WebMessageFormat.Json)]
        myResponse GetDataPost(System.IO.Stream streamdata);
    }
}
