using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.EventStore;

namespace TELTATRO.EventStore;

/// <summary>
/// Hands out one shared IEventStore per connection string, IPv4 flag and assembly set; both Create
/// overloads fill the same cache.
/// </summary>
public class ESEventStoreFactory : IEventStoreFactory
{
  private readonly ITenantCatalog _tenantCatalog;
  private readonly ConcurrentDictionary<string, IEventStore> _cache = new();
  private readonly Assembly[] _typeLookupAssemblies;
  private readonly bool _isTestMode;
  private readonly int _assemblyHash;

  public ESEventStoreFactory(ITenantCatalog tenantCatalog, Assembly[] typeLookupAssemblies, bool isTestMode = false)
  {
    if (typeLookupAssemblies == null) throw new ArgumentNullException(nameof(typeLookupAssemblies));
    if (tenantCatalog == null) throw new ArgumentNullException(nameof(tenantCatalog));

    _tenantCatalog = tenantCatalog;
    _typeLookupAssemblies = typeLookupAssemblies;
    _isTestMode = isTestMode;
    _assemblyHash = ComputeAssemblyHash(typeLookupAssemblies);
  }

  /// <summary>
  /// Create EventStore from tenant catalog for streaming events using tenant resolution
  /// </summary>
  /// <param name="tenantCode">Tenant code</param>
  /// <param name="tag">Tag for EventStore configuration (e.g., "default", "default/query")</param>
  /// <returns>IEventStore instance connected to tenant's EventStore</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public async Task<IEventStore> Create(string tenantCode, string tag, IErrorLogger errorLogger,
    bool tryResolveHostNameToIPv4 = true)
  {
    if (string.IsNullOrEmpty(tenantCode))
      throw new ArgumentException("Tenant code cannot be null or empty", nameof(tenantCode));
    if (errorLogger == null)
      throw new ArgumentNullException(nameof(errorLogger));

    // The catalog lookup uses no cancellation token, so the caller cannot cancel it.
    var configuration = await _tenantCatalog.GetEventStoreConfiguration(tenantCode, tag, CancellationToken.None);

    if (configuration == null)
    {
      throw new InvalidOperationException(
        $"No event store configuration found for tenant '{tenantCode}' with tag '{tag}'");
    }

    if (string.IsNullOrEmpty(configuration.ConnectionString))
    {
      throw new InvalidOperationException(
        $"Connection string is null or empty for tenant '{tenantCode}' with tag '{tag}'");
    }

    // The tenant code and tag are not part of the key. Tenants whose configurations share a
    // connection string get the same store, built with the first caller's error logger.
    var cacheKey = CreateCacheKey(configuration.ConnectionString, tryResolveHostNameToIPv4);

    // GetOrAdd may run the factory more than once when callers race; only one of the stores built
    // is kept and returned to all of them.
    return _cache.GetOrAdd(cacheKey, _ => new ESEventStore(
      configuration.ConnectionString,
      _typeLookupAssemblies,
      errorLogger,
      tryResolveHostNameToIPv4,
      _isTestMode
    ));
  }

  /// <summary>
  /// Create EventStore from configuration directly for streaming events (synchronous)
  /// </summary>
  /// <param name="configuration">EventStore configuration from tenant catalog</param>
  /// <param name="errorLogger">Logger for error handling</param>
  /// <param name="tryResolveHostNameToIPv4">Whether to resolve hostname to IPv4</param>
  /// <returns>IEventStore instance connected to specified EventStore</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public IEventStore Create(EventStoreConfiguration configuration, IErrorLogger errorLogger,
    bool tryResolveHostNameToIPv4 = true)
  {
    if (configuration == null)
      throw new ArgumentNullException(nameof(configuration));
    if (errorLogger == null)
      throw new ArgumentNullException(nameof(errorLogger));

    if (string.IsNullOrEmpty(configuration.ConnectionString))
    {
      throw new InvalidOperationException("Connection string in configuration is null or empty");
    }

    var cacheKey = CreateCacheKey(configuration.ConnectionString, tryResolveHostNameToIPv4);

    return _cache.GetOrAdd(cacheKey, _ => new ESEventStore(
      configuration.ConnectionString,
      _typeLookupAssemblies,
      errorLogger,
      tryResolveHostNameToIPv4,
      _isTestMode
    ));
  }

  /// <summary>
  /// Check if an event store configuration exists for the given tenant and tag using tenant resolution
  /// </summary>
  /// <param name="tenantCode">Tenant code</param>
  /// <param name="tag">Tag to search for</param>
  /// <returns>True if configuration exists, false otherwise</returns>
  public async Task<bool> CanCreateEventStoreFromTenant(string tenantCode, string tag)
  {
    return await _tenantCatalog.HasEventStoreConfiguration(tenantCode, tag, CancellationToken.None);
  }


  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private string CreateCacheKey(string connectionString, bool tryResolveHostNameToIPv4)
  {
    return $"{connectionString}#{tryResolveHostNameToIPv4}#{_assemblyHash}";
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static int ComputeAssemblyHash(Assembly[] assemblies)
  {
    // The result depends on order: for hash codes a and b it is (2*31 + a)*31 + b, wrapping on
    // overflow in an unchecked context.
    var hash = assemblies.Length;
    for (var i = 0; i < assemblies.Length; i++)
    {
      hash = hash * 31 + assemblies[i].GetHashCode();
    }

    return hash;
  }

  /// <summary>
  /// Only drops the cache's references. Stores already returned stay in use, and the next Create
  /// builds new ones.
  /// </summary>
  public void ClearCache() => _cache.Clear();

  public int CacheCount => _cache.Count;
}
