/*
 * Defines a GUID-keyed job item cache. Initialize loads it from a job item, lookups go by GUID or
 * by file path, UpdateProperty writes through to the live item, and events report additions,
 * changes, removals, loads and clears.
 */
using ObvaVo.API.Interfaces;
using System;
using System.Collections.Generic;

namespace ObvaVo.API.Cache
{
    public interface IJobCache : IDisposable
    {
        void Initialize(IItem jobItem);

        void Clear();

        CachedItem? GetItem(string guid);

        CachedItem? GetItemByPath(string path);

        IReadOnlyDictionary<string, CachedItem> Items { get; }

        bool UpdateProperty(string guid, string propertyName, string value);

        IItem? ResolveItemRef(string guid);

        bool IsInitialized { get; }

        string JobFolderPath { get; }

        event EventHandler<CacheItemEventArgs>? ItemAdded;

        event EventHandler<CacheItemEventArgs>? ItemChanged;

        event EventHandler<CacheItemEventArgs>? ItemRemoved;

        event EventHandler? CacheLoaded;

        event EventHandler? CacheCleared;
    }
}
