// Stand-in for the Windows Runtime package store (Windows.Management.Deployment and
// Windows.ApplicationModel), with the members AppCataloger.GetAllWinRTApps calls and no others.
// This machine has no packaged apps, so the store it stands in for holds none.
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>An asynchronous operation that yields a result.</summary>
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>The display information of an app list entry.</summary>
    public sealed class AppDisplayInfo
    {
        public string DisplayName { get; internal set; }
    }

    /// <summary>An installed package.</summary>
    public sealed class Package
    {
        private readonly List<AppListEntry> entries = new List<AppListEntry>();

        public IAsyncOperation<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync()
        {
            return new CompletedOperation<IReadOnlyList<AppListEntry>>(entries);
        }
    }

    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;

        public CompletedOperation(TResult result)
        {
            this.result = result;
        }

        public TResult GetResults() => result;
    }
}

namespace Windows.ApplicationModel.Core
{
    /// <summary>An app of a package, as the start menu lists it.</summary>
    public sealed class AppListEntry
    {
        public AppDisplayInfo DisplayInfo { get; internal set; }
        public string AppUserModelId { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    /// <summary>The package store of this machine.</summary>
    public sealed class PackageManager
    {
        private static readonly List<Package> installedPackages = new List<Package>();

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return installedPackages;
        }
    }
}

namespace System
{
    /// <summary>Bridges Windows Runtime asynchronous operations to tasks.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return Task.FromResult(source.GetResults());
        }
    }
}
