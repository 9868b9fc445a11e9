using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client {
   partial class KioModalControl : UserControl {
      protected object returnVal;
      bool _run = false;

      public KioModalControl() {
         InitializeComponent();
      }

      public object ShowModal(Control par) {
         par.Controls.Add(this);
         this.Location = new Point(0, 0);
         par.ClientSizeChanged += OnParentSizeChanged;
         OnParentSizeChanged(null, null);
         this.BringToFront();
         okBtn.Focus();

         returnVal = null;

         _run = true;
         while (_run) {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
         }
         return returnVal;
      }

      public void Close() {
         _run = false;
         Parent.ClientSizeChanged -= OnParentSizeChanged;
         Parent.Controls.Remove(this);
      }

      private void OnParentSizeChanged(object sender, EventArgs e) {
         this.ClientSize = this.Parent.ClientSize;
      }

      protected override void OnSizeChanged(EventArgs e) {
         base.OnSizeChanged(e);
         var Wcont = this.Size.Width;
         var Hcont = this.Size.Height;
         var Wpan = this.mainPanel.Size.Width;
         var Hpan = this.mainPanel.Size.Height;
         mainPanel.Location = new Point(Wcont / 2 - Wpan / 2, Hcont / 2 - Hpan / 2);
      }

      protected override void OnPaintBackground(PaintEventArgs e) {
         Color myColor = Color.FromArgb(100, 100, 100, 100);
         e.Graphics.FillRectangle(new SolidBrush(myColor), e.ClipRectangle);
      }

      private void mainPanel_Resize(object sender, EventArgs e) {
         okBtn.Location = new Point(mainPanel.Width - okBtn.Width - 10, mainPanel.Height - okBtn.Height - 10);
         cancelBtn.Location = new Point(okBtn.Location.X - cancelBtn.Width - 16, okBtn.Location.Y);

         contentPanel.Size = new Size(mainPanel.Width, okBtn.Location.Y - 10);
      }

      protected virtual void OnOk() {
         this.Close();
      }

      protected virtual void OnCancel() {
         this.Close();
      }

      private void okBtn_Click(object sender, EventArgs e) {
         OnOk();
      }

      private void cancelBtn_Click(object sender, EventArgs e) {
         OnCancel();
      }    
   }
}
