// Stands in for the Windows cluster COM API (Microsoft.Clusters.COMAPI, msclus): this machine is
// never a cluster node, so opening the local cluster fails as it does on a machine without the
// cluster service, and the collections are always empty.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Clusters.COMAPI
{
    public enum CLUSTER_RESOURCE_STATE
    {
        CLUSTER_RESOURCE_ONLINE = 2
    }

    public class ClusterClass
    {
        public string Name { get; private set; }
        public ClusResGroups ResourceGroups { get; } = new ClusResGroups();

        /// <summary>Opens the cluster the node name ("" = this machine) belongs to; there is none here.</summary>
        public void Open(string clusterName)
        {
            throw new COMException("The cluster service is not installed on this machine.", unchecked((int)0x800706D9));
        }
    }

    public class ClusResGroups : IEnumerable
    {
        private readonly List<ClusResGroup> _groups = new List<ClusResGroup>();
        public int Count => _groups.Count;
        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
    }

    public class ClusResGroup
    {
        public string Name { get; set; }
        public ClusResGroupResources Resources { get; } = new ClusResGroupResources();
    }

    public class ClusResGroupResources : IEnumerable
    {
        private readonly List<ClusResource> _resources = new List<ClusResource>();
        public int Count => _resources.Count;
        public IEnumerator GetEnumerator() => _resources.GetEnumerator();
    }

    public class ClusResource
    {
        public string Name { get; set; }
        public ClusResType Type { get; set; }
        public ClusProperties PrivateProperties { get; } = new ClusProperties();
        public ClusNode OwnerNode { get; set; }
        public CLUSTER_RESOURCE_STATE State { get; set; }
    }

    public class ClusResType
    {
        public string Name { get; set; }
    }

    public class ClusNode
    {
        public ClusProperties CommonROProperties { get; } = new ClusProperties();
    }

    public class ClusProperties
    {
        private readonly Dictionary<string, ClusProperty> _properties = new Dictionary<string, ClusProperty>();
        public ClusProperty this[string name] => _properties[name];
    }

    public class ClusProperty
    {
        public object Value { get; set; }
    }
}
