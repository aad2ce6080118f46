/*
 * Registers the service for installation, so the installer tool picks this class up through
 * RunInstaller(true). The service runs under LocalSystem with no user name or password, and its
 * name matches PService's ServiceName, "Ixdevex Server". The description is read from the class's
 * resources under the key "pServiceInstaller.Description".
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Text;
using System.ServiceProcess;

namespace Ixdevex.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller pServiceProcessInstaller;
        private ServiceInstaller pServiceInstaller;
        private System.ComponentModel.IContainer components = null; 

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Release the resources used by the instance of the class. 
        /// </summary> 
        /// <param name="disposing"></param> 
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for designer support - do not modify 
        /// the contents of this method with the code editor. 
        /// </summary> 
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProjectInstaller));
            this.pServiceProcessInstaller = new ServiceProcessInstaller();
            this.pServiceInstaller = new ServiceInstaller();

            this.pServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.pServiceProcessInstaller.Password = null;
            this.pServiceProcessInstaller.Username = null;

            this.pServiceInstaller.Description = resources.GetString("pServiceInstaller.Description");
            this.pServiceInstaller.DisplayName = "Ixdevex Server";
            this.pServiceInstaller.ServiceName = "Ixdevex Server";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { 
			this.pServiceProcessInstaller, 
			this.pServiceInstaller });
        }
    }
}
