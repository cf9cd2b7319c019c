/*
 * Plain data carriers for directory objects: an organizational-unit tree node, a domain with its
 * DNS and NetBIOS names, and a computer with its distinguished name and operating system. Nothing
 * here queries a directory; other code fills these objects in and reads them.
 */
using System;
using System.Collections.Generic;

namespace SC.Common
{
    public class OrganizationUnit
    {
        public string Name { get; set; }

        public Guid Guid { get; set; }

        public bool IsVirtualRoot { get; set; }

        /// <summary>domain\OU\Sub</summary>
        public string FullPath { get; set; }

        /// <summary>NetBIOS name of the OU's domain.</summary>
        public string FlatName { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so a tree can be built by adding to Children
        /// without creating the list first.
        /// </summary>
        public List<OrganizationUnit> Children { get; set; } = new List<OrganizationUnit>();

        public bool HasError { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorDetailMessage { get; set; }
    }

    public class ADDomain
    {
        /// <summary>DNS name.</summary>
        public string Name { get; set; }

        /// <summary>NetBIOS name.</summary>
        public string FlatName { get; set; }
    }

    public class ADComputer
    {
        public string Name { get; set; }

        public Guid Guid { get; set; }

        public string DistinguishedName { get; set; }

        public string OperatingSystem { get; set; }

        public string OperatingSystemServicePack { get; set; }
    }
}
