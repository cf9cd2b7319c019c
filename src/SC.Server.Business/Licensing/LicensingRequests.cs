/*
 * Request bodies whose lowercase property names serialize unchanged as the JSON field names.
 */
namespace SC.Server.Business.Licensing
{
    public class RequestWithTag
    {
        public string tags { get; set; }
    }

    public class CheckRequest
    {
        public string installation_token { get; set; }
        public int seats_used { get; set; }
        public string product_version { get; set; }
    }
}
