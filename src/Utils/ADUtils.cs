/*
 * Lists the Active Directory domain names reachable with the current or supplied credentials, and
 * resolves SID strings to directory entries. GetAvailableDomainsAsync starts from the current
 * domain, adds the domains in its forest, then adds outbound or bidirectional trust targets that
 * pass IsDomainAccessibleAsync. ResolvePrincipal searches for an objectSid match built by
 * SidToLdapFilterValue. If that search throws, it falls back to translating the SID to an account
 * name.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace ADPermissionsReporter.Utils
{
	public class ADUtils
	{
		public static async Task<List<string>> GetAvailableDomainsAsync(ILogger logger, NetworkCredential? credentials = null)
		{
			// Case-insensitive, so a domain reported by both the forest and a trust appears once.
			var domainList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			Domain? currentDomain = null;

			try
			{
				// Create context with credentials
				DirectoryContext context = credentials != null
					? new DirectoryContext(DirectoryContextType.Domain, null, credentials.UserName, credentials.Password)
					: new DirectoryContext(DirectoryContextType.Domain);

				// Get current domain
				currentDomain = await Task.Run(() => Domain.GetDomain(context));
				domainList.Add(currentDomain.Name);
				logger.LogDebug("Current domain: {DomainName}", currentDomain.Name);

				// Get forest domains
				using var forest = currentDomain.Forest;
				if (forest != null)
				{
					// Add all domains in the forest
					foreach (Domain domain in forest.Domains)
					{
						try
						{
							domainList.Add(domain.Name);
							logger.LogDebug("Added forest domain: {DomainName}", domain.Name);
						}
						catch (Exception ex)
						{
							logger.LogWarning(ex, "Could not access domain {DomainName}", domain.Name);
						}
						finally
						{
							domain?.Dispose();
						}
					}

					// Get trusted domains
					var trustRelationships = await Task.Run(() => currentDomain.GetAllTrustRelationships());
					foreach (TrustRelationshipInformation trust in trustRelationships)
					{
						// Inbound-only trusts are skipped, and a target is listed only if a domain
						// controller can be found for it.
						if (trust.TrustDirection == TrustDirection.Outbound || trust.TrustDirection == TrustDirection.Bidirectional)
						{
							try
							{
								// Skip if we can't access the domain
								if (!await IsDomainAccessibleAsync(trust.TargetName, credentials))
								{
									continue;
								}
								domainList.Add(trust.TargetName);
								logger.LogDebug("Added trusted domain: {DomainName}", trust.TargetName);
							}
							catch (Exception ex)
							{
								logger.LogWarning(ex, "Could not verify trust with domain {DomainName}", trust.TargetName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only failures outside the per-domain try blocks reach here, such as the current
				// domain not being found; they are logged and rethrown.
				logger.LogError(ex, "Error getting available domains");
				throw;
			}
			finally
			{
				currentDomain?.Dispose();
			}

			// Sorted with the default string comparer before returning.
			return domainList.OrderBy(x => x).ToList();
		}

		/// <summary>
		/// Any exception, such as bad credentials or an unreachable domain, yields false.
		/// </summary>
		private static async Task<bool> IsDomainAccessibleAsync(string domainName, NetworkCredential? credentials)
		{
			Domain? domain = null;
			try
			{
				var context = credentials != null
					? new DirectoryContext(DirectoryContextType.Domain, domainName, credentials.UserName, credentials.Password)
					: new DirectoryContext(DirectoryContextType.Domain, domainName);
				domain = await Task.Run(() => Domain.GetDomain(context));
				return await Task.Run(() => domain.FindDomainController()) != null;
			}
			catch
			{
				return false;
			}
			finally
			{
				domain?.Dispose();
			}
		}

		public static async Task<DirectoryEntry?> ResolvePrincipal(DirectoryContext context, string sid)
		{
			try
			{
				using var domain = Domain.GetDomain(context);
				using var root = domain.GetDirectoryEntry();
				using var searcher = new DirectorySearcher(root)
				{
					Filter = $"(objectSid={SidToLdapFilterValue(sid)})",
					SearchScope = SearchScope.Subtree,
					PropertiesToLoad = { "name", "objectClass", "distinguishedName" }
				};

				// A search that matches nothing returns null here; the translation fallback below
				// runs only when the lookup throws.
				var result = await Task.Run(() => searcher.FindOne());
				return result?.GetDirectoryEntry();
			}
			catch (Exception)
			{
				try
				{
					var sidObj = new SecurityIdentifier(sid);
					var account = sidObj.Translate(typeof(NTAccount));
					// Built in memory with no directory path, holding only the translated account
					// name and a fixed objectClass marker.
					var entry = new DirectoryEntry();
					entry.Properties["name"].Value = account.Value;
					entry.Properties["objectClass"].Value = "builtinPrincipal";
					return entry;
				}
				catch
				{
					return null;
				}
			}
		}

		private static string SidToLdapFilterValue(string sid)
		{
			try
			{
				var securityIdentifier = new SecurityIdentifier(sid);
				byte[] binaryForm = new byte[securityIdentifier.BinaryLength];
				securityIdentifier.GetBinaryForm(binaryForm, 0);
				// Each byte becomes a backslash-escaped hex pair, as LDAP filters need for binary
				// attributes; bytes 01 05 give \01\05.
				return "\\" + BitConverter.ToString(binaryForm).Replace("-", "\\");
			}
			catch
			{
				// A SID string that cannot be parsed goes into the filter unchanged.
				return sid;
			}
		}
	}
}
