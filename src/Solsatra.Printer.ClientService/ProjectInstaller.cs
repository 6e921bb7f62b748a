/*
 * Registers the service installers from InitializeComponent so installation tools find this class
 * through RunInstaller(true).
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Solsatra.Printer.ClientService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
