/*
 * Single ResourceManager over this assembly's embedded Service resources, created once by Lazy on
 * the first access to Instance.
 */
using System;
using System.Resources;

namespace quadavan.ServiceCore.Shared;

public class ResourceAccessor : ResourceManager
{
    private static readonly Lazy<ResourceAccessor> _lazy = new Lazy<ResourceAccessor>(() => new ResourceAccessor());

    private ResourceAccessor() : base("quadavan.ServiceCore.Shared.Resources.Service", typeof(ResourceAccessor).Assembly)
    {
    }

    public static ResourceAccessor Instance => _lazy.Value;
}
