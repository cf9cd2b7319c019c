/*
 * Maps an administrator between its TBL_Admin row and an in-memory object. AdminEntity carries
 * four columns and one XML element. AdminInfo's entity constructor copies the columns and unpacks
 * the XML through ModelXml into the nested AdminContent. ConvertToAdminEntity packs the same
 * fields back. A round trip keeps every AdminInfo property except Groups, which neither direction
 * touches.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_Admin: the columns the code updates alone, the other fields of the admin in Content.</summary>
    public class AdminEntity
    {
        public Guid ID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Holds the XML of AdminInfo.AdminContent; when it is null, every content field of the
        /// AdminInfo built from this row keeps its default.
        /// </summary>
        public XElement Content { get; set; }
    }

    /// <summary>An administrator (a local user, a domain user or a domain group).</summary>
    public class AdminInfo
    {
        public AdminInfo()
        {
            ManagedClientGroups = new List<ClientGroup>();
        }

        /// <summary>
        /// Runs the parameterless constructor first, so ManagedClientGroups starts as an empty list
        /// and stays non-null even when Content is null or has no list. Groups is not filled from
        /// the entity.
        /// </summary>
        public AdminInfo(AdminEntity entity)
            : this()
        {
            x_ID = entity.ID;
            UserName = entity.UserName;
            Password = entity.Password;
            IsEnabled = entity.IsEnabled;

            // An element that doesn't match AdminContent makes XmlSerializer throw, so a bad
            // Content value fails the whole construction instead of giving a partly filled admin.
            AdminContent content = ModelXml.FromXElement<AdminContent>(entity.Content);
            if (content != null)
            {
                FullName = content.FullName;
                EMail = content.EMail;
                Phone = content.Phone;
                Permission = content.Permission;
                Role = content.Role;
                GroupRole = content.GroupRole;
                ManagedClientGroups = content.ManagedClientGroups ?? new List<ClientGroup>();
                IsADGroup = content.IsADGroup;
                AnotherName = content.AnotherName;
                x_LastLogon = content.LastLogon;
                x_LastLogonIP = content.LastLogonIP;
                x_LastPasswordChange = content.LastPasswordChange;
            }
        }

        public Guid x_ID { get; set; }
        public string UserName { get; set; }
        /// <summary>The other form of a domain account's name (DOMAIN\user or user@domain).</summary>
        public string AnotherName { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string EMail { get; set; }
        public string Phone { get; set; }
        public bool IsADGroup { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>-1 for all permissions, otherwise the flags of SCHelper.FunctionEnum.</summary>
        public long Permission { get; set; }
        public AdminRoleEnum Role { get; set; }
        public GroupRoleEnum GroupRole { get; set; }
        public List<ClientGroup> ManagedClientGroups { get; set; }
        public DateTime? x_LastLogon { get; set; }
        public string x_LastLogonIP { get; set; }
        public DateTime? x_LastPasswordChange { get; set; }
        /// <summary>IDs of the domain groups the logged-on user got rights from.</summary>
        public List<Guid> Groups { get; set; }

        /// <summary>
        /// Content is always a non-null element, even when every content field is null or default,
        /// because a new AdminContent is serialized each time. Groups is not written, so its value
        /// is lost across a save and reload.
        /// </summary>
        public AdminEntity ConvertToAdminEntity()
        {
            return new AdminEntity
            {
                ID = x_ID,
                UserName = UserName,
                Password = Password,
                IsEnabled = IsEnabled,
                Content = ModelXml.ToXElement(new AdminContent
                {
                    FullName = FullName,
                    EMail = EMail,
                    Phone = Phone,
                    Permission = Permission,
                    Role = Role,
                    GroupRole = GroupRole,
                    ManagedClientGroups = ManagedClientGroups,
                    IsADGroup = IsADGroup,
                    AnotherName = AnotherName,
                    LastLogon = x_LastLogon,
                    LastLogonIP = x_LastLogonIP,
                    LastPasswordChange = x_LastPasswordChange
                })
            };
        }

        /// <summary>
        /// XmlSerializer matches stored elements to these property names and skips unknown ones, so
        /// renaming a property makes existing rows load with that field at its default instead of
        /// failing.
        /// </summary>
        public class AdminContent
        {
            public string FullName { get; set; }
            public string EMail { get; set; }
            public string Phone { get; set; }
            public long Permission { get; set; }
            public AdminRoleEnum Role { get; set; }
            public GroupRoleEnum GroupRole { get; set; }
            public List<ClientGroup> ManagedClientGroups { get; set; }
            public bool IsADGroup { get; set; }
            public string AnotherName { get; set; }
            public DateTime? LastLogon { get; set; }
            public string LastLogonIP { get; set; }
            public DateTime? LastPasswordChange { get; set; }
        }
    }
}
