/*
 * Maps a policy between its TBL_Policy row and PolicyInfo. The row keeps ID, name, enabled flag,
 * version and priority as columns and the rest as two XML elements. PolicyInfo's entity
 * constructor unpacks both elements, then overwrites the content's copies of the column fields.
 * ConvertToPolicyEntity takes those fields back from PolicyContent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_Policy: the columns the code updates alone, the policy content and its deployment as XML.</summary>
    public class PolicyEntity
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public int Version { get; set; }
        public int Priority { get; set; }
        public XElement Content { get; set; }
        public XElement Deployment { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public string LastModificationPerson { get; set; }
    }

    public class PolicyInfo
    {
        public PolicyInfo()
        {
        }

        public PolicyInfo(PolicyEntity entity)
        {
            // A null element gives a new PolicyContentInfo, so PolicyContent is never null after
            // this constructor.
            PolicyContent = ModelXml.FromXElement<PolicyContentInfo>(entity.Content) ?? new PolicyContentInfo();
            // The columns win: these fields are also serialized into Content, and whatever copy
            // the XML holds is replaced.
            PolicyContent.x_ID = entity.ID;
            PolicyContent.Name = entity.Name;
            PolicyContent.IsEnabled = entity.IsEnabled;
            PolicyContent.x_Version = entity.Version;
            PolicyContent.Priority = entity.Priority;
            // A null column becomes DateTime.MinValue, which ConvertToPolicyEntity then writes
            // back as a non-null value.
            PolicyContent.x_LastModificationTime = entity.LastModificationTime ?? default(DateTime);
            PolicyDeployment = ModelXml.FromXElement<PolicyDeploymentInfo>(entity.Deployment) ?? new PolicyDeploymentInfo();
        }

        public PolicyContentInfo PolicyContent { get; set; }
        public PolicyDeploymentInfo PolicyDeployment { get; set; }

        public PolicyEntity ConvertToPolicyEntity()
        {
            // Needs PolicyContent to be set. A null PolicyDeployment gives a null Deployment
            // column. LastModificationPerson is neither read by the constructor nor filled here.
            return new PolicyEntity
            {
                ID = PolicyContent.x_ID,
                Name = PolicyContent.Name,
                IsEnabled = PolicyContent.IsEnabled,
                Version = PolicyContent.x_Version,
                Priority = PolicyContent.Priority,
                Content = ModelXml.ToXElement(PolicyContent),
                Deployment = PolicyDeployment == null ? null : ModelXml.ToXElement(PolicyDeployment),
                LastModificationTime = PolicyContent.x_LastModificationTime
            };
        }
    }

    public class PolicyContentInfo
    {
        public PolicyContentInfo()
        {
            // Keeps Updater non-null for new objects and for XML without an Updater element, since
            // XmlSerializer creates the object through this constructor.
            Updater = new UpdaterInfo();
        }

        public Guid x_ID { get; set; }
        public string Name { get; set; }
        public int x_Version { get; set; }
        public DateTime x_LastModificationTime { get; set; }
        public bool IsEnabled { get; set; }
        public int Priority { get; set; }
        public UpdaterInfo Updater { get; set; }
    }

    /// <summary>How often the client checks in; CheckInterval in seconds.</summary>
    public class UpdaterInfo
    {
        public bool IsAutoCheck { get; set; }
        public int CheckInterval { get; set; }
    }

    public class PolicyDeploymentInfo
    {
        public PolicyDeploymentInfo()
        {
            // Both lists start empty, so code can add clients to them without a null check.
            ClientList = new List<DeploymentClientInfo>();
            ExclusionClientList = new List<DeploymentClientInfo>();
        }

        public bool IsAllClients { get; set; }
        public bool IsToNewClient { get; set; }
        public List<DeploymentClientInfo> ClientList { get; set; }
        public List<DeploymentClientInfo> ExclusionClientList { get; set; }
    }

    /// <summary>BaseName: IP, range start, host name pattern, domain or group id; ExtensionName: range end or subnet mask.</summary>
    public class DeploymentClientInfo
    {
        public DeploymentClientEnum ClientType { get; set; }
        public string BaseName { get; set; }
        public string ExtensionName { get; set; }
    }

    public class PolicyCollection
    {
        /// <summary>
        /// Nullable, so a collection can have no default policy.
        /// </summary>
        public Guid? DefaultPolicy { get; set; }
        public List<PolicyInfo> PolicyInfoList { get; set; }
    }
}
