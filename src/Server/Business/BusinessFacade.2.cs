using SC.Server.DataAccess;
using SC.Common;

namespace SC.Server.Business
{
    public partial class BusinessFacade 
    {
        private string UserName { get; set;}
        private string UserIPAddress { get; set; }
        private string ServerComputerName { get; set; }
    }
}
