// Stand-in for ClickOnce's System.Deployment.Application, which Mono does not have (its
// System.Deployment.dll is empty, and the .NET Framework one fails to load under Mono).
// Not ClickOnce: the program here is never network deployed, so IsNetworkDeployed is false and
// every deployment call throws as it does for an application that was not deployed.
using System;

namespace System.Deployment.Application
{
    internal sealed class ApplicationDeployment
    {
        private const string NotDeployed = "Application identity is not set: the application is not network deployed.";

        private ApplicationDeployment()
        {
        }

        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            get { throw new InvalidDeploymentException(NotDeployed); }
        }

        public UpdateCheckInfo CheckForDetailedUpdate()
        {
            throw new InvalidOperationException(NotDeployed);
        }

        public bool Update()
        {
            throw new InvalidOperationException(NotDeployed);
        }
    }

    internal sealed class UpdateCheckInfo
    {
        private UpdateCheckInfo()
        {
        }

        public bool UpdateAvailable { get; private set; }

        public bool IsUpdateRequired { get; private set; }

        public Version MinimumRequiredVersion { get; private set; }
    }

    internal class DeploymentException : SystemException
    {
        public DeploymentException(string message) : base(message)
        {
        }
    }

    internal class DeploymentDownloadException : DeploymentException
    {
        public DeploymentDownloadException(string message) : base(message)
        {
        }
    }

    internal class InvalidDeploymentException : DeploymentException
    {
        public InvalidDeploymentException(string message) : base(message)
        {
        }
    }
}
