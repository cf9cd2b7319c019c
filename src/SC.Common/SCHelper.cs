/*
 * Licensing and admin-permission constants: three license types, an eleven-flag permission set
 * stored in a long, and one fixed permission template.
 */
using System;

namespace SC.Common
{
    public static class SCHelper
    {
        public enum LicenseTypeEnum
        {
            MBAM,
            MBAE,
            MBRW
        }

        [Flags]
        public enum FunctionEnum : long
        {
            /// <summary>
            /// Each value is a distinct bit, so permissions combine with | and are tested with
            /// &amp;; bits 0 to 10 are in use.
            /// </summary>
            ViewDashboard = 1L << 0,
            ViewClients = 1L << 1,
            ManageClients = 1L << 2,
            ManageGroups = 1L << 3,
            ManagePolicies = 1L << 4,
            SendCommands = 1L << 5,
            ViewLogs = 1L << 6,
            ManageLogs = 1L << 7,
            ManageSettings = 1L << 8,
            ManageAdmins = 1L << 9,
            ManageLicenses = 1L << 10
        }

        public class AdminPermissionTemplate
        {
            /// <summary>
            /// Holds all eleven flags, so its value is 2047 (bits 0 to 10 set).
            /// </summary>
            public static readonly AdminPermissionTemplate PowerUser = new AdminPermissionTemplate(
                FunctionEnum.ViewDashboard | FunctionEnum.ViewClients | FunctionEnum.ManageClients | FunctionEnum.ManageGroups |
                FunctionEnum.ManagePolicies | FunctionEnum.SendCommands | FunctionEnum.ViewLogs | FunctionEnum.ManageLogs |
                FunctionEnum.ManageSettings | FunctionEnum.ManageAdmins | FunctionEnum.ManageLicenses);

            /// <summary>
            /// The constructor is private, so the static fields are the only templates.
            /// </summary>
            private AdminPermissionTemplate(FunctionEnum permission)
            {
                Permission = permission;
            }

            public FunctionEnum Permission { get; private set; }
        }

        public static class AdminPermission
        {
            public static FunctionEnum AddPermission(FunctionEnum permission, FunctionEnum added)
            {
                // A bitwise OR, so adding a flag that is already present changes nothing; for
                // example, ViewClients (2) | ManageClients (4) gives 6.
                return permission | added;
            }
        }
    }
}
