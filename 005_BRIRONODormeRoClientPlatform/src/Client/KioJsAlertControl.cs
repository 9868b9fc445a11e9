using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client {
   partial class KioJsAlertControl : KioModalControl {

      public KioJsAlertControl() {
         InitializeComponent();
      }

      protected override void OnLoad(EventArgs e) {
         cancelBtn.Hide();
         base.OnLoad(e);
      }

      private void contentPanel_Resize(object sender, EventArgs e) {
         msgTxt.Size = contentPanel.Size;
      }
   }
}
