namespace Lannolio.UpdateService
{
    using System.ComponentModel;
    using Lannolio.UpdateService.Services.Installers;

    partial class LannolioUpdateService
    {
        private IContainer components = null;
        private UpdateServiceProcessInstaller updateServiceProcessInstaller;
        private UpdateServiceInstaller updateServiceInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.updateServiceProcessInstaller = new UpdateServiceProcessInstaller();
            this.updateServiceInstaller = new UpdateServiceInstaller();
            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).BeginInit();
            // 
            // updateServiceProcessInstaller
            // 
            this.updateServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.updateServiceProcessInstaller.Password = null;
            this.updateServiceProcessInstaller.Username = null;
            // 
            // LannolioUpdateService
            // 
            this.AutoLog = false;
            this.ServiceName = "Lannolio.UpdateService";
            ((System.ComponentModel.ISupportInitialize)(this.EventLog)).EndInit();

        }
    }
}
