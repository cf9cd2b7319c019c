/*
 * Request bodies for licensing calls. Their snake_case property names are the member names
 * Json.NET writes by default, and the three tagged requests inherit a tags member from
 * RequestWithTag. Each ToString joins "Label: value" pairs with semicolons, with tags last and no
 * closing semicolon, to give readable output.
 */
namespace SC.Server.Business.Licensing
{
    using Newtonsoft.Json;

    public class RedeemRequest : RequestWithTag
    {
        public string installation_token { get; set; }
        public string license_key { get; set; }
        /// <summary>
        /// Produces, for example, "Installation Token: t1;Licence Key Value: k1;Tags: " followed by
        /// the tags text; a null property adds nothing after its label.
        /// </summary>
        public override string ToString()
        {
            var retStr = new System.Text.StringBuilder();
            retStr.Append("Installation Token: ");
            retStr.Append(installation_token);
            retStr.Append(";");
            retStr.Append("Licence Key Value: ");
            retStr.Append(license_key);
            retStr.Append(";");
            retStr.Append("Tags: ");
            retStr.Append(tags);
            return retStr.ToString();
        }
    }

    public class UnredeemRequest : RequestWithTag
    {
        public string installation_token { get; set; }

        public override string ToString()
        {
            var retStr = new System.Text.StringBuilder();
            retStr.Append("Installation Token: ");
            retStr.Append(installation_token);
            retStr.Append(";");
            retStr.Append("Tags: ");
            retStr.Append(tags);
            return retStr.ToString();
        }
    }

    public class RegisterRequest : RequestWithTag
    {
        public string machine_id { get; set; }
        public string product_code { get; set; }
        public string product_version { get; set; }

        /// <summary>
        /// Labels the tags part "Tag:" in the singular, unlike the two other requests.
        /// </summary>
        public override string ToString()
        {
            var retStr = new System.Text.StringBuilder();
            retStr.Append("Machine ID: ");
            retStr.Append(machine_id);
            retStr.Append(";");
            retStr.Append("Product Code: ");
            retStr.Append(product_code);
            retStr.Append(";");
            retStr.Append("Product Version: ");
            retStr.Append(product_version);
            retStr.Append(";");
            retStr.Append("Tag: ");
            retStr.Append(tags);
            return retStr.ToString();
        }
    }

    /// <summary>
    /// Unlike the other requests, it carries no tags member and keeps the default ToString.
    /// </summary>
    public class StartTrialRequest
    {
        public string installation_token { get; set; }
    }
}
