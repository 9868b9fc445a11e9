using System;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client {
   partial class KioJsConfirmControl : KioJsAlertControl {

      public KioJsConfirmControl() {
         InitializeComponent();
      }

      protected override void OnLoad(EventArgs e) {
         cancelBtn.Show();
         base.OnLoad(e);

      }

      protected override void OnOk() {
         returnVal = true;
         base.OnOk();
      }

      protected override void OnCancel() {
         returnVal = false;
         base.OnCancel();
      }
   }
}
