/*
 * Drives a tree for picking Active Directory locations. Setup must run first: it resolves a domain
 * controller for the profile's domain and adds the domain root as the only top-level item. Each
 * time a node is expanded, LoadChildren queries that controller one level below the selected node
 * and refills its children, using the profile's credentials when asked. The browse and
 * show-deleted switches re-run that query for the selected node. On Save, checked items at any
 * depth are collected into SelectedLocations, which the caller reads after the dialog closes.
 */
using ADPermissionsReporter.Models;
using ADPermissionsReporter.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Windows;

namespace ADPermissionsReporter.Dialogs
{
    public partial class SelectContainerDialogViewModel : DialogViewModelBase
    {
        [ObservableProperty]
        private bool isBrowseAll;
        [ObservableProperty]
        private bool showDeleted;

        /// <summary>
        /// Rebuilt on each save, it holds the checked items in tree order, with parents before
        /// their descendants.
        /// </summary>
        public List<LocationItem> SelectedLocations { get; set; } = [];

        private ObservableCollection<LocationItem> _locationItems = [];
        public ObservableCollection<LocationItem> LocationItems
        {
            get => _locationItems;
            set => SetProperty(ref _locationItems, value);
        }

        private LocationItem _selectedLocation;
        public LocationItem SelectedLocation
        {
            get => _selectedLocation;
            set => SetProperty(ref _selectedLocation, value);
        }
        /// <summary>
        /// Reloads only the currently selected node; other expanded nodes keep the children they
        /// loaded under the previous settings.
        /// </summary>
        void RefreshView()
        {
            if(SelectedLocation is not null)
            {
                LoadChildren();
            }
        }

        /// <summary>
        /// Starts in OU browsing. Turning either of IsBrowseOU or IsBrowseAll on turns the other
        /// off, but turning one off does not turn the other on.
        /// </summary>
        [ObservableProperty]
        private bool isBrowseOU = true;

        public Profile CurrentProfile { get; set; }
        /// <summary>
        /// Only changes the info text chosen by Setup.
        /// </summary>
        public bool MoveToOU { get; set; }
        [ObservableProperty]
        private string infoText;

        /// <summary>
        /// Set by Setup and used as the server part of every LDAP path LoadChildren builds; it
        /// stays empty until Setup succeeds.
        /// </summary>
        private string domainControllerName = string.Empty;

        public SelectContainerDialogViewModel(ILogger<SelectContainerDialogViewModel> logger)
            : base(logger)
        {
            _log.LogDebug("SelectContainerDialogViewModel - Create.");
        }

        #region Data
        public override bool SaveData(object window)
        {
            SelectedLocations.Clear();
            GetSelectedLocations(LocationItems);
            // With no checked item this returns false, which keeps the dialog open.
            return SelectedLocations.Count > 0;
        }

        /// <summary>
        /// Walks the tree depth-first, so a checked parent and its checked children are each added
        /// as separate entries.
        /// </summary>
        private void GetSelectedLocations(ObservableCollection<LocationItem> locationItems)
        {
            foreach(var item in locationItems)
            {
                if(item.IsChecked)
                {
                    SelectedLocations.Add(item);
                }
                if(item.ChildLocations.Count > 0)
                {
                    GetSelectedLocations(item.ChildLocations);
                }
            }
        }

        /// <summary>
        /// Setting IsBrowseAll to false here fires OnIsBrowseAllChanged with false, which does
        /// nothing, so the two handlers never loop.
        /// </summary>
        partial void OnIsBrowseOUChanged(bool value)
        {
            if (value)
            {
                IsBrowseAll = false;
                RefreshView();
            }
        }
        partial void OnIsBrowseAllChanged(bool value)
        {
            if (value)
            {
                IsBrowseOU = false;
                RefreshView();
            }
        }
        partial void OnShowDeletedChanged(bool value)
        {
            RefreshView();
        }
        #endregion

        #region Commands
        [RelayCommand]
        private void LoadChildren()
        {
            // With nothing selected there is no node to load. The command is also reached from the
            // window's load-on-demand handler.
            if (SelectedLocation is null)
                return;
            // Clearing first makes a repeat call replace the children rather than append to them.
            SelectedLocation.ChildLocations.Clear();

            using (DirectoryEntry startPoint = new("LDAP://" + domainControllerName + "/" + SelectedLocation.DistinguishedName))
            {
                startPoint.AuthenticationType = AuthenticationTypes.Secure;
                // When no credentials are set on the entry, the bind uses the current user's
                // identity.
                if (CurrentProfile.UseCredentials)
                {
                    NetworkCredential nc = GetCredentials(CurrentProfile);
                    if (nc is not null)
                    {
                        startPoint.Username = nc.UserName;
                        startPoint.Password = nc.Password;
                    }
                }

                using (DirectorySearcher searcher = new(startPoint))
                {
                    // A non-zero page size makes the searcher page through large containers
                    // instead of stopping at the server's size limit.
                    searcher.PageSize = 1000;
                    searcher.CacheResults = false;
                    // OneLevel returns only direct children, matching a tree that loads one level
                    // per expansion.
                    searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(["name", "distinguishedName", "objectClass"]);
                    if (IsBrowseOU)
                    {
                        // Keeps containers, organizational units and builtin domain objects, but
                        // drops group policy containers.
                        searcher.Filter = "(&(|(objectClass=container)(objectClass=organizationalUnit)(objectClass=builtinDomain))(!objectClass=groupPolicyContainer))";
                    }
                    else
                    {
                        // Browse-all mode lists every child object, not just containers.
                        searcher.Filter = "(objectClass=*)";
                    }
                    if (ShowDeleted)
                    {
                        // Tombstone makes the search include deleted objects.
                        searcher.Tombstone = true;
                    }

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult sr in results)
                        {
                            // Results without a distinguished name are skipped, since the child
                            // item would have no path to bind to.
                            if (sr.Properties.Contains("distinguishedName"))
                            {
                                // When the name attribute was not returned, this falls back to the
                                // value of the first RDN.
                                string name = sr.Properties.Contains("name") ?
                                    Convert.ToString(sr.Properties["name"][0]) :
                                    GetName(Convert.ToString(sr.Properties["distinguishedName"][0]));

                                SelectedLocation.ChildLocations.Add(CreateLocationItem(
                                    name,
                                    Convert.ToString(sr.Properties["distinguishedName"][0]))
                                    );
                            }
                        }
                    }
                }
            }

            // Only reached when the search did not throw.
            SelectedLocation.IsLoadOnDemand = false;
        }

        /// <summary>
        /// Uses the profile's own encrypted credentials when it has both a key and credential data.
        /// Otherwise it reads the Windows Credential Manager entry named after the profile id. Any
        /// exception yields null, which LoadChildren treats as having no credentials.
        /// </summary>
        private NetworkCredential? GetCredentials(Profile profile)
        {
            try
            {
                if (!string.IsNullOrEmpty(profile.CredentialsKey) && profile.Credential is not null)
                {
                    (string userName, string password) = CredentialsHelper.DecryptCredentials(profile.Credential.EncryptedData, profile.CredentialsKey);
                    return new NetworkCredential(userName, password);
                }
                return AdysTech.CredentialManager.CredentialManager.GetCredentials($"ADPermissionsReporter:{profile.Id}");
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Helper
        public override void Setup()
        {
            _log.LogDebug("Setup container tree view data.");
            // Setup can run more than once on the same view model, so it resets the tree and the
            // selection first.
            LocationItems.Clear();
            SelectedLocation = null;

            if (MoveToOU)
            {
                InfoText = "Select the new location.";
            }
            else
            {
                InfoText = "Select the location you want to search.";
            }

            try
            {
                // Domain and DomainController are disposable and are released here once the needed
                // names are copied out.
                using var domain = Domain.GetDomain(CurrentProfile.GetContext());
                using (var domainController = domain.FindDomainController())
                {
                    // The controller found here is the one every later LoadChildren query targets.
                    domainControllerName = domainController.Name;
                }

                using (var domainEntry = domain.GetDirectoryEntry())
                {
                    LocationItems.Add(CreateLocationItem(
                        domain.Name,
                        Convert.ToString(domainEntry.Properties["distinguishedName"].Value)
                        ));
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Could not get root tree view element.");
                // Rethrown so ShowSelectContainerDialog fails instead of showing an empty tree.
                throw;
            }
        }

        private LocationItem CreateLocationItem(string name, string dn)
        {
            return new LocationItem(name, dn);
        }

        /// <summary>
        /// Example: "CN=Users,DC=example,DC=local" splits into "CN=Users", "DC=example" and
        /// "DC=local", and removing up to the first '=' leaves "Users". A first part with no '=' is
        /// returned whole, since IndexOf gives -1 and Remove(0, 0) removes nothing. Any exception
        /// returns the full DN.
        /// </summary>
        private string GetName(string nameDN)
        {
            if (string.IsNullOrEmpty(nameDN))
                return string.Empty;
            var result = nameDN;
            try
            {
                var parts = GetParts(nameDN);
                result = parts[0].Remove(0, (parts[0].IndexOf('=') + 1));
            }
            catch (Exception)
            {
            }
            return result;
        }

        private static List<string> GetParts(string dn)
        {
            var ret = new List<string>();
            var current = 0;
            // The trailing comma lets the loop emit the last component too. Commas that
            // Paths.IsEscaped reports as escaped stay inside their component.
            dn += ",";
            for (var count = 0; count < dn.Length; count++)
            {
                if (dn[count] == ',' && !Paths.IsEscaped(dn, count))
                {
                    ret.Add(dn.Substring(current, count - current));
                    current = count + 1;
                }
            }
            return ret;
        }
        #endregion
    }
}
