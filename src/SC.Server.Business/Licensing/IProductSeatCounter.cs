/*
 * Reports an integer seat count for one product code.
 */
namespace SC.Server.Business.Licensing
{
    public interface IProductSeatCounter
    {
        int GetProductSeatCount(string productCode);
    }
}
