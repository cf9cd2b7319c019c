/*
 * Immutable description of a product: version, language, name and code, each set once by the
 * constructor.
 */
namespace SC.Server.Business.Licensing
{
    public class ProductInfo
    {
        public ProductInfo(string version, string language, string name, string code)
        {
            Version = version;
            Language = language;
            Name = name;
            Code = code;
        }

        public string Version { get; private set; }
        public string Language { get; private set; }
        public string Name { get; private set; }
        public string Code { get; private set; }
    }
}
