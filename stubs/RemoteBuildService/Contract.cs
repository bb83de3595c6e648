// Stand-in of the remote build service's contract, with only the members the client uses.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace RemoteBuildService
{
    [ServiceContract(CallbackContract = typeof(IConsoleCallback))]
    public interface IBuilder
    {
        [OperationContract]
        bool InvokeBuild(BuildParameter parameter);

        [OperationContract]
        IntegrationResult InvokeIntegration(IntegrationParameter parameter);
    }

    public interface IConsoleCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceiveConsoleMessage(String message);

        [OperationContract(IsOneWay = true)]
        void ProcessFinished();
    }

    [DataContract]
    public class BuildParameter
    {
        [DataMember] public String Username { get; set; }
        [DataMember] public bool CreateRpfFiles { get; set; }
    }

    [DataContract]
    public class IntegrationParameter
    {
        [DataMember] public String IntegrationBranchSpec { get; set; }
        [DataMember] public bool Unshelve { get; set; }
    }

    [DataContract]
    public class IntegrationResult
    {
        [DataMember] public String ChangeListNumber { get; set; }
        [DataMember] public bool AlreadyRunning { get; set; }
        [DataMember] public String ErrorMessage { get; set; } = "";
    }
}
