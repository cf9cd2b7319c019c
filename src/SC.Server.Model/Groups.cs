using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_ClientGroup. ClientGroupType is "DOMAIN", "OU" or empty for a manual group; Description holds the OU path of OU/DOMAIN groups.</summary>
    public class ClientGroupInfo
    {
        public ClientGroupInfo()
        {
        }

        public ClientGroupInfo(ClientGroupQueryResult result)
        {
            ID = result.ID;
            PID = result.PID;
            GroupName = result.GroupName;
            Description = result.Description;
            Order = result.Order;
            ClientGroupType = result.ClientGroupType;
            HasError = result.HasError;
            ErrorMessage = result.ErrorMessage;
        }

        public Guid ID { get; set; }
        public Guid PID { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public string ClientGroupType { get; set; }
        public bool? HasError { get; set; }
        public string ErrorMessage { get; set; }

        [NotMapped]
        public List<ClientGroupInfo> ChildGroupInfo { get; set; }

        [NotMapped]
        public OperationEnum Operation { get; set; }
    }

    /// <summary>Row of the group tree query: a group with its depth (the root "All Clients" has Level 1).</summary>
    public class ClientGroupQueryResult
    {
        public Guid ID { get; set; }
        public Guid PID { get; set; }
        public int Level { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public string ClientGroupType { get; set; }
        public bool? HasError { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class sc_GetChildGroupByGroupIDResult
    {
        public Guid? GroupID { get; set; }
    }

    /// <summary>A client group an administrator manages (kept in the admin's content XML).</summary>
    public class ClientGroup
    {
        public ClientGroup()
        {
        }

        public ClientGroup(string id)
        {
            ID = id;
        }

        public string ID { get; set; }
    }
}
