/*
 * Registered for install tools by RunInstaller(true); InitializeComponent adds the service
 * installers.
 */
using System.Configuration.Install;

namespace VNIntegrations
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

    }
}
