// ReSharper disable once CheckNamespace

namespace NorbeTo.Domain.Organizations;

/// <summary>
/// Enterprise is 0, the default value.
/// </summary>
public enum OrganizationType
{    
    Enterprise,
    Reseller
}
