using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Collections.Specialized;
using Microsoft.Clusters.COMAPI;
using System.Diagnostics;
using System.Text;

namespace ConfigRemoting
{
	/// <summary>
	/// Helper methods for detecting clustering and the active cluster node.
	/// </summary>
	public class Clustering
	{
		// Constructor
		private Clustering()
		{
		}

		// Common properties

		/// <summary>
		/// Returns whether the cluster service is running on this machine.
		/// </summary>
		internal static bool IsCluster
		{
			// The cluster object opened here is only a probe and is discarded. The result depends
			// only on whether the open raised a COMException.
			get
			{
				Trace.WriteLine("Property: Start: IsCluster::get", "RemotingHelper");

				// Open a COMAPI cluster - use just to test for success/error
				bool bSuccess;
				ClusterClass cc = OpenCluster(out bSuccess);
				Trace.WriteLine("Property: End: IsCluster::get::" + bSuccess, "RemotingHelper");
				return bSuccess;
			}
		}

		/// <summary>
		/// This property tests for whether this machine is running Clustering and whether
		/// this machine is the active node for an SMTP related resource.
		/// </summary>
		internal static bool IsClusterActive
		{
			get
			{
				Trace.WriteLine("Property: Start: IsClusterActive::get", "RemotingHelper");
				// Short-circuits on non-cluster machines. On a cluster the cluster is opened
				// twice: once by IsCluster and again by ClusterNodeActive.
				if(IsCluster)
				{
					bool bresult = ClusterNodeActive();
					Trace.WriteLine("Property: End: IsClusterActive::get::" + bresult, "RemotingHelper");
					return bresult;
				}
				else
				{
					Trace.WriteLine("Property: End: IsClusterActive::get::False", "RemotingHelper");
					return false;
				}
			}
		}

		/// <summary>
		/// Opens a connection to a Cluster via the local machine. The returned object can be used for
		/// progging the Cluster via the COM API. If unable to open a connection, returns null.
		/// </summary>
		/// <returns>Cluster object for scripting with.</returns>
		private static ClusterClass OpenCluster(out bool success)
		{
			Trace.WriteLine("Method: Start: OpenCluster(out bool)::local", "RemotingHelper");
			try
			{
				// Open this cluster via COMAPI
				ClusterClass cc = new ClusterClass();

				// By specifying "", we connect via this machine - specify name for remote connection.
				cc.Open("");

				Trace.WriteLine("Cluster accessed successfully","RemotingHelper");
				success = true; // We have successfully opened the cluster

				// cc.Name is read inside the try block, so a COMException from it also yields
				// false and null.
				Trace.WriteLine("Method: End: OpenCluster(out bool)::" + cc.Name + "::true", "RemotingHelper");
				return cc;
			}
			catch (COMException e)
			{
				// Only COMException is caught. Any other exception from creating or opening the
				// cluster reaches the caller.
				System.Diagnostics.Trace.WriteLine("Could not instantiate cluster object. Machine is probably not a cluster. Exception details: " + e.Message, "RemotingHelper");
				success = false; // We have not successfully opened the cluster
				Trace.WriteLine("Method: End: OpenCluster(out bool)::null::false", "RemotingHelper");
				return null;
			}
		}

		/// <summary>
		/// This method opens an instance of the Cluster and then tests for the active node.
		/// </summary>
		private static bool ClusterNodeActive()
		{
			Trace.WriteLine("Method: Start: ClusterNodeActive()::null", "RemotingHelper");
			bool bsuccess;
			// The success flag is not checked here. Callers reach this only through
			// IsClusterActive, after IsCluster has succeeded.
			ClusterClass cc = OpenCluster(out bsuccess);
			bool bactive = ClusterNodeActive(ref cc);
			Trace.WriteLine("Method: End: ClusterNodeActive()::" + bactive, "RemotingHelper");
			return bactive;
		}

		/// <summary>
		/// This method tests whether the current node is active for a resource group holding SMTPSVC
		/// or its dependent services.
		/// </summary>
		private static bool ClusterNodeActive(ref ClusterClass cc)
		{
			// cc must be non-null, because cc.Name is read before anything else.
			Trace.WriteLine("Method: Start: ClusterNodeActive(ref ClusterClass)::"+cc.Name, "RemotingHelper");
			// Collect SMTPSVC and the services that depend on it
			StringCollection services = ServiceDependencyList("SMTPSVC");

			// Access the resource group collection
			ClusResGroups crgc = cc.ResourceGroups;

			Trace.WriteLine("Cluster Resource Group count: " + crgc.Count, "RemotingHelper");

			// Returns on the first group that has an active matching resource, so later groups are
			// not examined.
			foreach(ClusResGroup crg in crgc)
			{
				if(ResourceGroupActive(crg,services))
				{
					Trace.WriteLine("Cluster Resource Group " + crg.Name + " is active on the current node.", "RemotingHelper");
					Trace.WriteLine("Method: End: ClusterNodeActive(ref ClusterClass)::true.", "RemotingHelper");
					return true;
				}
				else
				{
					Trace.WriteLine("Cluster Resource Group " + crg.Name + " is not active on the current node.", "RemotingHelper");
				}
			}
			Trace.WriteLine("No resource groups active.", "RemotingHelper");
			Trace.WriteLine("Method: End: ClusterNodeActive(ref ClusterClass)::false.", "RemotingHelper");
			return false;
		}

		/// <summary>
		/// This method tests whether a Resource Group holds one of our resources that is online
		/// on this node.
		/// </summary>
		/// <param name="crg">Resource Group to be checked.</param>
		/// <param name="servicelist">Names of the services to look for.</param>
		/// <returns>True if a matching resource is online on this node, otherwise false.</returns>
		private static bool ResourceGroupActive(ClusResGroup crg, StringCollection servicelist)
		{
			Trace.WriteLine("Method: Start: ResourceGroupActive(ClusResGroup,StringCollection)::" + crg.Name + ";" + servicelist.ToString(), "RemotingHelper");

			Trace.WriteLine("Resource count: " + crg.Resources.Count, "RemotingHelper");

			foreach(ClusResource res in crg.Resources)
			{
				// The type name is lower-cased invariantly so that the cluster's casing of
				// resource type names does not affect matching.
				switch(res.Type.Name.ToLowerInvariant())
				{
					case "generic service":
						// All three conditions must hold. Because && short-circuits, the owner
						// node and state are read only for services in the list. The node name
						// comparison ignores case.
						if(
							// Check resource is a dependent service
							servicelist.Contains(res.PrivateProperties["ServiceName"].Value.ToString()) &&
							// Check node is this machine
							String.Compare(res.OwnerNode.CommonROProperties["NodeName"].Value.ToString(), Environment.MachineName, true) == 0 &&
							// Check resource is active
							res.State == CLUSTER_RESOURCE_STATE.CLUSTER_RESOURCE_ONLINE
							)
						{
							Trace.WriteLine("Cluster Resource " + res.Name + " is active on the current node::Service", "RemotingHelper");
							Trace.WriteLine("Method: End: ResourceGroupActive(ClusResGroup,StringCollection)::true.", "RemotingHelper");
							return true;
						}
						break;
					// Exchange SMTP instances match without any service name check; only the owner
					// node and online state are tested.
					case "microsoft exchange smtp server instance":
						if(
							// Check node is this machine
							String.Compare(res.OwnerNode.CommonROProperties["NodeName"].Value.ToString(), Environment.MachineName, true) == 0 &&
							// Check resource is active
							res.State == CLUSTER_RESOURCE_STATE.CLUSTER_RESOURCE_ONLINE
							)
						{
							Trace.WriteLine("Cluster Resource " + res.Name + " is active on the current node::Exchange", "RemotingHelper");
							Trace.WriteLine("Method: End: ResourceGroupActive(ClusResGroup,StringCollection)::true.", "RemotingHelper");
							return true;
						}
						break;
					// Every other resource type is ignored, even when it is online on this node.
					default:
						break;
				}
			}
			Trace.WriteLine("No resources active.", "RemotingHelper");
			Trace.WriteLine("Method: End: ResourceGroupActive(ClusResGroup,StringCollection)::false.", "RemotingHelper");
			return false;
		}

		/// <summary>
		/// This method lists the direct dependent services of the specified service and creates
		/// a StringCollection object containing their names, including the
		/// specified service itself.
		/// </summary>
		/// <param name="servicename">Name of the service whose dependencies are checked.</param>
		/// <returns>A StringCollection containing all dependent service names.</returns>
		private static StringCollection ServiceDependencyList(string servicename)
		{
			Trace.WriteLine("Method: Start: ServiceDependencyList(string)::" + servicename, "RemotingHelper");

			StringCollection result = new StringCollection();
			// The builder only produces the trace text; the returned collection holds the same
			// names.
			StringBuilder strbldr = new StringBuilder();

			// Add the service itself to the collection
			result.Add(servicename);
			strbldr.Append( servicename + ";"	);

			// Create the controller for the service
			ServiceController sc = new ServiceController(servicename);

			// Only direct dependents are listed, not their dependents. For example, SMTPSVC with
			// two dependents gives a collection of three names, SMTPSVC first.
			Trace.WriteLine("Dependent Services count: " + sc.DependentServices.Length, "RemotingHelper");
			foreach(ServiceController depsc in sc.DependentServices)
			{
				result.Add(depsc.ServiceName);
				strbldr.Append(depsc.ServiceName + ";");
				// Need to close to release the associated resources
				depsc.Close();
			}
			// Need to close to release the associated resources
			sc.Close();
			Trace.WriteLine("Method: End: ServiceDependencyList(string)::" + result.Count + "::" + strbldr.ToString(), "RemotingHelper");
			return result;
		}
	}
}
