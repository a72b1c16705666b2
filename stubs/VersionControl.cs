// Stand-in for the Team Foundation version control client and server: server path $/A/B lives in
// the folder A/B under the collection's folder, and workspaces and labels are kept per collection
// URL for the life of the process. Only the members that the library calls are here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType { None, Full }

    [Flags]
    public enum GetOptions { Overwrite = 1, GetAll = 2 }

    public enum LabelChildOption { Fail }

    public class VersionSpec
    {
        public static readonly VersionSpec Latest = new VersionSpec();
    }

    public class ItemSpec
    {
        internal readonly string Item;
        internal readonly RecursionType Recursion;

        public ItemSpec(string item, RecursionType recursionType)
        {
            Item = item;
            Recursion = recursionType;
        }
    }

    public class GetRequest
    {
        internal readonly ItemSpec ItemSpec;

        public GetRequest(ItemSpec itemSpec, VersionSpec versionSpec)
        {
            ItemSpec = itemSpec;
        }
    }

    public class LabelItemSpec
    {
        public LabelItemSpec(ItemSpec itemSpec, VersionSpec version, bool exclude) { }
    }

    public class VersionControlLabel
    {
        internal readonly string Name;
        internal readonly string Scope;

        public VersionControlLabel(VersionControlServer server, string name, string ownerName, string scope, string comment)
        {
            Name = name;
            Scope = scope;
        }
    }

    public class LabelResult { }

    public class GetStatus
    {
        public int NumFiles { get; internal set; }
        public long NumBytes { get; internal set; }
        public int NumFailures { get; internal set; }
        /// <summary>
        /// Always 0: the stand-in's get overwrites local files.
        /// </summary>
        public int NumConflicts { get; internal set; }
    }

    public class WorkingFolder
    {
        internal readonly string ServerItem;
        public string LocalItem { get; }

        internal WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }
    }

    public class PendingChange
    {
        internal readonly string LocalItem;

        internal PendingChange(string localItem)
        {
            LocalItem = localItem;
        }
    }

    public class VersionControlServer
    {
        private class CollectionState
        {
            public readonly List<Workspace> Workspaces = new List<Workspace>();
            public readonly List<VersionControlLabel> Labels = new List<VersionControlLabel>();
            public int LastChangeset;
        }

        private static readonly ConcurrentDictionary<string, CollectionState> States = new ConcurrentDictionary<string, CollectionState>();
        private readonly CollectionState _state;
        private readonly string _root;

        internal VersionControlServer(Uri collectionUri)
        {
            _root = collectionUri.LocalPath;
            _state = States.GetOrAdd(collectionUri.AbsoluteUri, _ => new CollectionState());
        }

        public Workspace[] QueryWorkspaces(string workspaceName, string workspaceOwner, string computer)
        {
            return _state.Workspaces.Where(w => SameName(w.Name, workspaceName)).ToArray();
        }

        public Workspace CreateWorkspace(string name, string owner, string comment)
        {
            if (QueryWorkspaces(name, null, null).Any())
            {
                throw new TeamFoundationServerException($"The workspace '{name}' already exists.");
            }

            var workspace = new Workspace(this, name, owner);
            _state.Workspaces.Add(workspace);
            return workspace;
        }

        public Workspace TryGetWorkspace(string localPath)
        {
            string path = Path.GetFullPath(localPath);
            return _state.Workspaces.FirstOrDefault(w => w.Folders.Any(f => Workspace.IsUnder(path, f.LocalItem)));
        }

        public VersionControlLabel[] QueryLabels(string labelName, string labelScope, string owner, bool includeItems)
        {
            return _state.Labels.Where(l => SameName(l.Name, labelName) && SameName(l.Scope, labelScope)).ToArray();
        }

        public LabelResult[] CreateLabel(VersionControlLabel label, LabelItemSpec[] items, LabelChildOption options)
        {
            if (QueryLabels(label.Name, label.Scope, null, false).Any())
            {
                throw new TeamFoundationServerException($"The label '{label.Name}' already exists.");
            }

            _state.Labels.Add(label);
            return new[] { new LabelResult() };
        }

        internal string ToServerFolder(string serverPath)
        {
            return Path.Combine(_root, serverPath.TrimStart('$', '/'));
        }

        internal int NextChangeset()
        {
            return Interlocked.Increment(ref _state.LastChangeset);
        }

        internal void Remove(Workspace workspace)
        {
            _state.Workspaces.Remove(workspace);
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Workspace
    {
        private readonly VersionControlServer _server;
        private readonly List<WorkingFolder> _folders = new List<WorkingFolder>();
        private readonly HashSet<string> _pendingAdds = new HashSet<string>();

        internal Workspace(VersionControlServer server, string name, string ownerName)
        {
            _server = server;
            Name = name;
            OwnerName = ownerName;
        }

        public string Name { get; }
        public string OwnerName { get; }
        public string Computer { get; } = Environment.MachineName;
        public string Location { get; } = "Local";
        public WorkingFolder[] Folders => _folders.ToArray();

        public void Map(string serverPath, string localPath)
        {
            _folders.Add(new WorkingFolder(serverPath, Path.GetFullPath(localPath)));
        }

        /// <summary>
        /// Copies the server's items under the request's path into the mapped local folders. A file
        /// that can't be written counts as a failure.
        /// </summary>
        public GetStatus Get(GetRequest request, GetOptions options)
        {
            var status = new GetStatus();
            foreach (string serverFile in Files(_server.ToServerFolder(request.ItemSpec.Item), request.ItemSpec.Recursion == RecursionType.Full))
            {
                string localFile = Translate(serverFile, false);
                if (localFile != null)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                        File.Copy(serverFile, localFile, true);
                        status.NumFiles++;
                        status.NumBytes += new FileInfo(serverFile).Length;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        status.NumFailures++;
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Pends an add for each local file under the path that the server lacks.
        /// </summary>
        public int PendAdd(string path, bool recursive)
        {
            int count = 0;
            foreach (string localFile in Files(Path.GetFullPath(path), recursive))
            {
                string serverFile = Translate(localFile, true);
                if (serverFile != null && !File.Exists(serverFile) && _pendingAdds.Add(localFile))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The pended adds, and the mapped local files that differ from the server's copy.
        /// </summary>
        public PendingChange[] GetPendingChanges()
        {
            var edits = _folders.SelectMany(f => Files(f.LocalItem, true)).Where(localFile =>
            {
                string serverFile = Translate(localFile, true);
                return File.Exists(serverFile) && !File.ReadAllBytes(localFile).SequenceEqual(File.ReadAllBytes(serverFile));
            });

            return _pendingAdds.Where(File.Exists).Union(edits).Select(localFile => new PendingChange(localFile)).ToArray();
        }

        public int CheckIn(PendingChange[] changes, string comment)
        {
            foreach (PendingChange change in changes)
            {
                string serverFile = Translate(change.LocalItem, true);
                Directory.CreateDirectory(Path.GetDirectoryName(serverFile));
                File.Copy(change.LocalItem, serverFile, true);
                _pendingAdds.Remove(change.LocalItem);
            }

            return _server.NextChangeset();
        }

        public bool Delete()
        {
            _server.Remove(this);
            return true;
        }

        internal static bool IsUnder(string path, string folder)
        {
            string relative = Path.GetRelativePath(folder, path);
            return relative == "." || !(relative.StartsWith("..") || Path.IsPathRooted(relative));
        }

        /// <summary>
        /// Moves a path from one side of a working folder to the other: local to server, or back.
        /// Null when no working folder holds it.
        /// </summary>
        private string Translate(string path, bool toServer)
        {
            foreach (WorkingFolder folder in _folders)
            {
                string serverFolder = _server.ToServerFolder(folder.ServerItem);
                string from = toServer ? folder.LocalItem : serverFolder;
                string to = toServer ? serverFolder : folder.LocalItem;
                if (IsUnder(path, from))
                {
                    return Path.Combine(to, Path.GetRelativePath(from, path));
                }
            }

            return null;
        }

        private static IEnumerable<string> Files(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                return Directory.EnumerateFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }

            return File.Exists(path) ? new[] { path } : Array.Empty<string>();
        }
    }
}
