using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

namespace MEC.Configuration.Base
{
    // Service contracts between the nodes of a multi-node setup.

    [ServiceContract]
    public interface IMultiNodeConfigurationService
    {
        /// <summary>
        /// Operation names form the default WCF action, so renaming a method here breaks calls to
        /// and from nodes built with the old name.
        /// </summary>
        [OperationContract]
        Stream GetServerCertificate();

        [OperationContract]
        void InstallClientCertificate(Stream certificate);

        [OperationContract]
        void Leave(string hostName);

        [OperationContract]
        bool IsControllerNode();

        [OperationContract]
        InstallType GetMasterInstallType();

        /// <summary>
        /// Success means the call returns without a fault. It carries no data either way.
        /// </summary>
        [OperationContract]
        void TestConnection();

        /// <summary>
        /// WCF returns the out flag in the reply message together with the returned object.
        /// </summary>
        [OperationContract]
        CentralizationObj UpdateHost(CentralizationHost host, out bool result);

        [OperationContract]
        CentralizationObj GetCentralizationHost();

        [OperationContract]
        Stream CheckForNewCertificates(List<string> serialNumbers);

        [OperationContract]
        void RegisterAsQuarantineHostNode(string url, string port);

        [OperationContract]
        void RegisterAsReportingHostNode(string url, string port);
    }

    [ServiceContract]
    public interface IClientAccessVersionService
    {
        [OperationContract]
        double GetMultiNodeVersion();
    }

    [ServiceContract]
    public interface IQuarantine
    {
        [OperationContract]
        void TestConnection();
    }

    [ServiceContract]
    public interface IReporting
    {
        [OperationContract]
        void TestConnection();
    }

    [ServiceContract]
    public interface ISynchronizedConfiguration
    {
        [OperationContract]
        void TestConnection();
    }
}
