using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace ADPermissionsReporter.Models
{
    /// <summary>
    /// A container in the container picker's tree; its children are read when it is first opened.
    /// </summary>
    public partial class LocationItem : ObservableObject
    {
        public LocationItem(string name, string dn)
        {
            Name = name;
            RawDistinguishedName = dn;
        }

        public string Name { get; }

        /// <summary>
        /// The distinguished name as the directory gives it.
        /// </summary>
        public string RawDistinguishedName { get; }

        /// <summary>
        /// The distinguished name as it goes into an LDAP path, where "/" must be escaped.
        /// </summary>
        public string DistinguishedName => RawDistinguishedName.Replace("/", @"\/");

        [ObservableProperty]
        private bool isChecked;

        [ObservableProperty]
        private bool isLoadOnDemand = true;

        public ObservableCollection<LocationItem> ChildLocations { get; } = [];
    }
}
